/*
 * Configures the integrated purchase page. The constructor fills the base model from a purchase
 * and its saved cards and gift cards. SetConfigProperties then turns each wallet and feature flag
 * on when the first purchase's BannerCode appears in the matching Integrated app setting. Apple
 * Pay is dropped for non team members when it is a team-member-only choice, gift cards are never
 * offered to guests, and the MasterPass cart id is cut from the order ids.
 */
using CydaVio.Business.BlackHawk.Common;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.ACH;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using PaymentModels = CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

namespace CydaVio.Applications.Payment.Web.Models
{
    /// <summary>
    /// Model for the purchase page
    /// </summary>
    public class IntegratedViewModel : BasePaymentViewModel
    {
        public IntegratedViewModel() { }
        public IntegratedViewModel(PaymentModels.Purchase purchase, List<PaymentModels.SavedCard> cards, List<GiftCardAccount> giftCards, string tokenNoEscapes, Enrollment achEnrollment 
            = null)
        {
            Populate(purchase.ReferenceId, cards, giftCards, tokenNoEscapes, achEnrollment);
            // A purchase without restrictions gets an empty list, so page code can test membership
            // without a null check.
            RestrictedGCs = purchase.RestrictedGCs ?? new List<string>();
        }
        protected override void SetConfigProperties(List<Purchase> purchases)
        {
            // Only the first purchase decides the flags; an empty list makes First throw.
            var purchase = purchases.First();
            //allow paypal?
            AllowPayPal = purchase.BannerCode != null && ConfigurationManager.AppSettings["AllowPayPalIntegrated"].ToString().Contains(purchase.BannerCode);

            //allow masterpass?
            AllowMasterPass = purchase.BannerCode != null && ConfigurationManager.AppSettings["AllowMasterPassIntegrated"].ToString().Contains(purchase.BannerCode);

            //allow ApplePay?
            AllowApplePay = purchase.BannerCode != null && ConfigurationManager.AppSettings["AllowApplePayIntegrated"].ToString().Contains(purchase.BannerCode);

            //if purchase is Team Members only, don't allow Apple Pay
            if (AllowApplePay && TeamMemberOnlyPaymentChoices.Contains(PaymentModels.PaymentChoice.AppleVisaCheckout) && !purchase.IsTeamMember)
            {
                AllowApplePay = false;
            }

            //allow gift cards?
            if (!IsGuest)
            {
                AllowGiftCards = purchase.BannerCode != null && ConfigurationManager.AppSettings["AllowGiftCardsIntegrated"].ToString().Contains(purchase.BannerCode);
            }
            else
            {
                AllowGiftCards = false;
            }
            
            // Convert.ToInt32 turns a missing setting into 0 and throws on non-numeric text.
            MaxAllowedGiftCards = Convert.ToInt32(ConfigurationManager.AppSettings["MaxAllowedGiftCardsIntegrated"]);

            //show fuelperks?
            ShowFuelperks = purchase.BannerCode != null && ConfigurationManager.AppSettings["ShowFuelperksIntegrated"].ToString().Contains(purchase.BannerCode);

            // Takes the first 13 characters, so whichever id is used must be at least that long or
            // Substring throws.
            if (String.IsNullOrWhiteSpace(purchase.InternalOrderId))
            {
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
