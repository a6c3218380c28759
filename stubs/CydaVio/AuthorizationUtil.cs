// Stand-in for the maker's account library: the session keys and the originating-site cookie
// that the site shares with its other checkout applications.
using System;
using System.Web;

namespace CydaVio.Applications.Dcom.Account.AuthorizationUtil
{
    public static class SessionKeys
    {
        public const string UserGUID = "UserGUID";
        public const string IsGuestCheckout = "IsGuestCheckout";
        public const string IsIframe = "IsIframe";
        public const string CSSTheme = "CSSTheme";
        public const string FailedCardAttempts = "FailedCardAttempts";
        public const string CardValidationLockoutStart = "CardValidationLockoutStart";
        public const string EBTFailedAttempts = "EBTFailedAttempts";
        public const string EBTSuccessBalanceInquiry = "EBTSuccessBalanceInquiry";
    }

    public class CookieService
    {
        private const string OriginatingSiteCookieName = "OriginatingSite";
        private readonly HttpContextBase _context;

        public CookieService(HttpContextBase context)
        {
            _context = context;
        }

        /// <summary>
        /// The site that sent the shopper here. A value set during this request is read back
        /// before the request's own cookie.
        /// </summary>
        public string OriginatingSiteCookie
        {
            get
            {
                HttpCookie cookie = Array.IndexOf(_context.Response.Cookies.AllKeys, OriginatingSiteCookieName) >= 0
                    ? _context.Response.Cookies[OriginatingSiteCookieName]
                    : _context.Request.Cookies[OriginatingSiteCookieName];
                return cookie?.Value;
            }
            set
            {
                _context.Response.Cookies.Set(new HttpCookie(OriginatingSiteCookieName, value) { HttpOnly = true, Path = "/" });
            }
        }
    }
}
