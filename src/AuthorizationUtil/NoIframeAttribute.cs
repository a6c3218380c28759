/*
 * Sets the X-Frame-Options response header to SAMEORIGIN before each decorated action runs, so
 * only same-origin pages may frame it.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace CydaVio.Applications.Payment.Web.AuthorizationUtil
{
    public class NoIframeAttribute : ActionFilterAttribute
    {
        // Intentionally allow IFrame in Payment
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            filterContext.HttpContext.Response.Headers.Set("X-Frame-Options", "SAMEORIGIN");
        }
    }
}
