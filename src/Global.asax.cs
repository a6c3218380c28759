using System.Globalization;
using System.Threading;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Routing;
using CydaVio.Applications.Payment.Web.AuthorizationUtil;
using CydaVio.Applications.Payment.Web.Shared;

namespace CydaVio.Applications.Payment.Web
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            // Logging is configured from the log4net section of Web.config.
            log4net.Config.XmlConfigurator.Configure();

            GlobalFilters.Filters.Add(new NoIframeAttribute());

            // Antiforgery tokens of signed-in shoppers are tied to the user GUID claim.
            AntiForgeryConfig.UniqueClaimTypeIdentifier = Globals.UserGuidProperty;

            // Attribute routes first; /Error has no route attribute and is reached through the
            // conventional route.
            RouteTable.Routes.MapMvcAttributeRoutes();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
        }

        // Mono's System.Web runs handlers without a synchronization context, so an async action
        // would resume after its await without HttpContext.Current; this one restores it.
        protected void Application_PreRequestHandlerExecute()
        {
            SynchronizationContext.SetSynchronizationContext(new RequestSynchronizationContext(Context));
        }

        protected void Application_PostRequestHandlerExecute()
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        /// <summary>Runs continuations with the request's HttpContext and culture, as ASP.NET's own context does.</summary>
        private class RequestSynchronizationContext : SynchronizationContext
        {
            private readonly HttpContext _context;
            private readonly CultureInfo _culture = CultureInfo.CurrentCulture, _uiCulture = CultureInfo.CurrentUICulture;

            public RequestSynchronizationContext(HttpContext context)
            {
                _context = context;
            }

            public override SynchronizationContext CreateCopy() => this;

            public override void Post(SendOrPostCallback callback, object state)
            {
                ThreadPool.QueueUserWorkItem(_ => Send(callback, state));
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                HttpContext previous = HttpContext.Current;
                SynchronizationContext previousContext = Current;
                CultureInfo culture = CultureInfo.CurrentCulture, uiCulture = CultureInfo.CurrentUICulture;
                HttpContext.Current = _context;
                SetSynchronizationContext(this);
                Thread.CurrentThread.CurrentCulture = _culture;
                Thread.CurrentThread.CurrentUICulture = _uiCulture;
                try
                {
                    callback(state);
                }
                finally
                {
                    HttpContext.Current = previous;
                    SetSynchronizationContext(previousContext);
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = uiCulture;
                }
            }
        }
    }
}
