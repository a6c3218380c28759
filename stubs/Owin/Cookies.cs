// Stand-in for Katana's cookie authentication middleware (not served here): keeps the signed-in
// identity in a protected cookie and sets the request's user from it.
using System;
using System.Linq;
using System.Security.Claims;
using Microsoft.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
        public const string CookiePrefix = ".AspNet.";
    }

    public enum CookieSecureOption
    {
        SameAsRequest,
        Never,
        Always,
    }

    public class CookieAuthenticationOptions
    {
        public string AuthenticationType { get; set; } = CookieAuthenticationDefaults.AuthenticationType;
        public string CookieName { get; set; } = CookieAuthenticationDefaults.CookiePrefix + CookieAuthenticationDefaults.AuthenticationType;
        /// <summary>
        /// Katana's own middleware falls back to a ChunkingCookieManager; this stub defaults to
        /// SystemWebCookieManager.
        /// </summary>
        public ICookieManager CookieManager { get; set; } = new Host.SystemWeb.SystemWebCookieManager();
        public SameSiteMode? CookieSameSite { get; set; }
        public bool CookieHttpOnly { get; set; } = true;
        public CookieSecureOption CookieSecure { get; set; } = CookieSecureOption.SameAsRequest;
        public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; } = new TicketDataFormat("CookieAuthentication");
    }

    internal class CookieAuthenticationMiddleware : AuthenticationMiddleware
    {
        private readonly CookieAuthenticationOptions _options;

        public CookieAuthenticationMiddleware(CookieAuthenticationOptions options)
        {
            _options = options;
        }

        public override bool Invoke(OwinContext context)
        {
            string cookie = _options.CookieManager.GetRequestCookie(context, _options.CookieName);
            // Unlike Katana, the ticket's ExpiresUtc is not checked and no sliding renewal
            // happens, so an expired ticket still sets the user.
            AuthenticationTicket ticket = string.IsNullOrEmpty(cookie) ? null : _options.TicketDataFormat.Unprotect(cookie);
            if (ticket != null)
            {
                var user = new ClaimsPrincipal(ticket.Identity);
                context.Authentication.User = user;
                context.HttpContext.User = user;
            }
            return false;
        }

        public override void ApplyResponse(OwinContext context)
        {
            var grants = (AuthenticationManager)context.Authentication;
            // Unlike Katana, the cookie never gets an Expires, even when the sign-in properties
            // ask for a persistent one.
            var cookieOptions = new CookieOptions
            {
                HttpOnly = _options.CookieHttpOnly,
                SameSite = _options.CookieSameSite,
                Secure = _options.CookieSecure == CookieSecureOption.Always
                    || (_options.CookieSecure == CookieSecureOption.SameAsRequest && context.HttpContext.Request.IsSecureConnection),
            };
            if (grants.SignInTicket != null && grants.SignInTicket.Identity.AuthenticationType == _options.AuthenticationType)
            {
                _options.CookieManager.AppendResponseCookie(context, _options.CookieName, _options.TicketDataFormat.Protect(grants.SignInTicket), cookieOptions);
            }
            else if (grants.SignOutTypes != null && (grants.SignOutTypes.Length == 0 || grants.SignOutTypes.Contains(_options.AuthenticationType)))
            {
                _options.CookieManager.DeleteCookie(context, _options.CookieName, cookieOptions);
            }
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.Use(new CookieAuthenticationMiddleware(options));
        }
    }
}
