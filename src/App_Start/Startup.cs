/*
 * Configures OWIN sign-in for the app. A secure cookie holds the session, and an OpenID Connect
 * middleware, fed from the metadata address in Globals, authenticates against Azure AD B2C. Three
 * notification handlers hook into that flow and each recovers the same AuthenticationProperties by
 * unprotecting the state parameter with the options' StateDataFormat. Before the redirect to the
 * provider, one handler may switch the policy. After the callback, one handler logs failures and
 * the other builds the final redirect from the purchase token and integration flag carried in that
 * state.
 */
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Owin;
using CydaVio.Applications.Payment.Web.Shared;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Host.SystemWeb;
using System.Net;
using log4net;

namespace CydaVio.Applications.Payment.Web.App_Start
{
    public class Startup
    {
        /// <summary>
        /// Registration order matters: the cookie middleware is added before OpenID Connect so that
        /// identities validated by the latter can be written to the cookie named by the default
        /// sign-in type.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {

            // This sets TLS 1.2 for the whole process, which covers outgoing calls such as
            // fetching the provider metadata.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // The OpenID Connect middleware has no SignInAsAuthenticationType of its own, so it
            // signs validated users in through this cookie type.
            app.SetDefaultSignInAsAuthenticationType(CookieAuthenticationDefaults.AuthenticationType);

            // Authenticate with auth cookie
            app.UseCookieAuthentication(new CookieAuthenticationOptions()
            {
                CookieManager = new SystemWebCookieManager(),
                CookieSameSite = Microsoft.Owin.SameSiteMode.None,
                CookieHttpOnly = true,
                CookieSecure = CookieSecureOption.Always
        });

            // Auth providers here
            app.UseOpenIdConnectAuthentication(
                new OpenIdConnectAuthenticationOptions
                {
                    MetadataAddress = Globals.WellKnownMetadata,
                    ClientId = Globals.ClientId,
                    RedirectUri = Globals.RedirectUri,
                    PostLogoutRedirectUri = Globals.RedirectUri,
                    Notifications = new OpenIdConnectAuthenticationNotifications
                    {
                        RedirectToIdentityProvider = OnRedirectToIdentityProvider,
                        AuthenticationFailed = OnAuthenticationFailed,
                        SecurityTokenValidated = OnSecurityTokenValidated,
                    },
                    TokenValidationParameters = new TokenValidationParameters
                    {
                        NameClaimType = "name",
                        ValidateIssuer = true,
                        ValidateAudience = true,
                        ValidAudience = Globals.ClientId,
                        ValidIssuer = Globals.ValidIssuer,
                        ValidateIssuerSigningKey = true
                    },
                    Scope = "openid",
                });
        }

        /// <summary>
        /// Update Authentication Policy
        /// </summary>
        /// <param name="notification"></param>
        /// <returns></returns>
        private Task OnRedirectToIdentityProvider(RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> notification)
        {
            // The policy is read from the OWIN context data set for the request.
            string policy = notification.OwinContext.Get<string>("Policy");

            // The policy is switched only when one is present and differs from the default;
            // otherwise the issuer address from metadata is kept.
            if (!string.IsNullOrEmpty(policy) && !policy.Equals(Globals.DefaultPolicy))
            {
                notification.ProtocolMessage.Scope = OpenIdConnectScope.OpenId;
                notification.ProtocolMessage.ResponseType = OpenIdConnectResponseType.IdToken;
                // The whole issuer address is lowercased before the default policy name is
                // replaced. For example, ".../B2C_1_Default/..." with policy "B2C_1_Edit" becomes
                // ".../b2c_1_edit/...".
                notification.ProtocolMessage.IssuerAddress = notification.ProtocolMessage.IssuerAddress.ToLower().Replace(Globals.DefaultPolicy.ToLower(), policy.ToLower());
            }

            // Set integration type, based on state query param.
            string isIntegrated;
            // The protected payload is taken as the second segment when the state string is split
            // on '='.
            var state = notification.ProtocolMessage.State.Split('=')[1];
            var properties = notification.Options.StateDataFormat.Unprotect(state);
            properties.Dictionary.TryGetValue(Globals.IsIntegratedKey, out isIntegrated);

            string purchaseToken;
            properties.Dictionary.TryGetValue(Globals.PurchaseTokenKey, out purchaseToken);
            ILog logger = LogManager.GetLogger(typeof(Startup));
            if (logger != null)
            {
                if (!string.IsNullOrEmpty(purchaseToken))
                {
                    logger.Info("Starting redirect to b2c for token: " + purchaseToken);
                }
            }

            // The integrated flow always asks for an id token only, whatever policy was chosen
            // above.
            if (bool.Parse(isIntegrated))
            {
                notification.ProtocolMessage.ResponseType = OpenIdConnectResponseType.IdToken;
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Handles auth exceptions during callback.
        /// </summary>
        /// <param name="notification"></param>
        /// <returns></returns>
        private Task OnAuthenticationFailed(AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> notification)
        {
            // Marking the response handled stops the middleware from rethrowing the failure.
            // Unless the redirect below is set, the response goes out as it stands.
            notification.HandleResponse();

            ILog logger = LogManager.GetLogger(typeof(Startup));
            if (logger != null)
            {
                logger.Info("B2C authentication failed. Reason: " + notification.ProtocolMessage.Error + " " + notification.ProtocolMessage.ErrorDescription);
            }

            // Log failure reasons with token

            var stateString = notification.ProtocolMessage.State.Split('=')[1];
            var state = notification.Options.StateDataFormat.Unprotect(stateString);
            string purchaseToken;
            state.Dictionary.TryGetValue(Globals.PurchaseTokenKey, out purchaseToken);
            if (logger != null && !string.IsNullOrEmpty(purchaseToken))
            {
                logger.Info("Failure reason redirect to b2c for token: " + purchaseToken);
            }

            // Handle the error code AADB2C90118 ("Password Reset")
            if (notification.ProtocolMessage.ErrorDescription != null && notification.ProtocolMessage.ErrorDescription.Contains("AADB2C90118"))
            {
                notification.Response.Redirect("/Error");
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Post-validates and redirects to the appropriate guest or embedded payment page.
        /// </summary>
        /// <param name="notification"></param>
        /// <returns></returns>
        private Task OnSecurityTokenValidated(SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> notification)
        {
            string isIntegrated;
            string purchaseToken;
            string isRedirect;
            var state = notification.ProtocolMessage.State.Split('=')[1];
            var properties = notification.Options.StateDataFormat.Unprotect(state);
            properties.Dictionary.TryGetValue(Globals.IsIntegratedKey, out isIntegrated);
            properties.Dictionary.TryGetValue(Globals.PurchaseTokenKey, out purchaseToken);
            properties.Dictionary.TryGetValue(Globals.IsResubmissionKey, out isRedirect);

            // Without them the user is sent to the error page and not signed in.
            if (string.IsNullOrEmpty(isIntegrated) || string.IsNullOrEmpty(purchaseToken))
            {
                notification.Response.Redirect("/Error");
                notification.HandleResponse();
                return Task.FromResult(0);
            }
            ILog logger = LogManager.GetLogger(typeof(Startup));
            if (logger != null)
            {
                logger.Info("B2C authentication validated. Token: " + purchaseToken);
            }

            // Set success redirect

            string redirectUri = notification.AuthenticationTicket.Properties.RedirectUri;
            // The format chosen depends on the integration flag. Each format receives the ticket's
            // original redirect URI and the purchase token.
            string responseUri = bool.Parse(isIntegrated) ?
                string.Format(Globals.IframeRedirectUriFormat, redirectUri, purchaseToken) :
                string.Format(Globals.PaymentPageRedirectUriFormat, redirectUri, purchaseToken);
            // For a resubmission, the flag's own text is appended as a path segment. For example,
            // "…/abc" with "true" becomes "…/abc/true".
            responseUri = bool.Parse(isRedirect) ? responseUri + '/' + isRedirect : responseUri;
            // Overwriting the ticket's RedirectUri is what sends the signed-in user to the iframe
            // or payment page.
            notification.AuthenticationTicket.Properties.RedirectUri = responseUri;
            return Task.FromResult(0);
        }
    }
}
