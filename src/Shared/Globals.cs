using System.Configuration;

namespace CydaVio.Applications.Payment.Web.Shared
{
    /// <summary>
    /// Sign-in settings and names shared by the OWIN startup, the login flow and the payment pages.
    /// The deployment values are read from appSettings on every access.
    /// </summary>
    public static class Globals
    {
        public static string WellKnownMetadata => ConfigurationManager.AppSettings["B2cMetadataAddress"].ToString();
        public static string ClientId => ConfigurationManager.AppSettings["B2cClientId"].ToString();
        public static string ValidIssuer => ConfigurationManager.AppSettings["B2cIssuer"].ToString();
        public static string RedirectUri => ConfigurationManager.AppSettings["B2cRedirectUri"].ToString();
        public static string DefaultPolicy => ConfigurationManager.AppSettings["B2cDefaultPolicy"].ToString();

        /// <summary>The claim that carries the shopper's user GUID.</summary>
        public const string UserGuidProperty = "userGuid";

        /// <summary>Keys of the authentication properties that travel through the sign-in.</summary>
        public const string PurchaseTokenKey = "PurchaseToken";
        public const string IsIntegratedKey = "IsIntegrated";
        public const string IsResubmissionKey = "IsResubmission";

        /// <summary>{0} is the sign-in redirect URI, which ends with '/'; {1} is the purchase token.</summary>
        public const string PaymentPageRedirectUriFormat = "{0}login/{1}";
        public const string IframeRedirectUriFormat = "{0}integrated/{1}";
    }
}
