// Stand-in for the maker's payment model library: the purchase, payment and card types that the
// site and the back-end stand-in exchange as JSON, with only the members that the site uses.
using System;
using System.Collections.Generic;

namespace CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases
{
    public class Purchase
    {
        public int Id { get; set; }
        public string ReferenceId { get; set; }
        public PurchaseStatus Status { get; set; }
        public string BannerCode { get; set; }
        public string StoreNumber { get; set; }
        public string OriginatingSite { get; set; }
        public string DestinationUrl { get; set; }
        public string OriginatingSiteOrderId { get; set; }
        public string InternalOrderId { get; set; }
        public string PreviousPurchaseReferenceId { get; set; }
        public string UserGuid { get; set; }
        public bool IsGuestUser { get; set; }
        public bool IsTeamMember { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerReferenceId { get; set; }
        public string CustomerIPAddress { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal SalesTax { get; set; }
        public decimal Fees { get; set; }
        public decimal Shipping { get; set; }
        public decimal Savings { get; set; }
        public decimal Gratuity { get; set; }
        public string ItemsDescription { get; set; }
        public string PurchaseItems { get; set; }
        public DateTime? PaymentDate { get; set; }
        public PaymentAddress ShippingAddress { get; set; }
        public PaymentAddress DeliveryAddress { get; set; }
        public bool IsDelivery { get; set; }
        public TimeSlot TimeSlot { get; set; }
        public bool IsRedFraudChecked { get; set; }
        public bool UseFuelPerks { get; set; }
        public decimal? SNAPEligibleAmount { get; set; }
        public decimal? ExistingSNAPAmount { get; set; }
        public bool DisplaySNAPOutage { get; set; }
        public int SavedSNAPCardCount { get; set; }
        public decimal PPBEligibleAmount { get; set; }
        public FisPremiumPaybackResponse FisPremiumPaybackResponse { get; set; }
        public List<string> RestrictedGCs { get; set; }
        public List<Payment> Payments { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime UpdatedDate { get; set; }
    }

    public class PaymentAddress
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string LineOne { get; set; }
        public string LineTwo { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Phone { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
    }

    public class TimeSlot
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    public class Key
    {
        public string Value { get; set; }
        public Guid ReferenceId { get; set; }
    }

    public class ExternalPurchaseResponse
    {
        public string PurchaseKey { get; set; }
        public List<string> PurchaseReferenceIds { get; set; }
    }

    public class Payment
    {
        public int Id { get; set; }
        public Purchase Purchase { get; set; }
        public TenderTypes Type { get; set; }
        public PaymentStatus Status { get; set; }
        public decimal Amount { get; set; }
        public string CardReferenceId { get; set; }
        public string AccountNumber { get; set; }
        public CardTypes CardType { get; set; }
        public string NameOnCard { get; set; }
        public int ExpirationMonth { get; set; }
        public int ExpirationYear { get; set; }
        public string SecurityCode { get; set; }
        public PaymentAddress BillingAddress { get; set; }
        public bool SaveCreditCard { get; set; }
        public string DeviceFingerprint { get; set; }
        public string DeviceFingerprintSessionID { get; set; }
        public string ThirdPartyData { get; set; }
        public bool PayPalPayerStatus { get; set; }
        public string PayPalSellerProtectionStatus { get; set; }
        public bool PayPalShippingVerified { get; set; }
        public string PayPalPayerId { get; set; }
        public string EProtectCheckoutId { get; set; }
        public string EProtectTransactionId { get; set; }
        public string EProtectOrderId { get; set; }
        public string EProtectRegistrationId { get; set; }
        public string EProtectGETransactionId { get; set; }
        public string EProtectSNAPTransactionId { get; set; }
        public string EProtectSNAPPinTransactionId { get; set; }
        public string EProtectSNAPPinToken { get; set; }
        public string EProtectSNAPRegistrationId { get; set; }
        public string MyPerksEncryptedPin { get; set; }
        public bool FisLoyaltyEligible { get; set; }
        public bool FISCustomerOptIN { get; set; }
        public decimal PPBEligibleAmount { get; set; }
    }

    public class PaymentsAndPurchase
    {
        public List<Payment> Payments { get; set; }
        public Purchase Purchase { get; set; }
    }

    public class ThirdPartyData
    {
        public string PayerId { get; set; }
        public string OrderId { get; set; }
    }

    public class FisPremiumPaybackResponse
    {
    }

    public class SavedCard
    {
        public string CardReferenceId { get; set; }
        public string CreditCardNumberMasked { get; set; }
        public CardTypes CardType { get; set; }
        public int ExpirationMonth { get; set; }
        public int ExpirationYear { get; set; }

        /// <summary>A saved card can be used through the last day of its expiration month.</summary>
        public bool IsValid()
        {
            if (string.IsNullOrEmpty(CardReferenceId) || ExpirationMonth < 1 || ExpirationMonth > 12 || ExpirationYear < 1)
            {
                return false;
            }
            return new DateTime(ExpirationYear, ExpirationMonth, 1).AddMonths(1) > DateTime.Now;
        }
    }

    public class CreditCard
    {
        public string UserGuid { get; set; }

        /// <summary>Works the card type out of the card number's leading digits.</summary>
        public static CardTypes GetCardType(string number)
        {
            string digits = (number ?? "").Replace(" ", "").Replace("-", "");
            int two = digits.Length >= 2 ? int.Parse(digits.Substring(0, 2)) : 0;
            int four = digits.Length >= 4 ? int.Parse(digits.Substring(0, 4)) : 0;
            if (digits.StartsWith("4")) return CardTypes.Visa;
            if ((two >= 51 && two <= 55) || (four >= 2221 && four <= 2720)) return CardTypes.MasterCard;
            if (two == 34 || two == 37) return CardTypes.Amex;
            if (digits.StartsWith("6011") || two == 65 || (four >= 6440 && four <= 6499)) return CardTypes.Discover;
            return CardTypes.Unknown;
        }

        /// <summary>Works the card type out of a wallet's network code, such as "visa" or "masterCard".</summary>
        public static CardTypes GetCardTypeFromNetworkCode(string networkCode)
        {
            switch ((networkCode ?? "").ToLowerInvariant())
            {
                case "visa": return CardTypes.Visa;
                case "mastercard": return CardTypes.MasterCard;
                case "amex": return CardTypes.Amex;
                case "discover": return CardTypes.Discover;
                default: return CardTypes.Unknown;
            }
        }
    }

    /// <summary>A SNAP card entered on the page (its eProtect token) or a saved one, with its PIN.</summary>
    public class EBTBalanceCheck
    {
        public string PurchaseReferenceId { get; set; }
        public string EProtectSNAPTransactionId { get; set; }
        public string CardReferenceId { get; set; }
        public string EProtectSNAPPinToken { get; set; }
        public int ExpirationMonth { get; set; }
        public int ExpirationYear { get; set; }
    }

    public class EBTBalanceCheckResponse
    {
        public string ResponseCode { get; set; }
        public string Message { get; set; }
        public decimal Balance { get; set; }
    }

    public class EBTRefundRequest
    {
        public string GEReferenceNumber { get; set; }
        public string PurchaseReferenceId { get; set; }
        public decimal Amount { get; set; }
    }

    public enum CardTypes
    {
        Unknown,
        Visa,
        MasterCard,
        Amex,
        Discover,
        EBT,
    }

    /// <summary>
    /// The site names one choice in several ways; each group below is one value.
    /// </summary>
    public enum PaymentChoice
    {
        NewCard,
        NewCreditCard = NewCard,
        CreditCard = NewCard,
        SavedCard,
        SavedCreditCard = SavedCard,
        ExistingCreditCard = SavedCard,
        ApplePay,
        AppleMethod = ApplePay,
        AppleVisaCheckout = ApplePay,
        PayPal,
        MasterPass,
        MyPerksPay,
        MyPerksPayDirect,
    }

    public enum TenderTypes
    {
        CreditCard,
        CreditCardAuth,
        GiftCard,
        PayPalOnly,
        MasterPassOnly,
        ApplePay,
        ApplePayOnly,
        EBTSYB,
        MyPerksPayDirectPay,
    }

    public enum PaymentStatus
    {
        Initiatied,
        Pending,
        InReview,
        Cancelled,
    }

    public enum PurchaseStatus
    {
        PendingPayment = 1,
        EditedBeforePayment,
        PaymentFailed,
        FailedPayment = PaymentFailed,
        Cancelled,
        Expired,
    }
}

namespace CydaVio.Business.DigitalCommerce.PaymentModels.Models.ACH
{
    public class Enrollment
    {
        public int? StatusCode { get; set; }
        public string ConsumerId { get; set; }
    }
}

namespace CydaVio.Business.DigitalCommerce.PaymentModels.Models.Util
{
    public enum AuthSetting
    {
        Beta = 1,
        TeamMember = 2,
    }
}
