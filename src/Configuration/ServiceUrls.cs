/*
 * Supplies web API base URIs, read from appSettings on every access, and fixed path segments used
 * to build service request URLs.
 */
using System.Configuration;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

namespace CydaVio.Applications.Payment.Web.Configuration
{
    public class ServiceUrls
    {
        /// <summary>
        /// Each appSettings-backed property needs its key present, since calling ToString on a
        /// missing value throws NullReferenceException.
        /// </summary>
        public static string ServiceBase => ConfigurationManager.AppSettings["WebApiBaseUri"].ToString();
        public static string ExternalPurchaseServiceBase => ConfigurationManager.AppSettings["ExternalPurchaseApiBaseUri"].ToString();

        /// <summary>
        /// Unlike the other segments this one has no leading slash, and ConfigManager and
        /// SaveAllPayments below have no slashes at all.
        /// </summary>
        public static string User => "api/V2/user/";
        public static string Purchase => "/purchase/";
        public static string ExternalPurchase => "/externalpurchase/";
        public static string Payment => "/payment/";
        public static string Card => "/card/";
        public static string PaymentMethods => "/card/paymentMethods/";
        public static string Wallet => "/wallet/";
        public static string Key => "/key/";
        public static string Perks => "/perks/";
        public static string PayPal => "/paypal/";
        public static string CacheDataForUser => "/cachedataforuser/";
        public static string ApplePay => "/applepay/";
        public static string EBTBalanceInquiry => "/ebtbalanceinquiry/";
        /// <summary>
        /// Holds a {0} placeholder that must be filled with string.Format before use.
        /// </summary>
        public static string SNAPCard => "/card/{0}/snap";
        public static string SNAPEditRefund => "/snaprefund/";
        public static string ConfigManager => "ConfigManager";
        public static string DomainForApplePay => ConfigurationManager.AppSettings["DomainForApplePay"].ToString();
        public static string StoreApiBaseUri => ConfigurationManager.AppSettings["StoreApiBaseUri"].ToString();
        public static string OrderAdapterUrl => ConfigurationManager.AppSettings["OrderAdapterUrl"].ToString();
        public static string SaveAllPayments => "SaveAllPayments";

        
    }
}
