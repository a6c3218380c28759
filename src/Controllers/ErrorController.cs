/*
 * An MVC controller that renders error pages and accepts two kinds of client error report for
 * logging. The Error(model) and IntegratedError actions share one path: they replace a missing
 * model or exception with a generic "Error" exception, check the originating-site cookie against a
 * comma-separated whitelist from configuration to loosen the X-Frame-Options header, log a warning
 * for "Unauthorized" exceptions, and render their view. Every page action passes the session's CSS
 * theme to its view through ViewBag. The two POST endpoints strip report text down to a permitted
 * character set before writing it to the static log4net logger.
 */
using System;
using System.Net.Http;
using CydaVio.Core.Configuration;
using CydaVio.Applications.Payment.Web.Models;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Routing;
using log4net;
using Newtonsoft.Json.Linq;
using System.IO;
using StackExchange.Redis;
using CydaVio.Business.DigitalCommerce.PaymentModels;

namespace CydaVio.Applications.Payment.Web.Controllers
{
    using AuthorizationUtil = CydaVio.Applications.Dcom.Account.AuthorizationUtil;

    [RoutePrefix("error")]
    public class ErrorController : Controller
    {
        /// <summary>
        /// Static, so one logger instance serves every request to this controller.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(ErrorController));

        public string CSSTheme
        {
            get
            {
                // Falls back to an empty string when there is no session or the theme key is
                // unset, so views always get a non-null theme.
                if (Session != null && Session[AuthorizationUtil.SessionKeys.CSSTheme] != null)
                {
                    return Session[AuthorizationUtil.SessionKeys.CSSTheme].ToString();
                }
                return string.Empty;
            }
        }

        [HttpGet]
        public ViewResult Index()
        {
            ViewBag.Title = "Error";
            ViewBag.CSSTheme = CSSTheme;
            return View("Error", new ErrorViewModel(string.Empty, new Exception("Unknown error")));
        }

        [HttpGet]
        public ViewResult Error()
        {
            ViewBag.Title = "Error";
            ViewBag.CSSTheme = CSSTheme;
            return View("Error", new ErrorViewModel(string.Empty, new Exception("Unknown error")));
        }

        [NonAction]
        public ViewResult Error(ErrorViewModel model)
        {

            // A null model or a model without an exception is replaced, so the view always has an
            // exception to show.
            if (model == null || model.Exception == null)
            {
                model = new ErrorViewModel(string.Empty, new Exception("Error"));
            }
            //Allow the originating site to frame this page when it is whitelisted
            var cookieService = new AuthorizationUtil.CookieService(this.ControllerContext.HttpContext);
            // Entries are split on commas without trimming, so each one must equal the trimmed
            // cookie value exactly, with case and any spaces included.
            var whitelist = GEConfiguration.AppConfiguration.Custom["XFrameOptionsWhitelist"].Split(',');
            // Trim('/') removes slashes from both ends, so a cookie value of "site/" is compared
            // as "site".
            var originatingSite = !string.IsNullOrEmpty(cookieService.OriginatingSiteCookie) ? cookieService.OriginatingSiteCookie.Trim('/') : null;
            if (!string.IsNullOrEmpty(originatingSite) && whitelist.Contains(originatingSite))
            { 
                // Removing first and then setting leaves only the allow-from value for the
                // whitelisted site on this response.
                Response.Headers.Remove("X-Frame-Options");
                Response.Headers.Set("X-Frame-Options", $"allow-from {originatingSite}");
            }

            // Only an exception whose message is exactly "Unauthorized" triggers the session-lost
            // warning.
            if (model.Exception != null && model.Exception.Message == "Unauthorized")
            {
                _log.Warn("Session lost, user can not continue.");
            }

            ViewBag.Title = "Error";
            ViewBag.CSSTheme = CSSTheme;
            return View("Error", model);
        }

        [HttpGet]
        public ViewResult IntegratedError(ErrorViewModel model)
        {

            // Follows the same steps as Error(model) but is reachable by GET with a model-bound
            // argument and renders the IntegratedError view.
            if (model == null || model.Exception == null)
            {
                model = new ErrorViewModel(string.Empty, new Exception("Error"));
            }
            //Allow the originating site to frame this page when it is whitelisted
            var cookieService = new AuthorizationUtil.CookieService(this.ControllerContext.HttpContext);
            var whitelist = GEConfiguration.AppConfiguration.Custom["XFrameOptionsWhitelist"].Split(',');
            var originatingSite = !string.IsNullOrEmpty(cookieService.OriginatingSiteCookie) ? cookieService.OriginatingSiteCookie.Trim('/') : null;
            if (!string.IsNullOrEmpty(originatingSite) && whitelist.Contains(originatingSite))
            {
                Response.Headers.Remove("X-Frame-Options");
                Response.Headers.Set("X-Frame-Options", $"allow-from {originatingSite}");
            }

            if (model.Exception != null && model.Exception.Message == "Unauthorized")
            {
                _log.Warn("Session lost, user can not continue.");
            }

            ViewBag.Title = "Error";
            ViewBag.CSSTheme = CSSTheme;
            return View("IntegratedError", model);
        }

        [HttpGet]
        [Route("unauthorized")]
        public ViewResult Unauthorized()
        {

            ViewBag.Title = "Unauthorized";
            ViewBag.CSSTheme = CSSTheme;
            // Renders the Error view directly, so the framing-header step and the session-lost
            // warning in Error(model) do not run here.
            Response.StatusCode = 403;
            var originatingSite = new AuthorizationUtil.CookieService(this.ControllerContext.HttpContext).OriginatingSiteCookie;
            return View("Error", new ErrorViewModel(originatingSite, new Exception("Unauthorized")));
        }

        [HttpGet]
        [Route("notfound")]
        public ViewResult NotFound()
        {

            ViewBag.Title = "Page Not Found";
            ViewBag.CSSTheme = CSSTheme;
            Response.StatusCode = 404;
            var originatingSite = new AuthorizationUtil.CookieService(this.ControllerContext.HttpContext).OriginatingSiteCookie;
            return View("Error", new ErrorViewModel(originatingSite, new Exception("Page not found.")));
        }

        [HttpPost]
        [Route("logerror")]
        public ActionResult LogError(LogErrorModel model)
        {
            // Logging needs a non-empty user GUID in the session, and the GUID is written as the
            // prefix of the log entry.
            var hasUserGUID = Session[AuthorizationUtil.SessionKeys.UserGUID] != null && !String.IsNullOrEmpty(Session[AuthorizationUtil.SessionKeys.UserGUID].ToString());
            var pattern = "[a-zA-Z0-9- :]*";
            // The pattern can match empty text, so any non-null message yields at least one match.
            // Concatenating all the matches drops every other character: "a<b>c" becomes "abc".
            MatchCollection errorMessage = Regex.Matches(model.Message, pattern);
            if (hasUserGUID && errorMessage.Count > 0)
            {
                var safeMessage = "";
                foreach (Match match in errorMessage)
                {
                    safeMessage += match.Value;
                }
                _log.ErrorFormat("[{0}] Client Side Error: {1}. Browser: {2} {3}.{4}", Session[AuthorizationUtil.SessionKeys.UserGUID].ToString(), safeMessage, Request.Browser.Id, Request.Browser.MajorVersion, Request.Browser.MinorVersion);
            }
            return Content("");
        }

        [HttpPost]
        [Route("logCSPViolationError")]
        public ActionResult logCSPViolationError()
        {
            try
            {
                using (var reader = new StreamReader(Request.InputStream))
                {
                    JObject jsonObject = JObject.Parse(reader.ReadToEnd());
                    // Regex.Match keeps only the leading run of permitted characters, so
                    // "a/b.js?v=1" is logged as "a/b.js".
                    var pattern = "[a-zA-Z0-9- :/.]*";
                    // If the report or this field is missing, the null-conditional chain passes
                    // null to Regex.Match, which throws. The catch below logs that case.
                    var documentURI = Regex.Match(jsonObject["csp-report"]?["document-uri"]?.ToString(), pattern).ToString();
                    var referer = Regex.Match(jsonObject["csp-report"]?["referrer"]?.ToString(), pattern).ToString();
                    var blockedURI = Regex.Match(jsonObject["csp-report"]?["blocked-uri"]?.ToString(), pattern).ToString();
                    _log.ErrorFormat("Failed to load script: {0} blocked by Content Security Policy. Page: {1}, Initiated By: {2}.", blockedURI, documentURI, referer);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Content Security Policy Logging Error: " + ex.Message);
            }
            // Returns 204 No Content whether or not the report was parsed and logged.
            return new HttpStatusCodeResult(204);
        }
    }
}
