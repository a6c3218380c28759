/*
 * Turns checkout form input into payment records and saves them against every purchase linked to a
 * reference id. The Create methods each build one Payment for a tender. SavePayment and
 * SavePayments then go through the linked purchases returned by ServiceHelper for each one: they
 * cancel earlier pending tenders, set loyalty eligibility and amounts, and call the service save.
 * CreateCardPayment asks UseNewAuthFlow, which reads comma-separated settings, to pick between
 * auth and plain tender types. ConfirmCreditCard, GetUserIPAddress and ValidatePaymentResubmit are
 * request checks, and the settings the class shares are read once, when the class is first used.
 */
using CydaVio.Applications.Payment.Web.Models;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using CydaVio.Enterprise.Cryptography;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;
using CydaVio.Applications.Payment.Web.Configuration;
using CydaVio.Applications.Dcom.Account.AuthorizationUtil;
using PaymentModels = CydaVio.Business.DigitalCommerce.PaymentModels;

namespace CydaVio.Applications.Payment.Web.Shared
{
    /// <summary>
    /// All members are static, and the class keeps no per-request state; ConfirmCreditCard is the
    /// one method that reads HttpContext.Current.
    /// </summary>
    public class PaymentHelper
    {
        /// <summary>
        /// Read once at type initialization. SavePayment and SavePayments test banner codes with
        /// string Contains against this raw text, not against a split list, so a code matches
        /// wherever it appears in the text, e.g. "AB,CD" contains "B".
        /// </summary>
        private static string _showFuelPerksIframeSetting = ConfigurationManager.AppSettings["ShowFuelperksIntegrated"];
        
        /// <summary>
        /// Key text for GEAsymmetricCryptography in CreateMyPerksPayDirectpayment; it is passed
        /// through Regex.Unescape there before use.
        /// </summary>
        private static string _mppEncryptionKey = ConfigurationManager.AppSettings["MPPEncryptionKey"];
        
        protected static readonly ILog _log = LogManager.GetLogger(typeof(PaymentHelper));

        /// <summary>
        /// Age limit in days for ValidatePaymentResubmit, 7 when the setting is absent. A value
        /// that is present but not numeric makes int.Parse throw during type initialization, which
        /// shows up as a TypeInitializationException on first use of the class.
        /// </summary>
        private static readonly int _resubmitDaysOld = ConfigurationManager.AppSettings["ResubmitDaysOld"] != null ? int.Parse(ConfigurationManager.AppSettings["ResubmitDaysOld"]) : 7;

        #region Methods

        /// <summary>
        /// Copies one payment onto each purchase linked to referenceId and saves it through
        /// ServiceHelper, returning the response of the last save tried. The first save passes
        /// isPrimary false, unless the tender is EBTSYB, and every later save passes true. After a
        /// save reports failure, later purchases are not saved but still get their FuelPerks flag
        /// updated. A non-empty cardReferenceId switches to saving against a stored card.
        /// </summary>
        public static PaymentSaveResponse SavePayment(Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment payment, string referenceId, bool useFuelPerks, string cardReferenceId ="")
        {
            PaymentSaveResponse response = new PaymentSaveResponse();
            try
            {
                var purchases = ServiceHelper.GetLinkedPurchasesByReference(referenceId);
                // success starts as "purchases were found" and afterwards mirrors the latest save,
                // so it gates the save for each next purchase.
                var success = purchases != null && purchases.Any();


                var isPrimary = false;
                var PPBStoreConfig = ConfigurationManager.AppSettings["PPBEligibleStores"].ToString();

                // If no linked purchases come back, purchases.First() throws here, and the catch
                // block returns a failed response. Eligibility is decided once, from the first
                // purchase, for all of them.
                if (ConfigurationManager.AppSettings["PPBEligibleBanners"].Split(',').Contains(purchases.First().BannerCode))
                {
                    // Store numbers are compared with leading zeros trimmed, so a purchase at
                    // store "0042" matches a list entry "42"; "*" accepts every store.
                    if (PPBStoreConfig == "*" || PPBStoreConfig.Split(',').Contains(purchases.First().StoreNumber.TrimStart('0')))
                    {
                        // TryParse leaves the flag false when the setting is missing or not a
                        // boolean. CreditCard tenders become eligible either way; CreditCardAuth
                        // and ApplePay become eligible only when the flag is true.
                        bool.TryParse(ConfigSettings.GetSetting("PPBEligibleNewAuth"), out bool PPBEligibleNewAuthEnabled);
                        if (PPBEligibleNewAuthEnabled && (payment.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.CreditCardAuth || payment.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.ApplePay))
                        {
                            payment.FisLoyaltyEligible = true;
                        }
                        else if (payment.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.CreditCard)
                        {
                            payment.FisLoyaltyEligible = true;
                        }
                    }
                }

                // Holds the last non-empty message from any save, so a later save that returns no
                // message does not erase it.
                var message = "";
                //Save Payment
                foreach (var p in purchases)
                {
                    #region FuelPerks Perks
                    //only update if a payment is attempted
                    if (p.BannerCode != null && _showFuelPerksIframeSetting.Contains(p.BannerCode) && p.UseFuelPerks != useFuelPerks)
                    {
                        // Sits outside the success check, so it runs for every linked purchase
                        // whose flag differs, even after a failed save.
                        ServiceHelper.UpdatePurchaseFuelPerks(p.ReferenceId, useFuelPerks);
                    }
                    #endregion
                    if (success)
                    {
                        // A fresh Payment per purchase lets each save carry its own amount and
                        // purchase.
                        PaymentModels.Models.Purchases.Payment secondaryPayment = new PaymentModels.Models.Purchases.Payment();

                        // Null when p.Payments is null; the check below looks at p.Payments first.
                        var paymentsToCancel = p.Payments?.Where(x => x.Status == PaymentModels.Models.Purchases.PaymentStatus.Pending || x.Status == PaymentModels.Models.Purchases.PaymentStatus.InReview).ToList();

                        //If here on auth, then the payment needs to be cancelled first
                        //Except if it is a snap payment, in that case it can be used for multiple purchases
                        //Except if it is an ebt pin payment that is applied on a second purchase screen when payment option is changed.
                        if (String.IsNullOrEmpty(payment.EProtectSNAPTransactionId) && String.IsNullOrEmpty(payment.EProtectSNAPPinTransactionId) && p.Payments != null && paymentsToCancel.Any())
                        {
                            // Gift card payments keep their status; only other pending or
                            // in-review tenders are cancelled.
                            foreach (var pay in paymentsToCancel.Where(pay => pay.Type != Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.GiftCard))
                            {
                                ServiceHelper.UpdatePaymentStatusToCancelled(pay.Id);
                            }
                        }

                        //Switch purchase if editing order, securecode on multiple purchases
                        if (payment.Type == PaymentModels.Models.Purchases.TenderTypes.EBTSYB && p.ReferenceId != referenceId) continue;
                        // EBTSYB keeps the amount that was entered and is saved only on the
                        // purchase matching referenceId, because the others were skipped above.
                        // isPrimary is set before the save, so an EBTSYB save always passes true
                        // and never asks to save the card.
                        if (payment.Type == PaymentModels.Models.Purchases.TenderTypes.EBTSYB)
                        {
                            secondaryPayment.Amount = payment.Amount;
                            isPrimary = true;
                        }
                        else secondaryPayment.Amount = p.TotalAmount;

                        secondaryPayment.Purchase = p;
                        // Clearing Payments through Purchase comes after paymentsToCancel was
                        // built from p.Payments, so the cancellation list is already fixed.
                        secondaryPayment.Purchase.Payments = null;
                        secondaryPayment.Type = payment.Type;
                        secondaryPayment.Status = PaymentModels.Models.Purchases.PaymentStatus.Pending;
                        secondaryPayment.DeviceFingerprint = payment.DeviceFingerprint;
                        secondaryPayment.DeviceFingerprintSessionID = payment.DeviceFingerprintSessionID;
                        secondaryPayment.PayPalPayerStatus = payment.PayPalPayerStatus;
                        secondaryPayment.PayPalSellerProtectionStatus = payment.PayPalSellerProtectionStatus;
                        secondaryPayment.PayPalShippingVerified = payment.PayPalShippingVerified;
                        secondaryPayment.PayPalPayerId = payment.PayPalPayerId;
                        secondaryPayment.NameOnCard = payment.NameOnCard;
                        secondaryPayment.ThirdPartyData = payment.ThirdPartyData;
                        secondaryPayment.EProtectCheckoutId = payment.EProtectCheckoutId;
                        secondaryPayment.EProtectTransactionId = payment.EProtectTransactionId;
                        secondaryPayment.EProtectOrderId = payment.EProtectOrderId;
                        secondaryPayment.EProtectRegistrationId = payment.EProtectRegistrationId;
                        secondaryPayment.EProtectGETransactionId = payment.EProtectGETransactionId;
                        secondaryPayment.EProtectSNAPTransactionId = payment.EProtectSNAPTransactionId;
                        secondaryPayment.EProtectSNAPPinTransactionId = payment.EProtectSNAPPinTransactionId;
                        secondaryPayment.EProtectSNAPPinToken = payment.EProtectSNAPPinToken;
                        secondaryPayment.EProtectSNAPRegistrationId = payment.EProtectSNAPRegistrationId;
                        secondaryPayment.SecurityCode = payment.SecurityCode;
                        // Eligibility also needs PPBEligibleAmount of at least 10.01, whatever the
                        // banner and store check set: 10.00 gives false and 10.01 gives true.
                        secondaryPayment.FisLoyaltyEligible = payment.FisLoyaltyEligible && payment.PPBEligibleAmount >= 10.01m;
                        secondaryPayment.PPBEligibleAmount = payment.PPBEligibleAmount;
                        secondaryPayment.FISCustomerOptIN = payment.FISCustomerOptIN;

                        if (payment.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.MyPerksPayDirectPay)
                        {
                            secondaryPayment.MyPerksEncryptedPin = payment.MyPerksEncryptedPin;
                            // For this tender, NameOnCard comes from the first linked purchase's
                            // email with underscores turned into spaces, e.g. "a_b@c" becomes "a
                            // b@c".
                            secondaryPayment.NameOnCard = purchases.First().CustomerEmail.Replace('_', ' ');
                        }

                        // Without a stored card reference, the card fields from payment are copied
                        // in. SaveCreditCard is kept only when isPrimary is false.
                        if (string.IsNullOrEmpty(cardReferenceId))
                        {
                            secondaryPayment.AccountNumber = payment.AccountNumber;
                            secondaryPayment.ExpirationMonth = payment.ExpirationMonth;
                            secondaryPayment.ExpirationYear = payment.ExpirationYear;
                            secondaryPayment.BillingAddress = payment.BillingAddress;
                            secondaryPayment.CardType = payment.CardType;
                            secondaryPayment.SaveCreditCard = isPrimary ? false : payment.SaveCreditCard;

                            response = ServiceHelper.SavePayment(secondaryPayment, isPrimary);
                            success = response.Success;
                        }
                        else
                        {
                            // Only the reference is passed, so the account, expiry and billing
                            // fields stay unset on secondaryPayment.
                            response = ServiceHelper.SavePaymentWithExistingCard(secondaryPayment, cardReferenceId, isPrimary);
                            success = response.Success;
                        }

                        if (!String.IsNullOrEmpty(response.Message))
                        {
                            message = response.Message;
                        }

                        // Every purchase after the first one saved is saved with isPrimary true.
                        isPrimary = true;
                    }
                    // Runs on each pass, skipped purchases included, and puts the last non-empty
                    // message onto the current response.
                    response.Message = message;
                }
                // If every purchase was skipped, e.g. EBTSYB with no purchase matching
                // referenceId, this is still the initial empty response.
                return response;
            }
            catch (Exception ex)
            {
                // A purchase that was cancelled is logged as a warning and anything else as an
                // error. Either way the caller gets the last response with Success forced to
                // false.
                if (!ex.Message.Contains("One of the linked purchases exists but was cancelled"))
                {
                    _log.Error($"[{referenceId}] PaymentController SavePayment POST exception", ex);
                }
                else
                {
                    _log.Warn($"[{referenceId}] PaymentController SavePayment POST exception", ex);
                }

                response.Success = false;
                return response;
            }
        }

        /// <summary>
        /// Multi-tender form of SavePayment: for each linked purchase it prepares every entry of
        /// payments and saves them together in one SaveAllPayments call. The entries are changed in
        /// place and pointed at each purchase in turn. Each call must therefore finish before the
        /// next pass rewrites Amount and Purchase, and afterwards the entries hold the last
        /// purchase's values.
        /// </summary>
        public static PaymentSaveResponse SavePayments(List<Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment> payments, string referenceId, bool useFuelPerks, string cardReferenceId = "")
        {
            PaymentSaveResponse response = new PaymentSaveResponse();
            try
            {
                var purchases = ServiceHelper.GetLinkedPurchasesByReference(referenceId);
                var success = purchases != null && purchases.Any();
                var PPBStoreConfig = ConfigurationManager.AppSettings["PPBEligibleStores"].ToString();

                if (ConfigurationManager.AppSettings["PPBEligibleBanners"].Split(',').Contains(purchases.First().BannerCode))
                {
                    if (PPBStoreConfig == "*" || PPBStoreConfig.Split(',').Contains(purchases.First().StoreNumber.TrimStart('0')))
                    {
                        bool.TryParse(ConfigSettings.GetSetting("PPBEligibleNewAuth"), out bool PPBEligibleNewAuthEnabled);
                        if (PPBEligibleNewAuthEnabled && payments.Exists(x => x.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.CreditCardAuth || x.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.ApplePay))
                        {
                            // Only the first CreditCardAuth or ApplePay payment that Find returns
                            // is marked. As in SavePayment, a CreditCard payment is marked when
                            // the flag is off or when there is no auth tender.
                            payments.Find(x => x.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.CreditCardAuth || x.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.ApplePay).FisLoyaltyEligible = true;
                        }
                        else if (payments.Exists(x => x.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.CreditCard))
                        {
                            payments.Find(x => x.Type == Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.CreditCard).FisLoyaltyEligible = true;
                        }
                    }
                }
                var message = "";
                //Save Payment
                foreach (var p in purchases)
                {
                    #region FuelPerks Perks
                    //only update if a payment is attempted
                    if (p.BannerCode != null && _showFuelPerksIframeSetting.Contains(p.BannerCode) && p.UseFuelPerks != useFuelPerks)
                    {
                        ServiceHelper.UpdatePurchaseFuelPerks(p.ReferenceId, useFuelPerks);
                    }
                    #endregion
                    if (success)
                    {
                        var purchasePayments = new List<Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment>();
                        // Built once per purchase, before Payments is cleared further down this
                        // loop.
                        var paymentsToCancel = p.Payments?.Where(x => x.Status == PaymentModels.Models.Purchases.PaymentStatus.Pending || x.Status == PaymentModels.Models.Purchases.PaymentStatus.InReview).ToList();
                        foreach (var payment in payments)
                        {
                            //If here on auth, then the payment needs to be cancelled first
                            //Except if it is a snap payment, in that case it can be used for multiple purchases
                            //Except if it is an ebt pin payment that is applied on a second purchase screen when payment option is changed.
                            if (String.IsNullOrEmpty(payment.EProtectSNAPTransactionId) && String.IsNullOrEmpty(payment.EProtectSNAPPinTransactionId) && p.Payments != null && paymentsToCancel.Any())
                            {
                                foreach (var pay in paymentsToCancel.Where(pay => pay.Type != Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.GiftCard))
                                {
                                    ServiceHelper.UpdatePaymentStatusToCancelled(pay.Id);
                                }
                            }

                            //Switch purchase if editing order, securecode on multiple purchases
                            if (payment.Type == PaymentModels.Models.Purchases.TenderTypes.EBTSYB && p.ReferenceId != referenceId) continue;

                            // No copy is made: secondaryPayment is the entry from payments itself,
                            // so each assignment below changes the caller's list.
                            PaymentModels.Models.Purchases.Payment secondaryPayment = payment;
                            // Applied on every purchase pass to the value already updated, so once
                            // it turns false it stays false.
                            secondaryPayment.FisLoyaltyEligible = payment.FisLoyaltyEligible && payment.PPBEligibleAmount >= 10.01m;

                            // EBTSYB keeps the amount it was given and every other tender takes
                            // the purchase total. Every tender except GiftCard gets
                            // cardReferenceId, even when that is empty.
                            if (payment.Type != PaymentModels.Models.Purchases.TenderTypes.EBTSYB) secondaryPayment.Amount = p.TotalAmount;
                            if (payment.Type != PaymentModels.Models.Purchases.TenderTypes.GiftCard) secondaryPayment.CardReferenceId = cardReferenceId;

                            secondaryPayment.Purchase = p;
                            secondaryPayment.Purchase.Payments = null;
                            secondaryPayment.Status = PaymentModels.Models.Purchases.PaymentStatus.Pending;

                            if (payment.Type == PaymentModels.Models.Purchases.TenderTypes.MyPerksPayDirectPay)
                            {
                                secondaryPayment.MyPerksEncryptedPin = payment.MyPerksEncryptedPin;
                                secondaryPayment.NameOnCard = purchases.First().CustomerEmail.Replace('_', ' ');
                            }

                            purchasePayments.Add(secondaryPayment);
                        }
                        // One call per purchase; its Success gates the save for the next purchase.
                        response = ServiceHelper.SaveAllPayments(purchasePayments, p);
                        success = response.Success;

                        if (!String.IsNullOrEmpty(response.Message))
                        {
                            message = response.Message;
                        }
                        response.Message = message;
                    }
                }
                // The last SaveAllPayments response, or an empty response if no purchase reached a
                // save.
                return response;
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("One of the linked purchases exists but was cancelled"))
                {
                    _log.Error($"[{referenceId}] PaymentController SavePayment POST exception", ex);
                }
                else
                {
                    _log.Warn($"[{referenceId}] PaymentController SavePayment POST exception", ex);
                }

                response.Success = false;
                return response;
            }
        }

        /// <summary>
        /// Finds the signed-in user's saved card by looking up cards for the UserGUID session
        /// value. A missing session entry makes ToString throw, and two cards with the same
        /// reference make SingleOrDefault throw. No match, or a card that fails IsValid, throws a
        /// plain Exception with a fixed message.
        /// </summary>
        public static SavedCard ConfirmCreditCard(string cardRefId)
        {
            var card = ServiceHelper.GetSavedCards(HttpContext.Current.Session[SessionKeys.UserGUID].ToString()).SingleOrDefault(x => x.CardReferenceId == cardRefId);
            if (card == null)
            {
                throw new Exception("Card mismatch error");
            }
            if (!card.IsValid())
            {
                throw new Exception("Card is invalid");
            }
            return card;
        }

        /// <summary>
        /// Builds a card-type Payment from the form, choosing fields by PaymentChoice. New-card and
        /// Apple choices copy full card data; other choices carry only the CVV and checkout id. The
        /// tender type is chosen last, from whether the new auth flow applies.
        /// </summary>
        public static PaymentModels.Models.Purchases.Payment CreateCardPayment(BasePaymentViewModel model, string referenceId, bool authPhase2 = false)
        {
            PaymentModels.Models.Purchases.Payment paymentModel = new PaymentModels.Models.Purchases.Payment();
            paymentModel.DeviceFingerprint = model.DeviceFingerPrint;
            paymentModel.DeviceFingerprintSessionID = model.FingerPrintSession;
            paymentModel.EProtectTransactionId = model.EProtectTransactionId;
            if (model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.AppleMethod)
            {
                paymentModel.EProtectOrderId = model.AppleOrderId;
                paymentModel.EProtectGETransactionId = model.AppleGETransactionId;
                // Set from the card network here and kept by the CardType choice further down.
                paymentModel.CardType = CreditCard.GetCardTypeFromNetworkCode(model.CardNetwork);
            }
            else
            {
                paymentModel.EProtectOrderId = model.EProtectOrderId;
                paymentModel.EProtectGETransactionId = model.EProtectGETransactionId;
            }
            if (model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.NewCreditCard || model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.AppleMethod)
            {
                paymentModel.EProtectRegistrationId = model.EProtectRegistrationId;
                paymentModel.NameOnCard = model.NameOnCard.Trim();
                // Spaces and dashes are stripped, e.g. "1234 5678-9012" becomes "123456789012".
                paymentModel.AccountNumber = model.CardNumber.Replace(" ", "").Replace("-", "").Trim();
                paymentModel.ExpirationMonth = model.ExpirationMonth;
                paymentModel.ExpirationYear = model.ExpirationYear;
                paymentModel.BillingAddress = model.BillingAddress.PaymentAddress;
                paymentModel.SaveCreditCard = model.SaveCardInformation;
                // A null security code becomes an empty string, not null.
                paymentModel.SecurityCode = model.SecurityCode != null ? model.SecurityCode.Trim() : "";
            }
            else
            {
                paymentModel.SecurityCode = model.cvv != null ? model.cvv.Trim() : "";
                paymentModel.EProtectCheckoutId = model.EProtectCheckoutId;
            }
            paymentModel.PPBEligibleAmount = model.PPBEligibleAmount;
            paymentModel.FISCustomerOptIN = model.FisPremiumPaybackCustomerOptIn;

            // The first linked purchase; UseNewAuthFlow reads its team member flag and store
            // number.
            paymentModel.Purchase = ServiceHelper.GetLinkedPurchasesByReference(referenceId).FirstOrDefault();
            // An existing card takes the type of the selected saved card; when none matches,
            // FirstOrDefault gives null and reading CardType throws. Apple keeps the network type
            // set above, and every other choice derives the type from the raw card number.
            paymentModel.CardType = model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.ExistingCreditCard ? model.SavedCreditCards.FirstOrDefault(x => x.CardReferenceId == model.SelectedCard).CardType : model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.AppleMethod ? paymentModel.CardType : CreditCard.GetCardType(model.CardNumber);

            //New Auth
            var newAuth = false;
            // The new auth flow is considered only in auth phase two, or when there is no gift
            // card box, no SNAP PIN transaction and no usable SNAP amount. For example,
            // SNAPAmountApplied 5 with AllowSnap true skips it unless authPhase2 is set.
            if (authPhase2 || (model.GCCheckbox == null && model.EProtectSNAPPinTransactionId == null && (!model.SNAPAmountApplied.HasValue || !model.AllowSnap)))
            {
                if (model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.NewCreditCard || model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.ExistingCreditCard || model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.AppleMethod)
                {
                    // The enum name of CardType is matched against the configured card type lists.
                    if (UseNewAuthFlow(model, paymentModel.CardType.ToString(), paymentModel.Purchase))
                    {
                        paymentModel.Type = model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.AppleMethod ? Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.ApplePay : Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.CreditCardAuth;
                        newAuth = true;
                    }
                }
            }

            // Fallback when the new auth flow did not apply: Apple becomes ApplePayOnly and every
            // other choice becomes CreditCard.
            if (!newAuth)
            {
                if (model.PaymentChoice == PaymentModels.Models.Purchases.PaymentChoice.AppleMethod)
                {
                    paymentModel.Type = PaymentModels.Models.Purchases.TenderTypes.ApplePayOnly;
                }
                else
                {
                    paymentModel.Type = PaymentModels.Models.Purchases.TenderTypes.CreditCard;
                }
            }

            return paymentModel;
        }

        /// <summary>
        /// Builds a MyPerksPayDirectPay tender with the consumer id as AccountNumber and fixed
        /// billing, expiry and security code values in the card fields. The PIN is encrypted here,
        /// so the payment carries only the encrypted form.
        /// </summary>
        public static PaymentModels.Models.Purchases.Payment CreateMyPerksPayDirectpayment(BasePaymentViewModel model)
        {
            PaymentModels.Models.Purchases.Payment paymentModel = new PaymentModels.Models.Purchases.Payment();
            paymentModel.DeviceFingerprint = model.DeviceFingerPrint;
            paymentModel.DeviceFingerprintSessionID = model.FingerPrintSession;
            paymentModel.AccountNumber = model.myPerksPayConsumerId;
            paymentModel.SaveCreditCard = false;

            paymentModel.BillingAddress = new PaymentAddress()
            {
                LineOne = "None"
                ,
                City = "None"
                ,
                State = "NA"
                ,
                ZipCode = "00000"
            };
            paymentModel.ExpirationMonth = 1;
            paymentModel.ExpirationYear = 2050;
            paymentModel.SecurityCode = "000";
            paymentModel.Type = PaymentModels.Models.Purchases.TenderTypes.MyPerksPayDirectPay;
            // Regex.Unescape turns escape sequences written in the configured key text, such as
            // \n, into the characters they denote.
            GEAsymmetricCryptography mppGEcrypto = new GEAsymmetricCryptography(Regex.Unescape(_mppEncryptionKey));
            paymentModel.MyPerksEncryptedPin = mppGEcrypto.EncryptText(model.myPerksPayPIN);

            return paymentModel;
        }

        /// <summary>
        /// Builds an EBTSYB payment from the SNAP fields, with a masked account number, fixed
        /// expiry and EBT card type.
        /// </summary>
        public static PaymentModels.Models.Purchases.Payment CreateEBTPayment(BasePaymentViewModel model)
        {
            PaymentModels.Models.Purchases.Payment paymentModel = new PaymentModels.Models.Purchases.Payment();
            paymentModel.DeviceFingerprint = model.DeviceFingerPrint;
            paymentModel.DeviceFingerprintSessionID = model.FingerPrintSession;
            paymentModel.EProtectSNAPTransactionId = model.EProtectSNAPCardTransactionId;
            paymentModel.EProtectSNAPPinTransactionId = model.EProtectSNAPPinTransactionId;
            paymentModel.EProtectSNAPPinToken = model.EProtectSNAPCheckoutPin;
            paymentModel.EProtectSNAPRegistrationId = model.EProtectSNAPRegistrationId;
            paymentModel.EProtectOrderId = model.EProtectOrderId;
            paymentModel.EProtectGETransactionId = model.EProtectGETransactionId;
            // A last four of "1234" gives "XXXX-XXXX-XXXX-1234".
            paymentModel.AccountNumber = "XXXX-XXXX-XXXX-" + model.SNAPCardLastFour;
            paymentModel.ExpirationMonth = 10;
            paymentModel.ExpirationYear = 2030;
            paymentModel.BillingAddress = model.BillingAddress.PaymentAddress;
            paymentModel.Amount = (decimal)model.SNAPAmount;
            paymentModel.CardType = CardTypes.EBT;
            // When editing, the amount already applied is added back: a SNAPAmount of 20 with 15
            // applied gives 35.
            if (model.EditPayment)
            {
                if (model.SNAPAmountApplied.HasValue)
                {
                    paymentModel.Amount = paymentModel.Amount + model.SNAPAmountApplied.Value;
                }
            }
            paymentModel.Type = PaymentModels.Models.Purchases.TenderTypes.EBTSYB;
            return paymentModel;
        }

        /// <summary>
        /// A gift card tender carries only its type and device fingerprint data, with no amount or
        /// card fields.
        /// </summary>
        public static PaymentModels.Models.Purchases.Payment CreatePaymentWithGiftCard(string deviceFingerPrint, string fingerPrintSession)
        {
            return new PaymentModels.Models.Purchases.Payment()
            {
                Type = PaymentModels.Models.Purchases.TenderTypes.GiftCard,
                DeviceFingerprint = deviceFingerPrint,
                DeviceFingerprintSessionID = fingerPrintSession
            };
        }

        /// <summary>
        /// Builds a PayPalOnly tender with the PayPal payment id as account number and fixed card
        /// fields. It throws when no linked purchase exists, because First supplies the name.
        /// </summary>
        public static PaymentModels.Models.Purchases.Payment CreatePaymentWithPayPal(string paypalPaymentId, string deviceFingerPrint, string fingerPrintSession, string paypalPayerId, string referenceId, string paypalOrderId)
        {
            var purchases = ServiceHelper.GetLinkedPurchasesByReference(referenceId);
            var parameters = new Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment
            {
                AccountNumber = paypalPaymentId,
                Type = PaymentModels.Models.Purchases.TenderTypes.PayPalOnly,
                DeviceFingerprint = deviceFingerPrint,
                DeviceFingerprintSessionID = fingerPrintSession,
                SaveCreditCard = false,
                NameOnCard = purchases.First().CustomerEmail.Replace('_', ' '),
            };
            parameters.BillingAddress = new Business.DigitalCommerce.PaymentModels.Models.Purchases.PaymentAddress()
            {
                LineOne = "None"
                ,
                City = "None"
                ,
                State = "NA"
                ,
                ZipCode = "00000"
            };
            parameters.ExpirationMonth = 1;
            parameters.ExpirationYear = 2050;
            parameters.SecurityCode = "000";

            parameters.PayPalPayerStatus = true;
            parameters.PayPalSellerProtectionStatus = string.Empty;
            parameters.PayPalShippingVerified = false;
            ThirdPartyData thirdPartyData = new ThirdPartyData();
            thirdPartyData.PayerId = paypalPayerId;
            thirdPartyData.OrderId = paypalOrderId;
            // Newtonsoft.Json serializes the object with default settings, so PayerId and OrderId
            // reach ThirdPartyData as JSON properties.
            parameters.ThirdPartyData = JsonConvert.SerializeObject(thirdPartyData);

            return parameters;
        }

        /// <summary>
        /// MasterPassOnly tender with the token in ThirdPartyData and fixed card fields;
        /// referenceId is not read.
        /// </summary>
        public static PaymentModels.Models.Purchases.Payment CreatePaymentWithMasterPass(string masterPassToken, string deviceFingerPrint, string fingerPrintSession, string  referenceId)
        {
            return new PaymentModels.Models.Purchases.Payment
            {
                AccountNumber = "None",
                ThirdPartyData = masterPassToken,
                DeviceFingerprint = deviceFingerPrint,
                DeviceFingerprintSessionID = fingerPrintSession,
                Type = Business.DigitalCommerce.PaymentModels.Models.Purchases.TenderTypes.MasterPassOnly,
                SaveCreditCard = false,
                NameOnCard = "MasterPass None",
                BillingAddress = new Business.DigitalCommerce.PaymentModels.Models.Purchases.PaymentAddress()
                {
                    LineOne = "None"
                    ,
                    City = "None"
                    ,
                    State = "NA"
                    ,
                    ZipCode = "00000"
                },
                ExpirationMonth = 1,
                ExpirationYear = 2050,
                SecurityCode = "000"
            };
        }

        /// <summary>
        /// Returns true only when every step passes. The banner must be in AuthBannerCode, compared
        /// trimmed and case-insensitive. Team members then need the card type in TmAuthCardType, or
        /// in TmAuthApplePayCardType for Apple. Other customers need AuthStoreNumber to be "*" or
        /// to list their store, plus the card type in the matching Customer list.
        /// </summary>
        private static bool UseNewAuthFlow(BasePaymentViewModel model, string cardType, PaymentModels.Models.Purchases.Purchase purchase)
        {
            bool result = false;
            //Banner Code check
            if (ConfigSettings.GetSetting("AuthBannerCode").Split(',').Select(p => p.Trim()).Contains(model.BannerCode, StringComparer.OrdinalIgnoreCase))
            {
                //Team Member Check
                if (purchase.IsTeamMember)
                {
                    //Card Type Check
                    var tmAuthCardTypeResult = ConfigSettings.GetSetting("TmAuthCardType").Split(',').Select(p => p.Trim()).Contains(cardType, StringComparer.OrdinalIgnoreCase);
                    // Both lists are read, but only the one for the payment choice decides the
                    // result.
                    var tmAuthApplePayCardTypeResult = ConfigSettings.GetSetting("TmAuthApplePayCardType").Split(',').Select(p => p.Trim()).Contains(cardType, StringComparer.OrdinalIgnoreCase);
                    if (model.PaymentChoice != PaymentModels.Models.Purchases.PaymentChoice.AppleMethod)
                    {
                        result = tmAuthCardTypeResult;
                    }
                    else
                    {
                        result = tmAuthApplePayCardTypeResult;
                    }
                }
                //Team Member Check False Continue with Customer Check
                else
                {
                    //Store Number Check
                    if (ConfigSettings.GetSetting("AuthStoreNumber").Trim() == "*" || ConfigSettings.GetSetting("AuthStoreNumber").Split(',').Select(p => p.Trim()).Contains(purchase.StoreNumber))
                    {
                        //Card Type Check
                        var customerAuthCardTypeResult = ConfigSettings.GetSetting("CustomerAuthCardType").Split(',').Select(p => p.Trim()).Contains(cardType, StringComparer.OrdinalIgnoreCase);
                        // The store check above compares trimmed entries exactly and without
                        // trimming leading zeros, unlike the PPB check, so store "012" does not
                        // match an entry "12".
                        var customerAuthApplePayCardTypeResult = ConfigSettings.GetSetting("CustomerAuthApplePayCardType").Split(',').Select(p => p.Trim()).Contains(cardType, StringComparer.OrdinalIgnoreCase);
                        if (model.PaymentChoice != PaymentModels.Models.Purchases.PaymentChoice.AppleMethod)
                        {
                            result = customerAuthCardTypeResult;
                        }
                        else
                        {
                            result = customerAuthApplePayCardTypeResult;
                        }
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Returns the client address, taking X-Forwarded-For when that header is present and the
        /// direct host address otherwise.
        /// </summary>
        public static string GetUserIPAddress(HttpRequestBase request)
        {
            // Look for a proxy address first
            string userHostAddress = request.UserHostAddress;
            var forwardedFor = request.ServerVariables["HTTP_X_FORWARDED_FOR"];

            var ipAddress = "";

            // If there is no proxy, get the standard remote address
            if (forwardedFor == null)
            {
                ipAddress = userHostAddress;
            }
            else
            {
                ipAddress = forwardedFor;
                if (ipAddress.IndexOf(",") > 0)
                {
                    string[] ipRange = ipAddress.Split(',');
                    ipAddress = ipRange[ipRange.Length - 1];
                }
            }

            // Only the exact IPv6 loopback text is mapped to the IPv4 loopback; other IPv6
            // addresses pass through unchanged.
            if (ipAddress == "::1")
            {
                ipAddress = "127.0.0.1";
            }
            return ipAddress;
        }

        /// <summary>
        /// Allows a resubmit only when three checks pass, in this order: the payment is within
        /// _resubmitDaysOld days, the user matches, and the purchase has FailedPayment status. Each
        /// failed check logs a warning and returns false.
        /// </summary>
        public static bool ValidatePaymentResubmit(PaymentModels.Models.Purchases.Purchase purchase, string userGuid)
        {
            // Uses local time: with the default 7, a PaymentDate 8 days ago fails.
            if (purchase.PaymentDate < DateTime.Now.AddDays(-_resubmitDaysOld))
            {
                _log.Warn($"[{purchase.ReferenceId}] PaymentHelper - ValidatePaymentResubmit: Payment older than 7 days.");
                return false;
            }

            // Both values go through Guid.Parse, so the braced and plain forms of one GUID compare
            // equal; a malformed value makes it throw FormatException.
            if (Guid.Parse(purchase.UserGuid).ToString().ToLower() != Guid.Parse(userGuid).ToString().ToLower())
            {
                _log.Warn($"[{purchase.ReferenceId}] PaymentHelper - ValidatePaymentResubmit: UserGuid does not match purchase");
                return false;
            }

            if (purchase.Status != PaymentModels.Models.Purchases.PurchaseStatus.FailedPayment)
            {
                _log.Warn($"[{purchase.ReferenceId}] PaymentHelper - ValidatePaymentResubmit: Purchase not in failed state.");
                return false;
            }

            return true;

        }

        #endregion Methods
    }
}
