// Stand-in for Katana's OpenID Connect middleware (not served here): a challenge sends the user to
// the sign-in service's authorize endpoint, and the answer posted back to the redirect URI is
// validated and signed in with the default sign-in type. The messages, the metadata and the tokens
// are handed on to the served Microsoft.IdentityModel packages.
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using System.IdentityModel.Tokens.Jwt;

namespace Microsoft.Owin.Security.Notifications
{
    public class BaseNotification<TOptions>
    {
        public BaseNotification(OwinContext context, TOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public OwinContext OwinContext { get; }
        public TOptions Options { get; }
        public OwinResponse Response => OwinContext.Response;
        public bool HandledResponse { get; private set; }

        /// <summary>The notification has answered the request; the middleware does nothing more.</summary>
        public void HandleResponse()
        {
            HandledResponse = true;
        }
    }

    public class RedirectToIdentityProviderNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public RedirectToIdentityProviderNotification(OwinContext context, TOptions options) : base(context, options) { }

        public TMessage ProtocolMessage { get; set; }
    }

    public class AuthenticationFailedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public AuthenticationFailedNotification(OwinContext context, TOptions options) : base(context, options) { }

        public TMessage ProtocolMessage { get; set; }
        public Exception Exception { get; set; }
    }

    public class SecurityTokenValidatedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public SecurityTokenValidatedNotification(OwinContext context, TOptions options) : base(context, options) { }

        public TMessage ProtocolMessage { get; set; }
        public AuthenticationTicket AuthenticationTicket { get; set; }
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    /// <summary>
    /// Katana's class also has MessageReceived, SecurityTokenReceived and
    /// AuthorizationCodeReceived; only these three notifications exist in this stub.
    /// </summary>
    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; }
        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; }
        public Func<SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> SecurityTokenValidated { get; set; }
    }

    public class OpenIdConnectAuthenticationOptions
    {
        public string AuthenticationType { get; set; } = "OpenIdConnect";
        public string SignInAsAuthenticationType { get; set; }
        public string MetadataAddress { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        public string Scope { get; set; } = OpenIdConnectScope.OpenIdProfile;
        public string ResponseType { get; set; } = OpenIdConnectResponseType.CodeIdToken;
        public TokenValidationParameters TokenValidationParameters { get; set; } = new TokenValidationParameters();
        public OpenIdConnectAuthenticationNotifications Notifications { get; set; } = new OpenIdConnectAuthenticationNotifications();
        public ISecureDataFormat<AuthenticationProperties> StateDataFormat { get; set; } = new PropertiesDataFormat("OpenIdConnect.State");
    }

    internal class OpenIdConnectAuthenticationMiddleware : AuthenticationMiddleware
    {
        private const string StateKey = "OpenIdConnect.AuthenticationProperties";
        private readonly OpenIdConnectAuthenticationOptions _options;
        private readonly ConfigurationManager<OpenIdConnectConfiguration> _configuration;

        public OpenIdConnectAuthenticationMiddleware(OpenIdConnectAuthenticationOptions options)
        {
            _options = options;
            // Katana requires HTTPS metadata by default through RequireHttpsMetadata; here an http
            // metadata address is fetched without that check.
            _configuration = new ConfigurationManager<OpenIdConnectConfiguration>(options.MetadataAddress,
                new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever { RequireHttps = options.MetadataAddress.StartsWith("https:") });
        }

        private OpenIdConnectConfiguration Configuration => _configuration.GetConfigurationAsync(CancellationToken.None).GetAwaiter().GetResult();

        /// <summary>Takes the sign-in service's answer, posted back to the redirect URI.</summary>
        public override bool Invoke(OwinContext context)
        {
            var request = context.HttpContext.Request;
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != new Uri(_options.RedirectUri).AbsolutePath
                || (request.Form["id_token"] == null && request.Form["error"] == null))
            {
                return false;
            }

            var message = new OpenIdConnectMessage(request.Form.AllKeys.Where(k => k != null).ToDictionary(k => k, k => new[] { request.Form[k] }));
            try
            {
                if (!string.IsNullOrEmpty(message.Error))
                {
                    throw new OpenIdConnectProtocolException(message.Error + ": " + message.ErrorDescription);
                }
                string state = message.State ?? "";
                AuthenticationProperties properties = state.StartsWith(StateKey + "=") ? _options.StateDataFormat.Unprotect(state.Substring(StateKey.Length + 1)) : null;
                if (properties == null)
                {
                    throw new OpenIdConnectProtocolException("The state is missing or invalid.");
                }

                TokenValidationParameters parameters = _options.TokenValidationParameters.Clone();
                parameters.IssuerSigningKeys = Configuration.SigningKeys;
                ClaimsPrincipal principal = new JwtSecurityTokenHandler().ValidateToken(message.IdToken, parameters, out SecurityToken token);
                var identity = new ClaimsIdentity(principal.Claims, _options.SignInAsAuthenticationType, parameters.NameClaimType, parameters.RoleClaimType);
                var ticket = new AuthenticationTicket(identity, properties);

                var validated = new SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(context, _options) { ProtocolMessage = message, AuthenticationTicket = ticket };
                _options.Notifications.SecurityTokenValidated?.Invoke(validated).GetAwaiter().GetResult();
                if (!validated.HandledResponse)
                {
                    context.Authentication.SignIn(ticket.Properties, ticket.Identity);
                    context.Response.Redirect(ticket.Properties.RedirectUri);
                }
            }
            catch (Exception ex)
            {
                var failed = new AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(context, _options) { ProtocolMessage = message, Exception = ex };
                _options.Notifications.AuthenticationFailed?.Invoke(failed).GetAwaiter().GetResult();
                if (!failed.HandledResponse)
                {
                    throw;
                }
            }
            return true;
        }

        /// <summary>Sends a challenged request to the authorize endpoint of the metadata.</summary>
        public override void ApplyResponse(OwinContext context)
        {
            var grants = (AuthenticationManager)context.Authentication;
            // Only challenges are handled: unlike Katana, a sign-out does not redirect to the
            // end-session endpoint, so PostLogoutRedirectUri goes unused.
            if (context.Response.StatusCode != 401 || grants.ChallengeProperties == null
                || (grants.ChallengeTypes.Length > 0 && !grants.ChallengeTypes.Contains(_options.AuthenticationType)))
            {
                return;
            }

            AuthenticationProperties properties = grants.ChallengeProperties;
            if (string.IsNullOrEmpty(properties.RedirectUri))
            {
                properties.RedirectUri = context.HttpContext.Request.Url.ToString();
            }
            // Unlike Katana, no nonce is added to the request or checked on the returned token,
            // and the protected state is not URL-escaped.
            var message = new OpenIdConnectMessage
            {
                IssuerAddress = Configuration.AuthorizationEndpoint,
                ClientId = _options.ClientId,
                RedirectUri = _options.RedirectUri,
                ResponseType = _options.ResponseType,
                ResponseMode = OpenIdConnectResponseMode.FormPost,
                Scope = _options.Scope,
                State = StateKey + "=" + _options.StateDataFormat.Protect(properties),
            };
            var notification = new RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(context, _options) { ProtocolMessage = message };
            _options.Notifications.RedirectToIdentityProvider?.Invoke(notification).GetAwaiter().GetResult();
            if (!notification.HandledResponse)
            {
                context.Response.Redirect(message.CreateAuthenticationRequestUrl());
            }
        }
    }
}

namespace Owin
{
    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            // Katana throws when no default sign-in type is set; this stub then leaves
            // SignInAsAuthenticationType null.
            if (string.IsNullOrEmpty(options.SignInAsAuthenticationType) && app.Properties.TryGetValue(AppBuilderSecurityExtensions.DefaultSignInAsAuthenticationType, out object type))
            {
                options.SignInAsAuthenticationType = (string)type;
            }
            return app.Use(new OpenIdConnectAuthenticationMiddleware(options));
        }
    }
}
