/*
 * Gates payment controllers. AuthorizeCore admits a request when the session holds a user GUID
 * together with a guest-checkout or iframe flag, or when an authenticated OWIN user carries a user
 * GUID claim. Failed checks go to HandleUnauthorizedRequest, which builds an error view themed by
 * the originating-site cookie and picks the integrated or standard error page by controller type.
 */
using CydaVio.Applications.Dcom.Account.AuthorizationUtil;
using CydaVio.Applications.Payment.Web.Controllers;
using CydaVio.Applications.Payment.Web.Models;
using CydaVio.Applications.Payment.Web.Shared;
using log4net;
using System;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace CydaVio.Applications.Payment.Web.AuthorizationUtil
{
    public class PaymentAuthorization : AuthorizeAttribute
    {
        /// <summary>
        /// Used only when an unauthorized request is handled; AuthorizeCore logs through a logger
        /// named for PaymentController instead.
        /// </summary>
        ILog _log = LogManager.GetLogger(typeof(PaymentAuthorization));

        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            bool authorized = false;
            // A missing session entry yields null, which the checks below treat like an empty
            // GUID.
            string uguid = httpContext.Session[SessionKeys.UserGUID] != null ? httpContext.Session[SessionKeys.UserGUID].ToString() : null;
            // Session flags are read through ToString, so a stored value other than True or False
            // text makes bool.Parse throw a FormatException.
            bool isGuestCheckout = httpContext.Session[SessionKeys.IsGuestCheckout] != null ? bool.Parse(httpContext.Session[SessionKeys.IsGuestCheckout].ToString()) : false;
            bool isIframe = httpContext.Session[SessionKeys.IsIframe] != null ? bool.Parse(httpContext.Session[SessionKeys.IsIframe].ToString()) : false;
            string oauth_user_guid_string = "";
            
            // Outside the iframe flow, the user GUID comes from the OWIN user's claim. A guest has
            // no such claim and is judged by its session below.
            if (!isIframe)
            {
                // Parsing and reformatting normalizes the claim value; a claim that is not a valid
                // GUID throws here rather than failing the check.
                oauth_user_guid_string = httpContext.GetOwinContext().Authentication.User.FindFirst(Globals.UserGuidProperty) is Claim claim ? Guid.Parse(claim.Value).ToString() : "";
            }

            // Guest checkout or iframe with UserGuid in session, or an authenticated user
            if ((!String.IsNullOrEmpty(uguid) && isGuestCheckout) || (isIframe && !String.IsNullOrEmpty(uguid)) || 
                (!String.IsNullOrEmpty(oauth_user_guid_string) && httpContext.Request.IsAuthenticated))
            {
                authorized = true;
            }
            else
            {
                LogManager.GetLogger(typeof(PaymentController)).WarnFormat("PaymentController unable to retrieve session for user. Url that the user posted from: {0}, referred {1}", httpContext.Request.Url, httpContext.Request.UrlReferrer);
            }

            return authorized;
        }

        /// <summary>
        /// The integrated payment controller gets the integrated error page with the status code
        /// left as is, and any other controller gets status 403 and the standard error page. Both
        /// paths need the controller to be an ErrorController to reach these result methods.
        /// </summary>
        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            CookieService cs = new CookieService(filterContext.HttpContext);
            string oSite = cs.OriginatingSiteCookie;
            if (filterContext.Controller is IntegratedPaymentController)
            {
                // These null checks guard only the warning log; the error result below is set
                // either way.
                if (filterContext.HttpContext != null && filterContext.HttpContext.Session != null && filterContext.HttpContext.Request != null)
                {
                    string userGuidRaw = filterContext.HttpContext.Session[SessionKeys.UserGUID] != null ? filterContext.HttpContext.Session[SessionKeys.UserGUID].ToString() : null;
                    _log.Warn("User "+ userGuidRaw + " unauthorized path: " + filterContext.HttpContext.Request.RawUrl);
                }
                
                var error = new ErrorViewModel(oSite, new Exception("Unauthorized"));
                filterContext.Result = (filterContext.Controller as ErrorController).IntegratedError(error);
            }
            else
            {
                filterContext.HttpContext.Response.StatusCode = 403;
                var error = new ErrorViewModel(oSite, new Exception("Unauthorized"));
                filterContext.Result = (filterContext.Controller as ErrorController).Error(error);
            }
        }
    }
}
