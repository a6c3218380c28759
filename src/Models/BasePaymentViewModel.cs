/*
 * Builds the shared state behind a checkout payment page: order totals, saved credit and gift
 * cards, shipping address, fuel perks, SNAP, wallet and myPerksPay flags, plus the select lists
 * the form renders. A caller passes a purchase reference to a public Populate, which loads the
 * linked purchases (and, for a signed-in user, the saved payment methods) and hands them to the
 * protected Populate that fills the fields. That core method reads app settings to block saved
 * cards, gate fuel perks and gate myPerksPay by banner code, then calls the abstract
 * SetConfigProperties so each subclass adds its own settings. IsGCRestricted, Months, Years and
 * States are helpers the view can call once the model is populated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using CydaVio.Applications.Payment.Web.Shared;
using CydaVio.Business.BlackHawk.Common;
using CydaVio.Business.DigitalCommerce.Common.Models.Perks;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.ACH;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

namespace CydaVio.Applications.Payment.Web.Models
{
    /// <summary>
    /// Base for the concrete payment page models; a subclass must implement SetConfigProperties,
    /// which the protected Populate calls partway through filling the model.
    /// </summary>
    public abstract class BasePaymentViewModel : StyledViewModel
    {
        /// <summary>Originating site</summary>
        public string OriginatingSite { get; set; }

        /// <summary>token string</summary>
        public string TokenNoEscapes { get; set; }

        /// <summary>Is GUest user</summary>
        public bool IsGuest { get; set; }

        /// <summary>SubTotal</summary>
        public decimal SubTotal { get; set; }

        /// <summary>Sales Tax</summary>
        public decimal SalesTax { get; set; }

        /// <summary>Fees</summary>
        public decimal Fees { get; set; }

        /// <summary>Shipping</summary>
        public decimal Shipping { get; set; }

        /// <summary>Savings</summary>
        public decimal Savings { get; set; }

        /// <summary>Gratuity</summary>
        public decimal Gratuity { get; set; }

        /// <summary>Total amount</summary>
        public decimal TotalAmount { get; set; }

        /// <summary>Number of lines above the total line break.</summary>
        public int CostSummaryLines { get; set; }

        /// <summary>Banner code</summary>
        public string BannerCode { get; set; }

        /// <summary>Device fingerprint</summary>
        public string DeviceFingerPrint { get; set; }

        /// <summary>Fingerprint session</summary>
        public string FingerPrintSession { get; set; }

        /// <summary>Cyber Source Org Id</summary>
        public string CyberSourceOrgID { get; set; }

        /// <summary>Use Fuel Perks</summary>
        public bool UseFuelPerks { get; set; }

        /// <summary>Is Fuel Perks data available</summary>
        public bool FuelPerksDataAvailable { get; set; }

        /// <summary>Fuel perks balance</summary>
        public double FuelPerksBalance { get; set; }

        /// <summary>Fuel perks discount in currency</summary>
        public double FuelPerksDiscountValue { get; set; }

        /// <summary>Fuel perks discount in percent</summary>
        public double FuelPerksDiscountPercent { get; set; }
        /// <summary>
        /// True when the fuel perks enrollment detail marks the household as myPerks or myPerks
        /// Pro; left false when no fuel perks data or no enrollment detail comes back.
        /// </summary>
        public bool IsMyPerks { get; set; }

        /// <summary>Payment choice</summary>
        public PaymentChoice PaymentChoice { get; set; }

        /// <summary>Gift Card selection check box</summary>
        public List<int> GCCheckbox { get; set; }

        /// <summary>Restricted GCs</summary>
        public List<string> RestrictedGCs { get; set; }

        /// <summary>Is shipping address available</summary>
        public bool ShippingAddressAvailable { get; set; }

        /// <summary>Shipping line 1</summary>
        public string ShippingLineOne { get; set; }

        /// <summary>Shipping line 2</summary>
        public string ShippingLineTwo { get; set; }

        /// <summary>Shipping city</summary>
        public string ShippingCity { get; set; }

        /// <summary>Shipping state</summary>
        public string ShippingState { get; set; }

        /// <summary>Shipping zip</summary>
        public string ShippingZipCode { get; set; }

        /// <summary>Billing address</summary>
        public AddressViewModel BillingAddress { get; set; }

        /// <summary>Allow saving</summary>
        public bool AllowSaving { get; set; }

        /// <summary>Save card information</summary>
        public bool SaveCardInformation { get; set; }

        /// <summary>Use back button</summary>
        public bool UseBackButton { get; set; }

        /// <summary>Name on card</summary>
        [Required(ErrorMessage = "* required")]
        [MaxLength(40, ErrorMessage = "Too many characters")]
        [RegularExpression(@"[a-zA-Z].*[\s\.]*$", ErrorMessage = "Cardholder Name is invalid")]
        [DisplayName("Name on Card")]
        public string NameOnCard { get; set; }

        /// <summary>Card number</summary>
        [Required(ErrorMessage = "* required")]
        [DisplayName("Card Number")]
        public string CardNumber { get; set; }

        /// <summary>Expiration month</summary>
        public int ExpirationMonth { get; set; }

        /// <summary>Expiration year</summary>
        public int ExpirationYear { get; set; }

        /// <summary>Security code</summary>
        [Range(0, 9999, ErrorMessage = "Enter a valid CVV number")]
        [StringLength(4, MinimumLength = 3, ErrorMessage = "Invalid")]
        [DisplayName("CVV")]
        public string SecurityCode { get; set; }

        /// <summary>CVV</summary>
        [Range(0, 9999, ErrorMessage = "Enter a valid CVV number")]
        [StringLength(4, MinimumLength = 3, ErrorMessage = "Invalid")]
        public string cvv { get; set; }

        /// <summary>Expiration data</summary>
        [Required(ErrorMessage = "* required")]
        [DisplayName("Expiration Date")]
        public string CardExp { get; set; }

        /// <summary>Selected card</summary>
        public string SelectedCard { get; set; }

        /// <summary>Has valid cards</summary>
        public bool HasValidCards { get; set; }

        /// <summary>List of saved credit cards</summary>
        public List<SavedCard> SavedCreditCards { get; set; }

        /// <summary>List of saved gift cards</summary>
        public List<GiftCardAccount> SavedGiftCards { get; set; }

        /// <summary>Total gift card balance for all selected gift cards</summary>
        public decimal? GiftCardsTotal { get; set; }

        /// <summary>Allow gift cards</summary>
        public bool AllowGiftCards { get; set; }

        /// <summary>Max allowed gift cards</summary>
        public int MaxAllowedGiftCards { get; set; }

        /// <summary>Indexes of selected gift cards</summary>
        public List<int> SelectedGiftCards { get; set; }

        /// <summary>PayPal Nonce</summary>
        public string PayPalNonce { get; set; }

        /// <summary>PayPal Payer Id</summary>
        public string PayPalPayerId { get; set; }

        /// <summary>PayPal Payment Id</summary>
        public string PayPalPaymentId { get; set; }

        /// <summary>PayPal Order Id</summary>
        public string PayPalOrderId { get; set; }

        /// <summary>Allow PayPal</summary>
        public bool AllowPayPal { get; set; }

        /// <summary>Allow ApplePay</summary>
        public bool AllowApplePay { get; set; }

        /// <summary>AppleeProtectGETransactionId</summary>
        public string AppleGETransactionId { get; set; }

        /// <summary>AppleeProtectOrderId</summary>
        public string AppleOrderId { get; set; }

        /// <summary>Apple Merchant Identifier</summary>
        public string AppleMerchantIdentifier { get; set; }

        /// <summary>EProtect Request Url</summary>
        public string EProtectUrl { get; set; }

        /// <summary>EProtect js Url</summary>
        public string EProtectJsUrl { get; set; }

        /// <summary>
        /// Not assigned anywhere in this class.
        /// </summary>
        public string ApplePayMessage { get; set; }

        /// <summary>CardNetwork</summary>
        public string CardNetwork { get; set; }

        /// <summary>MasterPass Token</summary>
        public string MasterPassToken { get; set; }

        /// <summary>MasterPass CheckoutId</summary>
        public string MasterPassCheckoutId { get; set; }

        /// <summary>Allow MasterPass</summary>
        public bool AllowMasterPass { get; set; }

        /// <summary>MasterPass CartId</summary>
        public string MasterPassCartId { get; set; }

        /// <summary>MasterPass MpStatus</summary>
        public string MasterPassMpStatus { get; set; }

        /// <summary>Show Fuel perks</summary>
        public bool ShowFuelperks { get; set; }

        /// <summary>EProtect GETransactionId</summary>
        public string EProtectGETransactionId { get; set; }

        /// <summary>EProtect OrderId</summary>
        public string EProtectOrderId { get; set; }

        /// <summary>EProtect TransactionId</summary>
        public string EProtectTransactionId { get; set; }

        /// <summary>EProtect PayPageId</summary>
        public string EProtectPayPageId { get; set; }

        /// <summary>EProtect RegistrationId</summary>
        public string EProtectRegistrationId { get; set; }

        /// <summary>EProtect Message</summary>
        public string EProtectMessage { get; set; }

        /// <summary>EProtect CheckoutId</summary>
        public string EProtectCheckoutId { get; set; }

        /// <summary>Allow SNAP</summary>
        public bool AllowSnap { get; set; }

        /// <summary>Display SNAP outage message</summary>
        public bool DisplaySNAPOutage { get; set; }

        /// <summary>SNAP Eligible amount</summary>
        public decimal? SNAPEligibleAmount { get; set; }

        /// <summary>SNAP Card balance</summary>
        public decimal? SNAPCardBalance { get; set; }

        /// <summary>EProtect SNAP RegistrationId</summary>
        public string EProtectSNAPRegistrationId { get; set; }

        /// <summary>EProtect SNAP cardtransactionid</summary>
        public string EProtectSNAPCardTransactionId { get; set; }

        /// <summary>EProtect SNAP PIN</summary>
        public string EProtectSNAPCheckoutPin { get; set; }

        /// <summary>EProtect SNAP PIN transaction id</summary>
        public string EProtectSNAPPinTransactionId { get; set; }

        /// <summary>SNAPCardBIN</summary>
        public string SNAPCardBIN { get; set; }

        /// <summary>SNAPCardLastFour</summary>
        public string SNAPCardLastFour { get; set; }

        /// <summary>SNAP Amount</summary>
        public decimal? SNAPAmount { get; set; }

        /// <summary>SNAP Amount applied</summary>
        public decimal? SNAPAmountApplied { get; set; }

        /// <summary>
        /// Card reference of the saved SNAP card, filled only on the signed-in path of
        /// Populate(referenceId, tokenNoEscapes) when the purchase has a SNAP eligible amount or
        /// shows the SNAP outage message.
        /// </summary>
        public string SavedSNAPReferenceId { get; set; }

        /// <summary>
        /// Copied from the first purchase as the last step of the core Populate, regardless of the
        /// SNAP settings.
        /// </summary>
        public int SavedSNAPCardCount { get; set; }

        /// <summary>SNAP Expiration Month</summary>
        public int SNAPExpirationMonth { get; set; }

        /// <summary>SNAP Expiration Year</summary>
        public int SNAPExpirationYear { get; set; }
        public bool EditPayment { get; set; }
        /// <summary>
        /// Copied from the first purchase only when that purchase carries one, so a value already
        /// on the model is otherwise kept.
        /// </summary>
        public FisPremiumPaybackResponse FisPremiumPaybackResponse { get; set; }
        public string FisOptInMessage { get; set; }
        public bool FisResponseNeeded { get; set; }
        public bool FisPremiumPaybackCustomerOptIn { get; set; }
        /// <summary>
        /// Not assigned in this class.
        /// </summary>
        public decimal PPBEligibleAmount { get; set; }
        public string myPerksPayPIN { get; set; }
        /// <summary>
        /// Decided by banner, team-member rule and enrollment status in the core Populate; it ends
        /// true only when the enrollment is active or locked.
        /// </summary>
        public bool AllowMyPerksPay { get; set; }
        /// <summary>
        /// True only when the enrollment status code is 1.
        /// </summary>
        public bool IsMyPerksPayActive { get; set; }
        /// <summary>
        /// True when the enrollment status code is one of the other values in BIMStatuses.
        /// </summary>
        public bool IsMyPerksPayLocked { get; set; }
        public string myPerksPayConsumerId { get; set; }
        public bool IsResubmit { get; set; }
        /// <summary>
        /// Not set by Populate; the team-member check there reads the purchase's own IsTeamMember
        /// flag instead.
        /// </summary>
        public bool IsTeamMember { get; set; }
        public string StoreNumber { get; set; }

        /// <summary>Populate base fields</summary>
        public virtual void Populate(string referenceId, List<SavedCard> cards, List<GiftCardAccount> giftCards, string tokenNoEscapes, Enrollment achEnrollment = null)
        {
            // Looks up every purchase linked to the reference; the core Populate then reads
            // banner, user and address from the first one and sums totals across all of them.
            List<Purchase> purchases = ServiceHelper.GetLinkedPurchasesByReference(referenceId);

            // Saved cards, gift cards and enrollment come from the caller here, so no payment
            // methods lookup is made.
            Populate(purchases, cards, giftCards, tokenNoEscapes, achEnrollment);
        }

        /// <summary>
        /// Variant that fetches the saved payment methods itself. IsGuest must be set on the model
        /// before this call, since it is read here before the core Populate recomputes it; left at
        /// its default of false, the payment methods lookup runs.
        /// </summary>
        public virtual void Populate(string referenceId, string tokenNoEscapes)
        {
            List<Purchase> purchases = ServiceHelper.GetLinkedPurchasesByReference(referenceId);
            // Guests keep these empty lists, so the core Populate sees no saved cards and offers a
            // new card.
            var cards = new List<SavedCard>();
            var giftCards = new List<GiftCardAccount>();

            PaymentMethods paymentMethods = null;

            // First throws if the reference has no linked purchases.
            var purchase = purchases.First();

            if (IsGuest == false)
            {
                // Runs the lookup on a thread-pool thread and blocks on Result until it returns,
                // so this method stays synchronous.
                paymentMethods = Task.Run(() =>
                {
                    return ServiceHelper.GetPaymentMethods(purchase.UserGuid);
                }).Result;

                // SNAP card details are copied only when the purchase can use SNAP or must show
                // the SNAP outage message.
                if (purchase.SNAPEligibleAmount > 0 || purchase.DisplaySNAPOutage)
                {
                    SavedSNAPReferenceId = paymentMethods.SavedSNAPCard?.CardReferenceId;
                    // The null-conditional stops the whole chain when no SNAP card is saved,
                    // leaving null; otherwise the last four characters of the masked number are
                    // kept, e.g. a masked value ending in 4321 gives "4321".
                    SNAPCardLastFour = paymentMethods.SavedSNAPCard?.CreditCardNumberMasked.Substring(paymentMethods.SavedSNAPCard.CreditCardNumberMasked.Length - 4);
                }

                giftCards = paymentMethods.Giftcards;
                cards = paymentMethods.Cards;
            }



            // Guests pass a null enrollment, which later leaves myPerksPay disabled.
            Populate(purchases, cards, giftCards, tokenNoEscapes, paymentMethods?.MyPerksEnrollment);
        }

        /// <summary>
        /// Read once when the type is first used: a comma-separated list of PaymentChoice names
        /// from app settings; an empty or absent setting yields an empty list, and a name that is
        /// not a PaymentChoice member makes Enum.Parse throw.
        /// </summary>
        protected static readonly List<PaymentChoice> TeamMemberOnlyPaymentChoices = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["PaymentsForTeamMembersOnly"])
            ? ConfigurationManager.AppSettings["PaymentsForTeamMembersOnly"].Split(',').Select(x => (PaymentChoice)Enum.Parse(typeof(PaymentChoice), x)).ToList()
            : new List<PaymentChoice>();
        /// <summary>
        /// Raw setting text; banners are matched with a substring check against it, and an absent
        /// setting becomes an empty string that contains no banner code.
        /// </summary>
        protected static readonly string MppBanners = ConfigurationManager.AppSettings["MyPerksPayBanners"] != null ? ConfigurationManager.AppSettings["MyPerksPayBanners"] : string.Empty;
        /// <summary>
        /// Enrollment status codes that leave myPerksPay usable: code 1 counts as active, the rest
        /// as locked; any other code counts as neither.
        /// </summary>
        protected static readonly List<int> BIMStatuses = new List<int> { 1, 2, 3, 5, 6 };

        /// <summary>
        /// Set Application specific configs in child class (MPass/ePay...)
        /// </summary>
        protected abstract void SetConfigProperties(List<Purchase> purchases);

        /// <summary>Populate base fields</summary>
        protected virtual void Populate(List<Purchase> purchases, List<SavedCard> cards, List<GiftCardAccount> giftCards, string tokenNoEscapes, Enrollment achEnrollment = null)
        {
            // A null card list is replaced so the Any calls below work on an empty list.
            if (cards == null)
            {
                cards = new List<SavedCard>();
            }

            bool blockSavedCards = false;

            // Substring check of the first purchase's banner code against the raw BlockSavedCards
            // setting; a purchase with no banner code is never blocked.
            if (purchases != null && purchases.First().BannerCode != null && ConfigurationManager.AppSettings["BlockSavedCards"].Contains(purchases.First().BannerCode))
            {
                // Dropping the list here, before PaymentChoice and HasValidCards are set, makes a
                // blocked banner default to a new card.
                cards = new List<SavedCard>();

                blockSavedCards = true;
            }

            TokenNoEscapes = tokenNoEscapes;
            SavedCreditCards = cards;
            SavedGiftCards = giftCards;
            // Reset to 0 so the loop below can add onto it; a null decimal? would stay null after
            // +=.
            GiftCardsTotal = 0;

            // A card with no balance adds 0, and an empty list leaves the total at 0 rather than
            // null.
            foreach (var gc in giftCards)
            {
                GiftCardsTotal += gc.CardDetails.Balance ?? 0;
            }

            // Defaults the radio choice to a saved card whenever at least one card survives the
            // blocking step, even if none is valid.
            PaymentChoice = cards.Any() ? PaymentChoice.SavedCard : PaymentChoice.NewCard;

            OriginatingSite = purchases.First().OriginatingSite;

            HasValidCards = cards.Any(x => x.IsValid());

            BannerCode = purchases.First().BannerCode;

            // A value already on the model is kept; only an empty one is generated.
            if (string.IsNullOrEmpty(FingerPrintSession))
            {
                // Reference ID with hyphens removed plus the current tick count, e.g. "ab-12" at
                // 638000000000000000 ticks gives "ab12638000000000000000".
                FingerPrintSession = purchases.First().ReferenceId.Replace("-", "") + DateTime.Now.Ticks;
            }

            CyberSourceOrgID = ConfigurationManager.AppSettings["TMOrgID"];
            // A purchase without a user GUID is treated as a guest checkout.
            IsGuest = string.IsNullOrEmpty(purchases.First().UserGuid);
            AllowSaving = !IsGuest;

            // Saving is switched off for blocked banners even for signed-in users.
            if (blockSavedCards)
            {
                AllowSaving = false;
            }

            // Called after banner, origin, guest and saved cards are set, so a subclass can read
            // them, but before shipping and totals are filled in.
            SetConfigProperties(purchases);

            var p = purchases.First();

            // Only the first purchase's shipping address is used; each null line becomes an empty
            // string.
            if (p.ShippingAddress != null)
            {
                ShippingLineOne = p.ShippingAddress.LineOne ?? "";
                ShippingLineTwo = p.ShippingAddress.LineTwo ?? "";
                ShippingCity = p.ShippingAddress.City ?? "";
                ShippingState = p.ShippingAddress.State ?? "";
                ShippingZipCode = p.ShippingAddress.ZipCode ?? "";
                ShippingAddressAvailable = true;
            }
            else
            {
                ShippingAddressAvailable = false;
            }

            // Totals are added onto whatever the properties already hold, so this expects a fresh
            // model; calling Populate twice on one instance doubles them.
            foreach (var p2 in purchases)
            {
                TotalAmount += p2.TotalAmount;
                SalesTax += p2.SalesTax;
                Fees += p2.Fees;
                Shipping += p2.Shipping;
                Savings += p2.Savings;
                Gratuity += p2.Gratuity;
            }

            // Works back from the total: with total 110, tax 8, fees 2, shipping 5, gratuity 0 and
            // savings 5, the subtotal is 110 - 8 - 2 - 5 - 0 + 5 = 100.
            SubTotal = TotalAmount - SalesTax - Fees - Shipping - Gratuity + Savings;
            // Counts each summary amount above zero; in the example above, total, tax, fees,
            // shipping and savings give 5. SubTotal is not counted.
            CostSummaryLines =
                (TotalAmount > 0 ? 1 : 0) +
                (SalesTax > 0 ? 1 : 0) +
                (Fees > 0 ? 1 : 0) +
                (Shipping > 0 ? 1 : 0) +
                (Savings > 0 ? 1 : 0) +
                (Gratuity > 0 ? 1 : 0);

            // Fuel perks are loaded only for banners whose code appears in this setting. The
            // setting must be present; a purchase without a banner code gets none.
            if (purchases.First().BannerCode != null && ConfigurationManager.AppSettings["ShowFuelperksIntegrated"].ToString().Contains(purchases.First().BannerCode))
            {
                // Looked up by the first purchase's user GUID, including for guests, whose GUID is
                // empty.
                PerksResponse fuelPerks = ServiceHelper.GetFuelPerks(purchases.First().UserGuid);

                if (fuelPerks != null)
                {
                    FuelPerksDataAvailable = true;
                    FuelPerksDiscountValue = (double)(fuelPerks.CurrentFuelPerks ?? 0);
                    // Stored as a fraction: a current value of 10 becomes 0.1.
                    FuelPerksDiscountPercent = (double)(fuelPerks.CurrentPercentOffGroceries ?? 0) / 100;

                    if (fuelPerks.PerksEnrollmentDetail != null)
                    {
                        IsMyPerks = fuelPerks.PerksEnrollmentDetail.IsMyPerksHousehold || fuelPerks.PerksEnrollmentDetail.IsMyPerksProHousehold;
                        // When enrollment detail is present, the myPerks dollars off replace the
                        // current fuel perks value set above.
                        FuelPerksDiscountValue = (double)(fuelPerks.MyPerksDollarsOff ?? 0);
                    }

                    if (fuelPerks.CurrentPerksPoints != null)
                    {
                        // Points are rounded down to a whole number, e.g. 123.7 becomes 123.
                        FuelPerksBalance = Math.Floor((double)fuelPerks.CurrentPerksPoints);
                    }
                }
            }

            if (purchases.First().FisPremiumPaybackResponse != null)
            {
                FisPremiumPaybackResponse = purchases.First().FisPremiumPaybackResponse;
            }

            // Same substring match as the other banner settings, against the MyPerksPayBanners
            // text.
            AllowMyPerksPay = p.BannerCode != null && MppBanners.Contains(p.BannerCode);

            // If MyPerksPay is listed as a team-member-only choice, it is withdrawn for purchases
            // not made by a team member.
            if (AllowMyPerksPay && TeamMemberOnlyPaymentChoices.Contains(PaymentChoice.MyPerksPay) && !p.IsTeamMember)
            {
                AllowMyPerksPay = false;
            }

            if (AllowMyPerksPay && achEnrollment != null)
            {
                // A null status code, or one outside BIMStatuses, leaves both the active and
                // locked flags at their current values.
                if (achEnrollment.StatusCode != null && BIMStatuses.Contains(achEnrollment.StatusCode.Value))
                {
                    IsMyPerksPayActive = achEnrollment.StatusCode == 1;
                    IsMyPerksPayLocked = !IsMyPerksPayActive;

                    // The consumer ID is taken only when the status is one this code accepts.
                    myPerksPayConsumerId = achEnrollment.ConsumerId;
                }
            }

            // Final gate: with no enrollment, or a status outside BIMStatuses, myPerksPay is
            // turned off even on an allowed banner.
            if (AllowMyPerksPay && !IsMyPerksPayActive && !IsMyPerksPayLocked)
            {
                AllowMyPerksPay = false;
            }

            // Set SNAP Cards count even if the SNAP/DSNAP service is unavailable
            SavedSNAPCardCount = purchases.First().SavedSNAPCardCount;

        }

        /// <summary>
        /// Decides from the seventh character of the gift card number whether the card is
        /// restricted for this banner. The number must have at least seven characters or Substring
        /// throws, and RestrictedGCs must be set.
        /// </summary>
        public virtual bool IsGCRestricted(string number, string gcRestrictionEnabledBanners)
        {
            // Character at index 6; for "12345648..." that is "4".
            string restrictedID = number.Substring(6, 1);
            bool isCardRestricted = false;

            // Banners named in the passed-in text use the configurable RestrictedGCs list; the
            // banner is matched as a substring of that text.
            if (gcRestrictionEnabledBanners.Contains(BannerCode) &&
                RestrictedGCs.Contains(restrictedID))
            {
                isCardRestricted = true;
            }
            else
            {
                // Fallback when the configurable check does not mark the card, including for an
                // enabled banner whose digit is not in the list: banners "GC" and "GG" each have a
                // fixed set of restricted digits.
                if (BannerCode == "GC")
                {
                    // For "GC", a seventh character of 2, 3, 4 or 5 marks the card restricted.
                    if (restrictedID.Equals("4") || restrictedID.Equals("5") || restrictedID.Equals("3") || restrictedID.Equals("2"))
                    {
                        isCardRestricted = true;
                    }
                }

                if (BannerCode == "GG")
                {
                    // For "GG", 2, 3 or 4 marks it restricted; 5 is allowed here.
                    if (restrictedID.Equals("4") || restrictedID.Equals("3") || restrictedID.Equals("2"))
                    {
                        isCardRestricted = true;
                    }
                }
            }

            return isCardRestricted;
        }

        /// <summary>Months</summary>
        public virtual List<SelectListItem> Months()
        {
            var months = new List<SelectListItem>();

            // Twelve entries whose value and text are the two-digit month, "01" through "12".
            for (int i = 1; i < 13; i++)
            {
                months.Add(new SelectListItem { Value = string.Format("{0:00}", i), Text = string.Format("{0:00}", i) });
            }

            return months;
        }

        /// <summary>Years</summary>
        public virtual List<SelectListItem> Years()
        {
            var years = new List<SelectListItem>();
            // Starts at the current year and yields ten entries, this year and the nine after it.
            int i = DateTime.Now.Year;

            while (i < DateTime.Now.Year + 10)
            {
                // The "00" format only pads to two digits, so a four-digit year is written as it
                // is, e.g. "2030".
                years.Add(new SelectListItem { Value = string.Format("{0:00}", i), Text = string.Format("{0:00}", i) });
                i++;
            }

            return years;
        }

        /// <summary>States</summary>
        public virtual List<SelectListItem> States()
        {
            // 51 entries for the 50 states and the District of Columbia, led by a blank entry that
            // is selected and disabled so no state is picked by default.
            return new List<SelectListItem>
            {
                new SelectListItem { Selected = true, Disabled = true, Value = "", Text = "" },
                new SelectListItem { Value = "AL", Text = "Alabama" },
                new SelectListItem { Value = "AK", Text = "Alaska" },
                new SelectListItem { Value = "AZ", Text = "Arizona" },
                new SelectListItem { Value = "AR", Text = "Arkansas" },
                new SelectListItem { Value = "CA", Text = "California" },
                new SelectListItem { Value = "CO", Text = "Colorado" },
                new SelectListItem { Value = "CT", Text = "Connecticut" },
                new SelectListItem { Value = "DE", Text = "Delaware" },
                new SelectListItem { Value = "DC", Text = "District Of Columbia" },
                new SelectListItem { Value = "FL", Text = "Florida" },
                new SelectListItem { Value = "GA", Text = "Georgia" },
                new SelectListItem { Value = "HI", Text = "Hawaii" },
                new SelectListItem { Value = "ID", Text = "Idaho" },
                new SelectListItem { Value = "IL", Text = "Illinois" },
                new SelectListItem { Value = "IN", Text = "Indiana" },
                new SelectListItem { Value = "IA", Text = "Iowa" },
                new SelectListItem { Value = "KS", Text = "Kansas" },
                new SelectListItem { Value = "KY", Text = "Kentucky" },
                new SelectListItem { Value = "LA", Text = "Louisiana" },
                new SelectListItem { Value = "ME", Text = "Maine" },
                new SelectListItem { Value = "MD", Text = "Maryland" },
                new SelectListItem { Value = "MA", Text = "Massachusetts" },
                new SelectListItem { Value = "MI", Text = "Michigan" },
                new SelectListItem { Value = "MN", Text = "Minnesota" },
                new SelectListItem { Value = "MS", Text = "Mississippi" },
                new SelectListItem { Value = "MO", Text = "Missouri" },
                new SelectListItem { Value = "MT", Text = "Montana" },
                new SelectListItem { Value = "NE", Text = "Nebraska" },
                new SelectListItem { Value = "NV", Text = "Nevada" },
                new SelectListItem { Value = "NH", Text = "New Hampshire" },
                new SelectListItem { Value = "NJ", Text = "New Jersey" },
                new SelectListItem { Value = "NM", Text = "New Mexico" },
                new SelectListItem { Value = "NY", Text = "New York" },
                new SelectListItem { Value = "NC", Text = "North Carolina" },
                new SelectListItem { Value = "ND", Text = "North Dakota" },
                new SelectListItem { Value = "OH", Text = "Ohio" },
                new SelectListItem { Value = "OK", Text = "Oklahoma" },
                new SelectListItem { Value = "OR", Text = "Oregon" },
                new SelectListItem { Value = "PA", Text = "Pennsylvania" },
                new SelectListItem { Value = "RI", Text = "Rhode Island" },
                new SelectListItem { Value = "SC", Text = "South Carolina" },
                new SelectListItem { Value = "SD", Text = "South Dakota" },
                new SelectListItem { Value = "TN", Text = "Tennessee" },
                new SelectListItem { Value = "TX", Text = "Texas" },
                new SelectListItem { Value = "UT", Text = "Utah" },
                new SelectListItem { Value = "VT", Text = "Vermont" },
                new SelectListItem { Value = "VA", Text = "Virginia" },
                new SelectListItem { Value = "WA", Text = "Washington" },
                new SelectListItem { Value = "WV", Text = "West Virginia" },
                new SelectListItem { Value = "WI", Text = "Wisconsin" },
                new SelectListItem { Value = "WY", Text = "Wyoming" }
            };
        }
    }
}
