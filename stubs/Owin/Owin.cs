// Stand-in for Katana's OWIN host on System.Web (not served here): an HTTP module runs the startup
// class that Web.config names, once, and the authentication middleware on each request, with one
// OWIN context per request.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Web;
using System.Web.Compilation;
using System.Web.Security;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security;
using Newtonsoft.Json;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class AppBuilderSecurityExtensions
    {
        internal const string DefaultSignInAsAuthenticationType = "SecurityConstants.DefaultSignInAsAuthenticationType";

        /// <summary>
        /// This stub sets the property without checking its arguments, while Katana's version
        /// throws ArgumentNullException for a null app or an empty authentication type.
        /// </summary>
        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType)
        {
            app.Properties[DefaultSignInAsAuthenticationType] = authenticationType;
        }
    }
}

namespace Microsoft.Owin
{
    public enum SameSiteMode
    {
        None,
        Lax,
        Strict,
    }

    public class CookieOptions
    {
        public string Path { get; set; } = "/";
        public DateTime? Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public SameSiteMode? SameSite { get; set; }
    }

    /// <summary>The OWIN context of one request, kept in the request's items.</summary>
    public class OwinContext
    {
        private readonly Dictionary<string, object> _environment = new Dictionary<string, object>();

        public OwinContext(HttpContextBase httpContext)
        {
            HttpContext = httpContext;
            Response = new OwinResponse(httpContext);
            Authentication = new AuthenticationManager(this);
        }

        public HttpContextBase HttpContext { get; }
        public OwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }

        public T Get<T>(string key)
        {
            return _environment.TryGetValue(key, out object value) ? (T)value : default(T);
        }

        public OwinContext Set<T>(string key, T value)
        {
            _environment[key] = value;
            return this;
        }
    }

    public class OwinResponse
    {
        private readonly HttpContextBase _httpContext;

        public OwinResponse(HttpContextBase httpContext)
        {
            _httpContext = httpContext;
        }

        public int StatusCode
        {
            get { return _httpContext.Response.StatusCode; }
            set { _httpContext.Response.StatusCode = value; }
        }

        public void Redirect(string location)
        {
            _httpContext.Response.StatusCode = 302;
            _httpContext.Response.RedirectLocation = location;
        }
    }
}

namespace Microsoft.Owin.Infrastructure
{
    public interface ICookieManager
    {
        string GetRequestCookie(OwinContext context, string key);
        void AppendResponseCookie(OwinContext context, string key, string value, CookieOptions options);
        void DeleteCookie(OwinContext context, string key, CookieOptions options);
    }
}

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
    }

    /// <summary>Holds the request's user and the grants that the middleware applies to the response.</summary>
    public class AuthenticationManager : IAuthenticationManager
    {
        private readonly OwinContext _context;

        public AuthenticationManager(OwinContext context)
        {
            _context = context;
        }

        public ClaimsPrincipal User { get; set; } = new ClaimsPrincipal(new ClaimsIdentity());
        public AuthenticationProperties ChallengeProperties { get; private set; }
        public string[] ChallengeTypes { get; private set; }
        public AuthenticationTicket SignInTicket { get; private set; }
        public string[] SignOutTypes { get; private set; }

        /// <summary>Answers 401; the middleware named (or, with none named, every active one) acts on it.</summary>
        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _context.Response.StatusCode = 401;
            ChallengeProperties = properties ?? new AuthenticationProperties();
            ChallengeTypes = authenticationTypes ?? new string[0];
        }

        /// <summary>
        /// This stub keeps only the first identity and throws on none, while Katana's grant holds a
        /// principal built from every identity given; SignIn and SignOut here also clear each
        /// other's pending entry outright, where Katana drops only entries of matching
        /// authentication types.
        /// </summary>
        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            SignInTicket = new AuthenticationTicket(identities.First(), properties ?? new AuthenticationProperties());
            SignOutTypes = null;
        }

        public void SignOut(params string[] authenticationTypes)
        {
            SignOutTypes = authenticationTypes ?? new string[0];
            SignInTicket = null;
        }
    }

    public class AuthenticationProperties
    {
        private const string RedirectUriKey = ".redirect";

        public AuthenticationProperties() : this(null) { }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>();
        }

        public IDictionary<string, string> Dictionary { get; }

        public string RedirectUri
        {
            get { return Dictionary.TryGetValue(RedirectUriKey, out string value) ? value : null; }
            set { Dictionary[RedirectUriKey] = value; }
        }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }

    /// <summary>
    /// Serializes to JSON and protects it with the machine key; the text is base64url, with no '='.
    /// Unprotect gives null for a text that was altered or protected for another purpose.
    /// </summary>
    public abstract class SecureDataFormat<TData> : ISecureDataFormat<TData> where TData : class
    {
        private readonly string _purpose;

        protected SecureDataFormat(string purpose)
        {
            _purpose = purpose;
        }

        protected abstract object Serialize(TData data);
        protected abstract TData Deserialize(string json);

        public string Protect(TData data)
        {
            byte[] bytes = MachineKey.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Serialize(data))), _purpose);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public TData Unprotect(string protectedText)
        {
            try
            {
                string base64 = protectedText.Replace('-', '+').Replace('_', '/');
                byte[] bytes = Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
                return Deserialize(Encoding.UTF8.GetString(MachineKey.Unprotect(bytes, _purpose)));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class PropertiesDataFormat : SecureDataFormat<AuthenticationProperties>
    {
        public PropertiesDataFormat(string purpose) : base(purpose) { }

        protected override object Serialize(AuthenticationProperties data) => data.Dictionary;

        protected override AuthenticationProperties Deserialize(string json) => new AuthenticationProperties(JsonConvert.DeserializeObject<Dictionary<string, string>>(json));
    }

    public class TicketDataFormat : SecureDataFormat<AuthenticationTicket>
    {
        public TicketDataFormat(string purpose) : base(purpose) { }

        /// <summary>
        /// Only the authentication type and each claim's type and value are kept, so issuer, value
        /// type and name and role claim types come back as ClaimsIdentity defaults, while Katana's
        /// ticket serializer keeps them.
        /// </summary>
        protected override object Serialize(AuthenticationTicket data) => new
        {
            data.Identity.AuthenticationType,
            Claims = data.Identity.Claims.Select(c => new[] { c.Type, c.Value }),
            data.Properties.Dictionary,
        };

        protected override AuthenticationTicket Deserialize(string json)
        {
            var ticket = JsonConvert.DeserializeAnonymousType(json, new { AuthenticationType = "", Claims = new string[0][], Dictionary = new Dictionary<string, string>() });
            var identity = new ClaimsIdentity(ticket.Claims.Select(c => new Claim(c[0], c[1])), ticket.AuthenticationType);
            return new AuthenticationTicket(identity, new AuthenticationProperties(ticket.Dictionary));
        }
    }

    /// <summary>A middleware acts on the request before the site sees it, and on the response after.</summary>
    public abstract class AuthenticationMiddleware
    {
        /// <returns>true when the middleware has answered the request itself</returns>
        public abstract bool Invoke(OwinContext context);
        public abstract void ApplyResponse(OwinContext context);
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    internal class AppBuilder : global::Owin.IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public List<AuthenticationMiddleware> Middleware { get; } = new List<AuthenticationMiddleware>();

        public global::Owin.IAppBuilder Use(object middleware, params object[] args)
        {
            // The args are ignored and anything other than an AuthenticationMiddleware instance
            // fails the cast, while Katana's builder also takes a middleware type or delegate and
            // builds it with those args.
            Middleware.Add((AuthenticationMiddleware)middleware);
            return this;
        }
    }

    /// <summary>Registered in Web.config; runs the owin:appStartup class once per application.</summary>
    public sealed class OwinHttpModule : IHttpModule
    {
        private static readonly object _lock = new object();
        private static List<AuthenticationMiddleware> _middleware;

        public void Init(HttpApplication application)
        {
            lock (_lock)
            {
                if (_middleware == null)
                {
                    var app = new AppBuilder();
                    Type startup = BuildManager.GetType(ConfigurationManager.AppSettings["owin:appStartup"], true);
                    startup.GetMethod("Configuration").Invoke(Activator.CreateInstance(startup), new object[] { app });
                    _middleware = app.Middleware;
                }
            }

            application.AuthenticateRequest += (sender, e) =>
            {
                OwinContext context = new HttpContextWrapper(application.Context).GetOwinContext();
                if (_middleware.Any(m => m.Invoke(context)))
                {
                    application.CompleteRequest();
                }
            };
            // Grants and challenges are applied at EndRequest in this stub, while Katana's
            // authentication handlers apply them as the response headers are about to be sent.
            application.EndRequest += (sender, e) =>
            {
                OwinContext context = new HttpContextWrapper(application.Context).GetOwinContext();
                foreach (AuthenticationMiddleware middleware in _middleware)
                {
                    middleware.ApplyResponse(context);
                }
            };
        }

        public void Dispose() { }
    }

    /// <summary>Writes the cookies through System.Web's own request and response.</summary>
    public class SystemWebCookieManager : Infrastructure.ICookieManager
    {
        public string GetRequestCookie(OwinContext context, string key)
        {
            return context.HttpContext.Request.Cookies[key]?.Value;
        }

        public void AppendResponseCookie(OwinContext context, string key, string value, CookieOptions options)
        {
            var cookie = new StringBuilder(key + "=" + value + "; path=" + options.Path);
            if (options.Expires.HasValue) cookie.Append("; expires=" + options.Expires.Value.ToUniversalTime().ToString("R"));
            if (options.Secure) cookie.Append("; secure");
            if (options.HttpOnly) cookie.Append("; HttpOnly");
            if (options.SameSite.HasValue) cookie.Append("; SameSite=" + options.SameSite.Value);
            // This stub writes a raw Set-Cookie header with no Domain, while Katana's
            // SystemWebCookieManager adds an HttpCookie through System.Web's response cookies.
            context.HttpContext.Response.AppendHeader("Set-Cookie", cookie.ToString());
        }

        public void DeleteCookie(OwinContext context, string key, CookieOptions options)
        {
            options.Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            AppendResponseCookie(context, key, "", options);
        }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        private const string OwinContextKey = "owin.Context";

        public static OwinContext GetOwinContext(this HttpContextBase context)
        {
            // A context is created on first use here, while Katana's GetOwinContext throws when
            // the request holds no OWIN environment.
            if (!(context.Items[OwinContextKey] is OwinContext owinContext))
            {
                owinContext = new OwinContext(context);
                context.Items[OwinContextKey] = owinContext;
            }
            return owinContext;
        }
    }
}
