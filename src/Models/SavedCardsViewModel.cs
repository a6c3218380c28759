/*
 * Configures the saved-cards purchase page the same way IntegratedViewModel does, but from the
 * non-Integrated app settings. PayPal, MasterPass, Apple Pay and gift cards are enabled when the
 * first purchase's BannerCode appears in the matching setting, and gift cards are never offered to
 * guests. It applies no team-member Apple Pay rule and sets no fuelperks flag.
 */
using System.Collections.Generic;
using PaymentModels = CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using System;
using System.Linq;
using CydaVio.Business.BlackHawk.Common;
using System.Configuration;
using System.Web;
using CydaVio.Applications.Payment.Web.Shared;

namespace CydaVio.Applications.Payment.Web.Models
{
    /// <summary>
    /// Model for the purchase page
    /// </summary>
    public class SavedCardsViewModel : BasePaymentViewModel
    {
        public SavedCardsViewModel() { }
        public SavedCardsViewModel(PaymentModels.Purchase purchase, List<PaymentModels.SavedCard> cards, List<GiftCardAccount> giftCards, string tokenNoEscapes)
        {
            // No ACH enrollment is passed here, unlike the integrated model.
            Populate(purchase.ReferenceId, cards, giftCards, tokenNoEscapes);
            RestrictedGCs = purchase.RestrictedGCs ?? new List<string>();
        }
        protected override void SetConfigProperties(List<PaymentModels.Purchase> purchases)
        {
            var purchase = purchases.First();
            //allow paypal?
            AllowPayPal = purchase.BannerCode != null && ConfigurationManager.AppSettings["AllowPayPal"].ToString().Contains(purchase.BannerCode);

            //allow masterpass?
            AllowMasterPass = purchase.BannerCode != null && ConfigurationManager.AppSettings["AllowMasterPass"].ToString().Contains(purchase.BannerCode);

            //allow ApplePay?
            AllowApplePay = purchase.BannerCode != null && ConfigurationManager.AppSettings["AllowApplePay"].ToString().Contains(purchase.BannerCode);

            //allow gift cards?
            if (!IsGuest)
            {
                AllowGiftCards = purchase.BannerCode != null && ConfigurationManager.AppSettings["AllowGiftCards"].ToString().Contains(purchase.BannerCode);
            }
            else
            {
                AllowGiftCards = false;
            }

            MaxAllowedGiftCards = Convert.ToInt32(ConfigurationManager.AppSettings["MaxAllowedGiftCards"]);

            if (String.IsNullOrWhiteSpace(purchase.InternalOrderId))
            {
                // The first 13 characters of InternalOrderId, or of ReferenceId when it is blank,
                // form the cart id; either must have at least 13 characters.
                MasterPassCartId = purchase.ReferenceId.Substring(0, 13);
            }
            else
            {
                MasterPassCartId = purchase.InternalOrderId.Substring(0, 13);
            }
            MasterPassCheckoutId = ConfigurationManager.AppSettings["MP_CheckoutId"].ToString();
        }
    }
}
