/*
 * Exposes typed application settings read from appSettings on each access, with numeric ones
 * converted by Convert.ToInt32.
 */
using System;
using System.Configuration;

namespace CydaVio.Applications.Payment.Web.Configuration
{
    public class Settings
    {
        //Forgot password urls
        public static string ForgotPasswordUrl => ConfigurationManager.AppSettings["ForgotPasswordUrl"].ToString();
        public static string ForgotMelmeNoPasswordUrl => ConfigurationManager.AppSettings["ForgotMelmeNoPasswordUrl"].ToString();


        /// <summary>
        /// A missing key throws NullReferenceException at ToString and a non-numeric value throws
        /// FormatException; neither setting has a default.
        /// </summary>
        public static int CardValidationAttemptsAllowed => Convert.ToInt32(ConfigurationManager.AppSettings["CardValidationAttemptsAllowed"].ToString());
        public static int CardValidationMinutesBeforeLockReset => Convert.ToInt32(ConfigurationManager.AppSettings["CardValidationMinutesBeforeLockReset"].ToString());
        /// <summary>
        /// Falls back to 20 only when the key is absent; a value that is present but empty or
        /// non-numeric still throws FormatException.
        /// </summary>
        public static int MaxEBTBalanceFailures
        {
            get
            {
                int retValue = 20;
                if (ConfigurationManager.AppSettings["MaxEBTBalanceFailures"] != null)
                {
                    retValue = Convert.ToInt32(ConfigurationManager.AppSettings["MaxEBTBalanceFailures"].ToString());
                }
                return retValue;
            }
        }

        /// <summary>
        /// Same pattern as above, with a default of 2 when the key is absent.
        /// </summary>
        public static int MaxEBTSuccessBalanceInquiry
        {
            get
            {
                int retValue = 2;
                if (ConfigurationManager.AppSettings["MaxEBTSuccessBalanceInquiry"] != null)
                {
                    retValue = Convert.ToInt32(ConfigurationManager.AppSettings["MaxEBTSuccessBalanceInquiry"].ToString());
                }
                return retValue;
            }
        }

        public static string DefaultOriginatingSite => ConfigurationManager.AppSettings["DefaultOriginatingSite"].ToString();
        public static string OrderAdapterSubscriptionKey => ConfigurationManager.AppSettings["OrderAdapterSubscriptionKey"].ToString();
        /// <summary>
        /// Throws like the card validation settings when the key is missing or not an integer.
        /// </summary>
        public static int MFCLocation => Convert.ToInt32(ConfigurationManager.AppSettings["MFCLocation"].ToString());
    }
}
