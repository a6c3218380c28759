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

            // Attribute routes first; /Error and /PremiumPayback have no route attribute and are
            // reached through the conventional route.
            RouteTable.Routes.MapMvcAttributeRoutes();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
        }
    }
}
