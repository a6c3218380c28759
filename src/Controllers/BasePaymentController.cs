/*
 * Shared checkout logic for the payment controllers: it serves the hosted card-entry wrapper,
 * fills hosted-field and order ids on a view model, answers EBT balance inquiries, turns a posted
 * view model into payment objects, confirms purchases, and adds or removes gift cards in a user's
 * wallet. Session carries the state the actions share: the token-to-purchase reference mapping,
 * EBT success and failure counters, the failed card attempt count and lockout start, and the user
 * GUID. TempData carries the masterpass values into SetModelProperties. A post typically calls
 * ValidateAndBuildPayment or ValidateAndBuildPayments, which populate the model, run the
 * blocked-prefix check and the per-choice validators, and record problems in ModelState.
 * PaymentConfirmation then marks linked purchases pending and abandons the session, so it has to
 * come last.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using CydaVio.Applications.Dcom.Account.AuthorizationUtil;
using CydaVio.Applications.Payment.Web.Configuration;
using CydaVio.Applications.Payment.Web.Models;
using CydaVio.Applications.Payment.Web.Shared;
using Newtonsoft.Json;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using log4net;
using Purchases = CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

#endregion

namespace CydaVio.Applications.Payment.Web.Controllers
{
    using AuthorizationUtil = CydaVio.Applications.Dcom.Account.AuthorizationUtil;

    /// <summary>
    ///     The Base Payment Controller should contain all shared code between the PaymentController and the
    ///     IntegratedPaymentController. Any Action that needs to be handled differently for either controller, should be made
    ///     virtual and then overridden in the specific controller.
    /// </summary>
    public class BasePaymentController : ErrorController
    {
        /// <summary>
        /// The field is static, so one logger instance is shared by every controller derived from
        /// this class; most methods below log through the logger the caller passes in instead.
        /// </summary>
        protected static readonly ILog _log = LogManager.GetLogger(typeof(BasePaymentController));
        /// <summary>
        /// Read once per controller instance. An unset setting becomes an empty string, and an
        /// empty string contains no six-character prefix, so nothing is blocked in that case. The
        /// value is searched as one plain string, not split into a list.
        /// </summary>
        private readonly string _blockedBins = ConfigurationManager.AppSettings["BlockedBins"] != null ? ConfigurationManager.AppSettings["BlockedBins"].ToString() : "";
        /// <summary>
        /// Shown as the model-level error when a blocked prefix is found; it is empty when the
        /// setting is missing.
        /// </summary>
        private readonly string _blockedBinsMessage = ConfigurationManager.AppSettings["BlockedBinsMessage"] != null ? ConfigurationManager.AppSettings["BlockedBinsMessage"].ToString() : "";

        #region EBT Card

        #region common methods

        /// <summary>
        /// Serves the partial view that hosts the card-entry fields; the type segment of the route
        /// picks which wrapper variant the view renders.
        /// </summary>
        [HttpGet]
        [Route("eprotectWrapper/{type}", Name = "EProtectWrapper")]
        public ActionResult EProtectWrapper(string type)
        {
            EProtectWrapperModel eProtectWrapperModel = new EProtectWrapperModel();
            // Enum.Parse is case-sensitive here and throws ArgumentException for a value that
            // names no EProtectWrapperType member, so an unknown route value ends the request with
            // an exception rather than a default wrapper.
            eProtectWrapperModel.WrapperType = (EProtectWrapperType)Enum.Parse(typeof(EProtectWrapperType), type);

            // Runs before the view is returned so the response can carry an allow-from header when
            // the originating-site cookie matches the configured list, letting that site frame
            // this partial.
            SetXFrameOptions();

            return PartialView("EProtectWrapper", eProtectWrapperModel);
        }

        /// <summary>
        ///     Sets commonly used properties that may not be provided by a caller of the PaymentController API
        /// </summary>
        /// <param name="model"></param>
        /// <param name="purchase"></param>
        /// <param name="token"></param>
        protected virtual void SetModelProperties(BasePaymentViewModel model, Purchase purchase, string token)
        {
            // Masterpass token can come in via the tempdata messaging system. If the token is present, we want to trust that.
            string masterPassToken = TempData["masterpass_token"] != null ? TempData["masterpass_token"].ToString() : "";
            // Reading TempData through its indexer marks the entries for removal at the end of the
            // request, so these values are seen once. When the token is present, the other
            // masterpass entries fall back to false and empty if they are absent.
            if (!string.IsNullOrEmpty(masterPassToken))
            {
                model.PaymentChoice = PaymentChoice.MasterPass;
                model.UseFuelPerks = TempData["masterpass_fp"] != null ? Convert.ToBoolean(TempData["masterpass_fp"]) : false;
                model.MasterPassToken = masterPassToken;
                model.MasterPassMpStatus = TempData["masterpass_status"] != null ? TempData["masterpass_status"].ToString() : "";
            }

            // The hosted-field values are filled only when EProtectPayPageId is configured;
            // otherwise the model keeps whatever the caller supplied.
            string eProtectPayPageId = Core.Configuration.GEConfiguration.AppConfiguration.Custom["EProtectPayPageId"];
            if (!string.IsNullOrEmpty(eProtectPayPageId))
            {
                model.EProtectPayPageId = eProtectPayPageId;
                model.EProtectGETransactionId = purchase.Id.ToString();
                // Both token and purchase.ReferenceId must be at least 12 characters, or Substring
                // throws ArgumentOutOfRangeException. With a token starting "AAAAAAAAAAAA" and a
                // reference starting "BBBBBBBBBBBB", the order id is "AAAAAAAAAAAA-BBBBBBBBBBBB".
                model.EProtectOrderId = token.Substring(0, 12) + "-" + purchase.ReferenceId.Substring(0, 12);
                // Putting a digit in front of the purchase id makes this value differ from
                // EProtectGETransactionId for the same purchase.
                model.AppleGETransactionId = "9" + purchase.Id.ToString();
                // Unlike EProtectOrderId, this takes the last 12 characters of the reference, so
                // the two order ids differ whenever the reference's first and last 12 characters
                // differ.
                model.AppleOrderId = token.Substring(0, 12) + "-" + purchase.ReferenceId.Substring(purchase.ReferenceId.Length - 12);
                model.AppleMerchantIdentifier = ConfigurationManager.AppSettings["AppleMerchantIdentifier"];
                model.EProtectUrl = ConfigurationManager.AppSettings["EProtectUrl"];
                model.EProtectJsUrl = ConfigurationManager.AppSettings["EProtectJsUrl"];
            }
        }


        /// <summary>
        ///     AJAX call to balance inquire an ebt card
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("payment/ebtbalanceinquiry/{token}")]
        public ActionResult EBTBalanceInquiry(string token, EBTBalanceCheck balanceCheck)
        {
            // The route token is a session key whose value is the purchase reference sent to the
            // inquiry. A missing entry makes ToString throw NullReferenceException.
            var secureToken = Session[token].ToString();
            // Convert.ToInt32 turns a missing session entry (null) into 0, so a new session starts
            // both counters at zero.
            int failedAttempts = Convert.ToInt32(Session[AuthorizationUtil.SessionKeys.EBTFailedAttempts]);
            int successAttempts = Convert.ToInt32(Session[AuthorizationUtil.SessionKeys.EBTSuccessBalanceInquiry]);

            // Predefined response
            EBTBalanceCheckResponse response = new EBTBalanceCheckResponse();

            // to avoid brute force attacks, add a delay once the failed or successful inquiry limits are reached

            if (failedAttempts >= Settings.MaxEBTBalanceFailures || successAttempts >= Settings.MaxEBTSuccessBalanceInquiry)
            {
                // Once either counter reaches its limit, the service is not called at all; the
                // request is held for a second and answered with code -1.
                Thread.Sleep(1000); //this will pause the thread for 1 sec.
                // "-1" is not "000", so the block below also counts this as a failure and
                // GetSNAPErrorMessage gives it the generic text. Example: with
                // MaxEBTBalanceFailures of 3, the call after three failures sleeps, returns -1,
                // and raises the counter to 4.
                response.ResponseCode = "-1";
            }
            else
            {
                // The purchase reference from the session replaces whatever the client posted,
                // which ties the inquiry to the purchase behind the token. The expiration fields
                // are overwritten with fixed values before the call.
                balanceCheck.PurchaseReferenceId = secureToken;
                balanceCheck.ExpirationMonth = 10;
                balanceCheck.ExpirationYear = 2030;
                response = ServiceHelper.EBTBalanceInquiry(balanceCheck);
            }
            //Records failed attempt
            if (response.ResponseCode != "000")
            {
                // Any code other than "000" has its text replaced through GetSNAPErrorMessage; the
                // service's own Message survives only for the "err" code.
                response.Message = GetSNAPErrorMessage(response.ResponseCode, response.Balance, response.Message);
                Session[AuthorizationUtil.SessionKeys.EBTFailedAttempts] = ++failedAttempts;
            }
            else
            {
                // Successful inquiries are counted too, so even correct inquiries are capped per
                // session by MaxEBTSuccessBalanceInquiry.
                Session[AuthorizationUtil.SessionKeys.EBTSuccessBalanceInquiry] = ++successAttempts;
            }

            return Json(response);
        }

        #endregion common methods

        /// <summary>
        ///     Validates the incoming data and creates a Payment object from the supplied values
        /// </summary>
        /// <param name="model"></param>
        /// <param name="referenceId"></param>
        /// <param name="logger"></param>
        /// <returns>Returns a updated Payment object or null if anything fails validation.</returns>
        protected virtual Purchases.Payment ValidateAndBuildPayment(BasePaymentViewModel model, string referenceId, ILog logger)
        {
            // PaymentChoice is captured before Populate and written back after it, so the branches
            // below act on the choice the caller posted, whatever Populate leaves in the model.
            // TotalAmount is zeroed before Populate runs.
            PaymentChoice choice = model.PaymentChoice;
            model.TotalAmount = 0M;
            model.Populate(referenceId, model.TokenNoEscapes);
            model.PaymentChoice = choice;


            if (model.GCCheckbox != null)
            {
                // Each checked gift card is saved at once through SavePayment with its card id,
                // apart from the main payment below. Gift card payments are therefore stored even
                // when a later check adds a model error and null is returned.
                foreach (var cardId in model.GCCheckbox)
                {
                    PaymentHelper.SavePayment(PaymentHelper.CreatePaymentWithGiftCard(model.DeviceFingerPrint, model.FingerPrintSession), referenceId, model.UseFuelPerks, cardId.ToString());
                }
            }
            
            // Stays null unless a branch builds a payment. Callers get null for a blocked prefix,
            // a failed wallet check, a refused or locked-out card, or a choice not handled below.
            Purchases.Payment payment = null;

            // Get the card number
            string cardnum = string.Empty;

            if(choice == PaymentChoice.SavedCreditCard)
            {
                // First throws InvalidOperationException if SelectedCard matches no saved card.
                // For saved cards, the prefix check below uses the first six characters of the
                // masked number.
                cardnum = model.SavedCreditCards.First(x => x.CardReferenceId == model.SelectedCard).CreditCardNumberMasked;
            }
            else
            {
                cardnum = model.CardNumber;
            }

            // Bins are stored in AppSettings - if the card's first six digits are in AppSetting BlockedBins, add error
            if (!String.IsNullOrEmpty(cardnum) && _blockedBins.Contains(cardnum.Substring(0,6)))
            {
                // Substring(0, 6) needs at least six characters, so a shorter card number throws
                // ArgumentOutOfRangeException. This check comes before every branch, so a blocked
                // prefix stops any choice, including wallet ones whenever CardNumber is filled.
                logger.Warn("Blocked BIN used " + cardnum.Substring(0,6));
                ModelState.AddModelError("", _blockedBinsMessage);
            }else if (choice == PaymentChoice.SavedCreditCard)
            {
                logger.Info($"[{referenceId}] Payment info submitted with saved card");
                // ConfirmCreditCard is called before the payment object is built. The false
                // argument here differs from the true passed in ValidateAndBuildPayments.
                PaymentHelper.ConfirmCreditCard(model.SelectedCard);
                payment = PaymentHelper.CreateCardPayment(model, referenceId, false);
            }
            else if (choice == PaymentChoice.MyPerksPayDirect)
            {
                logger.Info($"[{referenceId}] Payment info submitted with myPerksPay Direct");
                payment = PaymentHelper.CreateMyPerksPayDirectpayment(model);
            }
            else if (choice == PaymentChoice.PayPal)
            {
                // The validator has already added its model error when it returns false, so no
                // payment is built and null is returned.
                if (ValidatePaypalPayment(model, referenceId, logger))
                {
                    payment = PaymentHelper.CreatePaymentWithPayPal(model.PayPalPaymentId, model.DeviceFingerPrint, model.FingerPrintSession, model.PayPalPayerId, referenceId, model.PayPalOrderId);
                }
            }
            else if (choice == PaymentChoice.MasterPass)
            {
                if (ValidateMasterPassPayment(model, referenceId, logger))
                {
                    logger.Info($"[{referenceId}] Payment info submitted with Masterpass");
                    payment = PaymentHelper.CreatePaymentWithMasterPass(model.MasterPassToken, model.DeviceFingerPrint, model.FingerPrintSession, referenceId);
                }
            }
            else if (choice == PaymentChoice.ApplePay)
            {
                if (ValidateApplePayPayment(model, referenceId, logger))
                {
                    // CardExp is read here as four digits with no separator, month then two-digit
                    // year: "0927" gives month 9 and year 2027. A shorter value throws from
                    // Substring, and a non-numeric one throws from int.Parse.
                    model.ExpirationMonth = int.Parse(model.CardExp.Substring(0, 2));
                    model.ExpirationYear = int.Parse("20" + model.CardExp.Substring(2, 2));

                    payment = PaymentHelper.CreateCardPayment(model, referenceId, false);
                }
            }
            else if (choice == PaymentChoice.NewCreditCard)
            {
                logger.Info($"[{referenceId}] Payment info submitted with new credit card");
                //Private label cards can not be submitted from 12/21/2017 on
                if(DateTime.Now.Date > new DateTime(2017, 12, 20) && model.CardNumber.StartsWith("585637"))
                {
                    // A card number with this fixed prefix is refused once the current date is
                    // past the fixed cutoff. This happens before the attempt lockout is checked,
                    // so a refused card does not wait or count toward it here.
                    logger.ErrorFormat("Private label card used");
                    ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");
                }
                else if (ValidateFailedCardAttempts() && ModelState.IsValid)
                {
                    // CardExp is split on '/': "09/27" gives month 9 and year 2027 through the
                    // "20" prefix, while "09/2027" keeps 2027 as typed. A value without '/' makes
                    // monthYear[1] throw IndexOutOfRangeException.
                    String[] monthYear = model.CardExp.Split('/');
                    model.ExpirationMonth = int.Parse(monthYear[0]);
                    model.ExpirationYear = monthYear[1].Length == 2 ? int.Parse("20" + monthYear[1]) : int.Parse(monthYear[1]);
                    // Reached only when the attempt lockout allows it and ModelState holds no
                    // errors, which includes binding errors from the posted model.
                    payment = PaymentHelper.CreateCardPayment(model, referenceId, false);
                }
            }
            return payment;
        }

        /// <summary>
        ///     Validates the incoming data and creates a list of Payment objects from the supplied values (based on changes for
        ///     online gift card purchase)
        /// </summary>
        /// <param name="model"></param>
        /// <param name="referenceId"></param>
        /// <param name="logger"></param>
        /// <returns>Returns a updated Payment object or null if anything fails validation.</returns>
        protected virtual List<Purchases.Payment> ValidateAndBuildPayments(BasePaymentViewModel model, string referenceId, ILog logger)
        {
            // Unlike ValidateAndBuildPayment, nothing is saved here. Gift card payments, an EBT
            // payment and one main payment are collected in that order and returned for the caller
            // to save.
            List<Purchases.Payment> payments = new List<Purchases.Payment>();

            PaymentChoice choice = model.PaymentChoice;
            model.TotalAmount = 0M;
            model.Populate(referenceId, model.TokenNoEscapes);
            model.PaymentChoice = choice;

            if (model.GCCheckbox != null)
            {
                foreach (var cardId in model.GCCheckbox)
                {
                    var payment = PaymentHelper.CreatePaymentWithGiftCard(model.DeviceFingerPrint, model.FingerPrintSession);
                    // Each gift card payment carries its card id on CardReferenceId, instead of
                    // the id being passed to SavePayment as in the single-payment version.
                    payment.CardReferenceId = cardId.ToString();
                    payments.Add(payment);
                }
            }

            //Snap Gift card implementation
            if (!string.IsNullOrEmpty(model.EProtectSNAPCardTransactionId) || !string.IsNullOrEmpty(model.SavedSNAPReferenceId))
            {
                // An EBT payment is considered only when a SNAP card (new or saved), a pin
                // transaction id and a positive SNAPAmount are all present. If any is missing,
                // nothing is added and no error is recorded.
                if (!string.IsNullOrEmpty(model.EProtectSNAPPinTransactionId) && model.SNAPAmount != null && model.SNAPAmount > 0)
                {
                    // Inside the outer guard, the card, amount and sign conditions already hold,
                    // so this error branch is reached when EProtectSNAPCheckoutPin is empty.
                    if (string.IsNullOrEmpty(model.EProtectSNAPCheckoutPin)
                      || (string.IsNullOrEmpty(model.EProtectSNAPCardTransactionId) && string.IsNullOrEmpty(model.SavedSNAPReferenceId))
                      || model.SNAPAmount == null
                      || model.SNAPAmount <= 0)
                    {
                        logger.ErrorFormat("[{0}] Tried to Save Snap Payment with Invalid Information", referenceId);
                        ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");
                    }
                    else
                    {
                        payments.Add(PaymentHelper.CreateEBTPayment(model));
                    }
                }
            }


            // Get the card number
            string cardnum = string.Empty;

            if (choice == PaymentChoice.SavedCreditCard)
            {
                cardnum = model.SavedCreditCards.First(x => x.CardReferenceId == model.SelectedCard).CreditCardNumberMasked;
            }
            else
            {
                cardnum = model.CardNumber;
            }


            // Bins are stored in AppSettings - if the card's first six digits are in AppSetting BlockedBins, add error
            if (!string.IsNullOrEmpty(cardnum) && _blockedBins.Contains(cardnum.Substring(0, 6)))
            {
                logger.Warn("Blocked BIN used " + cardnum.Substring(0, 6));
                ModelState.AddModelError("", _blockedBinsMessage);
            }
            else if (choice == PaymentChoice.SavedCreditCard)
            {
                logger.Info(string.Format("[{0}] Payment info submitted with saved card", referenceId));
                PaymentHelper.ConfirmCreditCard(model.SelectedCard);
                payments.Add(PaymentHelper.CreateCardPayment(model, referenceId, true));
            }
            else if (choice == PaymentChoice.MyPerksPayDirect)
            {
                logger.Info(string.Format("[{0}] Payment info submitted with myPerksPay Direct", referenceId));
                payments.Add(PaymentHelper.CreateMyPerksPayDirectpayment(model));
            }
            else if (choice == PaymentChoice.PayPal && ValidatePaypalPayment(model, referenceId, logger))
            {
                // Each wallet check is part of its else-if condition. A PayPal, MasterPass or
                // ApplePay choice that fails its check therefore falls through to the final else
                // and throws, after the check has recorded its model error.
                payments.Add(PaymentHelper.CreatePaymentWithPayPal(model.PayPalPaymentId, model.DeviceFingerPrint, model.FingerPrintSession, model.PayPalPayerId, referenceId, model.PayPalOrderId));
            }
            else if (choice == PaymentChoice.MasterPass && ValidateMasterPassPayment(model, referenceId, logger))
            {
                logger.Info(string.Format("[{0}] Payment info submitted with Masterpass", referenceId));
                payments.Add(PaymentHelper.CreatePaymentWithMasterPass(model.MasterPassToken, model.DeviceFingerPrint, model.FingerPrintSession, referenceId));
            }
            else if (choice == PaymentChoice.ApplePay && ValidateApplePayPayment(model, referenceId, logger))
            {
                model.ExpirationMonth = int.Parse(model.CardExp.Substring(0, 2));
                model.ExpirationYear = int.Parse("20" + model.CardExp.Substring(2, 2));

                payments.Add(PaymentHelper.CreateCardPayment(model, referenceId, true));
            }
            else if (choice == PaymentChoice.NewCreditCard)
            {
                logger.Info(string.Format("[{0}] Payment info submitted with new credit card", referenceId));
                //Private label cards can not be submitted from 12/21/2017 on
                if (DateTime.Now.Date > new DateTime(2017, 12, 20) && model.CardNumber.StartsWith("585637"))
                {
                    logger.ErrorFormat("Private label card used");
                    ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");
                }
                else if (ValidateFailedCardAttempts() && ModelState.IsValid)
                {
                    String[] monthYear = model.CardExp.Split('/');
                    model.ExpirationMonth = int.Parse(monthYear[0]);
                    model.ExpirationYear = monthYear[1].Length == 2 ? int.Parse("20" + monthYear[1]) : int.Parse(monthYear[1]);

                    // The true argument differs from the false passed for the same card types in
                    // ValidateAndBuildPayment.
                    payments.Add(PaymentHelper.CreateCardPayment(model, referenceId, true));
                }
            }
            else
            {
                // Reached by any choice not matched above, including failed wallet checks. The
                // exception leaves the method, so gift card and EBT payments collected so far are
                // never returned.
                logger.ErrorFormat("[{0}] Invalid Payment method, Failed to save Payment", referenceId);
                throw new Exception(string.Format("[{0}] Invalid Payment method", referenceId));
            }

            return payments;
        }

        protected virtual PaymentSaveResponse ValidateAndSaveSnapPayment(BasePaymentViewModel model, string referenceId, ILog logger)
        {
            // The payment is rejected if there is no checkout pin, if there is neither a new-card
            // transaction id nor a saved reference, or if SNAPAmount is missing or not positive.
            if ( string.IsNullOrEmpty(model.EProtectSNAPCheckoutPin)
               || (string.IsNullOrEmpty(model.EProtectSNAPCardTransactionId) && string.IsNullOrEmpty(model.SavedSNAPReferenceId))
               || model.SNAPAmount == null
               || model.SNAPAmount <= 0)
            {
                logger.ErrorFormat("[{0}] Tried to Save Snap Payment with Invalid Information", referenceId);
                ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");
                // A new, unpopulated PaymentSaveResponse signals failure; the reason is kept in
                // ModelState, not in the response.
                return new PaymentSaveResponse(); 
            }
            else
            {
                // Saved at once with an empty card id, unlike gift card payments, which pass their
                // card id.
                return PaymentHelper.SavePayment(PaymentHelper.CreateEBTPayment(model), referenceId, model.UseFuelPerks, String.Empty);
            }

        }
        /// <summary>
        /// Checks to ensure Paypal can be used, and Basic Paypal payment values are present
        /// </summary>
        /// <param name="model"></param>
        /// <param name="referenceId"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        protected virtual bool ValidatePaypalPayment(BasePaymentViewModel model, string referenceId, ILog logger)
        {
            // Integrated models read the ...Integrated setting and others read the plain one; the
            // MasterPass and ApplePay checks below pick their keys the same way.
            string allowPaypal = model is IntegratedViewModel ? "AllowPayPalIntegrated" : "AllowPayPal";

            bool valid = true;

            // The setting must exist, or ToString throws NullReferenceException. The test is a
            // substring match of BannerCode in the setting's text, so a setting of "AB,CD" allows
            // banner "CD".
            if (!ConfigurationManager.AppSettings[allowPaypal].ToString().Contains(model.BannerCode))
            {
                logger.Error(string.Format("[{0}] PayPal payment attempted but PayPal is turned off", referenceId));
                ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");

                valid = false;
            }

            // Both checks always run and each adds its own model error, so one request can record
            // two errors. This info line is written even when the choice is turned off.
            logger.Info(string.Format("[{0}] Payment info submitted with PayPal", referenceId));

            if (String.IsNullOrWhiteSpace(model.PayPalPayerId) || String.IsNullOrWhiteSpace(model.PayPalPaymentId))
            {
                logger.Error(string.Format("[{0}] PayPal payment attempted but PayPalPayerId or PayPalPaymentId is null or empty", referenceId));
                ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");

                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Checks to ensure Masterpass can be used, and Basic Masterpass payment values are present
        /// </summary>
        /// <param name="model"></param>
        /// <param name="referenceId"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        protected virtual bool ValidateMasterPassPayment(BasePaymentViewModel model, string referenceId, ILog logger)
        {
            var allowMasterpass = model is IntegratedViewModel ? "AllowMasterPassIntegrated" : "AllowMasterPass";

            bool valid = true;

            // Only the banner setting is checked here; the masterpass token on the model is not
            // examined.
            if (!ConfigurationManager.AppSettings[allowMasterpass].ToString().Contains(model.BannerCode))
            {
                logger.Error(string.Format("[{0}] Masterpass payment attempted but Masterpass is turned off", referenceId));
                ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");

                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Checks to ensure ApplePay can be used, and Basic ApplePay payment values are present
        /// </summary>
        /// <param name="model"></param>
        /// <param name="referenceId"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        protected virtual bool ValidateApplePayPayment(BasePaymentViewModel model, string referenceId, ILog logger)
        {
            string allowApplePay = model is IntegratedViewModel ? "AllowApplePayIntegrated" : "AllowApplePay";

            bool valid = true;

            if (!ConfigurationManager.AppSettings[allowApplePay].ToString().Contains(model.BannerCode))
            {
                logger.Error(string.Format("[{0}] Apple Pay payment attempted but Apple Pay is turned off", referenceId));
                ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");

                valid = false;
            }

            // Logged whether or not the banner check passed.
            logger.Info(string.Format("[{0}] Payment info submitted with Apple Pay", referenceId));

            return valid;
        }

        /// <summary>
        /// Checks to ensure Card attempts have not been exceeded
        /// </summary>
        /// <returns></returns>
        protected virtual bool ValidateFailedCardAttempts()
        {
            var valid = true;

            // From the second failed attempt on, each call waits one second, whether or not the
            // lockout limit below has been reached.
            if (Session[AuthorizationUtil.SessionKeys.FailedCardAttempts] != null && Convert.ToInt32(Session[AuthorizationUtil.SessionKeys.FailedCardAttempts]) >= 2)
            {
                // Thread Pause after X number of attempts
                System.Threading.Thread.Sleep(1000);
            }

            // Example: with CardValidationAttemptsAllowed of 5 and
            // CardValidationMinutesBeforeLockReset of 10, the first call that sees 5 failures
            // starts the lockout. Calls within the next 10 minutes get the error, and the first
            // call after that clears both session values and passes.
            if (Session[AuthorizationUtil.SessionKeys.FailedCardAttempts] != null && Convert.ToInt32(Session[AuthorizationUtil.SessionKeys.FailedCardAttempts]) >= Settings.CardValidationAttemptsAllowed)
            {
                DateTime lockoutStartTime;

                // A missing or unparsable start time is replaced by now and stored, so the lockout
                // window begins at the first call that finds the limit reached.
                if (Session[AuthorizationUtil.SessionKeys.CardValidationLockoutStart] == null || !DateTime.TryParse(Session[AuthorizationUtil.SessionKeys.CardValidationLockoutStart].ToString(), out lockoutStartTime))
                {
                    lockoutStartTime = DateTime.Now;
                    Session[AuthorizationUtil.SessionKeys.CardValidationLockoutStart] = lockoutStartTime;
                }

                if (lockoutStartTime.AddMinutes(Settings.CardValidationMinutesBeforeLockReset) < DateTime.Now)
                {
                    // Reset card validation semaphores
                    Session[AuthorizationUtil.SessionKeys.CardValidationLockoutStart] = null;
                    // After this reset the method still returns true, so the card payment goes
                    // ahead in the same request.
                    Session[AuthorizationUtil.SessionKeys.FailedCardAttempts] = 0;
                }
                else
                {
                    ModelState.AddModelError("", "Maximum card validation attempts reached.");
                    valid = false;
                }
            }

            return valid;
        }

        /// <summary>
        /// Get the User Guid from the Current Session
        /// </summary>
        /// <returns></returns>
        protected virtual string GetUserGuidFromClaim()
        {
            // FindFirst returns null when the claim is absent, which makes .Value throw
            // NullReferenceException; Guid.Parse throws FormatException for a value that is not a
            // GUID.
            Guid userGuid = Guid.Parse(HttpContext.GetOwinContext().Authentication.
                                                      User.FindFirst(Globals.UserGuidProperty).Value);

            // Round-tripping through Guid yields the hyphenated lowercase form however the claim
            // was written; for example, braces and uppercase are dropped.
            return userGuid.ToString();
        }

        /// <summary>
        /// Payment Confirmation Completion
        /// </summary>
        /// <param name="model"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        protected ActionResult PaymentConfirmation(BasePaymentViewModel model, ILog logger)
        {
            bool isIntegrated = model is IntegratedViewModel;
            
            try
            {
                // The session entry keyed by the view token holds the secure purchase reference.
                // It is copied to a local before the session is abandoned below, so the later log
                // line and the redirect still have it.
                string secureToken = Session[model.TokenNoEscapes].ToString();
                List<Purchases.Purchase> purchases = ServiceHelper.GetLinkedPurchasesByReference(secureToken);

                // mark each linked purchase as pending
                foreach (Purchases.Purchase purchase in purchases)
                {
                    // Every linked purchase is marked pending before the session ends. If an
                    // update throws, the catch handles it and the session is not abandoned.
                    ServiceHelper.UpdatePurchaseStatusToPending(purchase.ReferenceId);
                }
                // Ending the session drops the token mapping, counters, lockout values and user
                // GUID, so the payment actions find none of them afterward.
                Session.Abandon();

                if(!isIntegrated)
                {
                    // First throws InvalidOperationException when no purchases are linked, and the
                    // catch turns that into an error view.
                    logger.InfoFormat("[{0}] Redirecting to DestinationUrl: {1}", secureToken, purchases.First().DestinationUrl);
                }

                // Resubmit Payment logic, package up details to repopulate view, to allow user to add billing info for backorder items.
                var resubmitSuccessModel = new ResubmitSuccessModel();

                
                if (model.IsResubmit)
                {
                    logger.Info("[" + secureToken + "] PaymentConfirmation PopulateResubFields");
                    resubmitSuccessModel.PopulateResubFields(purchases);
                    resubmitSuccessModel.IsResubmit = model.IsResubmit;

                    // The resubmit model is passed as route values to ResubmitSuccess on
                    // IntegratedPayment, for both integrated and standard models.
                    return RedirectToAction("ResubmitSuccess", "IntegratedPayment", resubmitSuccessModel);

                }

                // Integrated checkouts go to the Success action; standard ones are sent to the
                // first linked purchase's DestinationUrl.
                return isIntegrated ? RedirectToAction("Success", "IntegratedPayment") : Redirect(purchases.First().DestinationUrl);

            }
            catch (Exception ex)
            {
                logger.Error(string.Format("PaymentController PaymentConfirmation POST for token: {0}", model.TokenNoEscapes), ex);

                // The originating-site cookie is read so the error view is built for the site the
                // shopper came from. IntegratedError or Error is chosen by the same model-type
                // test as above.
                var cookies = new CookieService(ControllerContext.HttpContext);
                string originatingSite = cookies.OriginatingSiteCookie;

                return isIntegrated ? IntegratedError(new ErrorViewModel(originatingSite, ex)) : Error(new ErrorViewModel(originatingSite, ex));
            }
        }
        #endregion EBT Card

        #region Gift Card Handling Methods

        /// <summary>
        /// Adds a giftcard to a user's wallet
        /// </summary>
        /// <param name="num"></param>
        /// <param name="pin"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        protected ActionResult AddGiftCardToWallet(string num, string pin, ILog logger)
        {
            try
            {
                // UserGUID must be in the session; if it is missing, ToString throws and the catch
                // returns the generic error JSON.
                var userGuid = Session[AuthorizationUtil.SessionKeys.UserGUID].ToString();

                // Parsing checks that both are numbers; every 19-digit number fits in ulong.
                var isCardNumValid = ulong.TryParse(num, out _);
                var isCardPinValid = int.TryParse(pin, out _);

                if (!isCardNumValid || !isCardPinValid)
                {
                    logger.ErrorFormat("PaymentController Exception - unable to parse incoming data for either Pin or Giftcard number: {0}", userGuid);
                    // Every failure in this method returns the same JSON text, so the client
                    // cannot tell a parse, length or service failure apart.
                    return Content("{ \"ErrorMessage\" : \"Unable to Add GiftCard\"}");
                }

                // Lengths are checked on the input as typed, so leading zeros count.
                if (pin.Length != 8 || num.Length != 19)
                {
                    // For example, a 19-digit number with a 7-digit PIN parses but is refused
                    // here.
                    logger.ErrorFormat("PaymentController Exception - incoming data for either Pin or Giftcard number is incorrect length: {0}", userGuid);
                    return Content("{ \"ErrorMessage\" : \"Unable to Add GiftCard\"}");
                }

                // The card number and PIN are sent on as typed, leading zeros included.
                var addCardResponse = ServiceHelper.AddCardToWallet(userGuid, num, pin);

                if (addCardResponse.IsAdded)
                {
                    // Only the wallet id, balance, last four digits and product image are sent
                    // back. Number must be at least four characters, or Substring throws and the
                    // catch returns the error JSON.
                    var viewModel = new
                    {
                        id = addCardResponse.GiftCardAccount.CardDetails.WalletId,
                        value = addCardResponse.GiftCardAccount.CardDetails.Balance,
                        cardimage = addCardResponse.GiftCardAccount.CardDetails.Number.Substring(addCardResponse.GiftCardAccount.CardDetails.Number.Length - 4, 4),
                        pname = addCardResponse.GiftCardAccount.ProductLine.Image
                    };

                    return Content(JsonConvert.SerializeObject(viewModel));
                }
                return Content("{ \"ErrorMessage\" : \"Unable to Add GiftCard\"}");
            }
            catch (Exception ex)
            {
                // Logged at info level with the exception text, and the client still gets the
                // generic error JSON.
                logger.InfoFormat("PaymentController Exception - Add to gift card wallet failed: {0}", ex);
                return Content("{ \"ErrorMessage\" : \"Unable to Add GiftCard\"}");
            }

        }

        /// <summary>
        /// Remove a card from a session user's wallet
        /// </summary>
        /// <param name="CGid"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        protected ActionResult RemoveGiftCardFromWallet(string CGid, ILog logger)
        {
            try
            {
                // Only the IsDeleted flag is returned. AllowGet lets this JSON go back to a GET
                // request.
                var isDeleted = ServiceHelper.RemoveGiftCardFromWallet(Session[AuthorizationUtil.SessionKeys.UserGUID].ToString(), CGid);

                return Json(new
                {
                    value = isDeleted.IsDeleted
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                logger.Info("PaymentController Exception - Remove gift card from wallet failed", ex);
                // A failure returns an empty body rather than JSON, so the caller sees no value
                // field at all.
                return Content("");
            }
        }

        #endregion Gift Card Handling Methods

        #region EBT Snap Handling Methods

        protected string GetSNAPErrorMessage(string responseCode, decimal snapBalance, string customMessage = null)
        {
            string message;
            // Example: code "039" with a balance of 12.5 formats the balance with the current
            // culture's currency pattern, giving "$12.50" under en-US.
            switch (responseCode)
            {
                // EBT balance inquiry
                case "004":
                    message = "The SNAP card entered has expired.";
                    break;
                case "006":
                    message = "You have reached the maximum PIN attempts for this SNAP card.";
                    break;
                case "012":
                    message = "The PIN entered does not match the PIN on file for this SNAP card.";
                    break;
                case "039":
                    message = string.Format("The SNAP card entered does not have enough funds for the desired transaction amount. Current Balance: {0:C}", snapBalance);
                    break;
                case "040":
                    message = "We are unable to process the SNAP card entered as it has reached its daily limit.";
                    break;
                case "021":
                case "022":
                case "048":
                    message = "There was an issue with your SNAP card. Please call the number on the back of the card.";
                    break;
                case "052":
                    message = "The SNAP card entered still needs activated.";
                    break;
                case "err":
                    // "err" is the only code where the caller's message passes through; a null or
                    // empty message falls back to the generic text.
                    if(!string.IsNullOrEmpty(customMessage))
                        message = customMessage;
                    else
                        message = "Our system can’t complete your order. We’re sorry for the inconvenience.";
                    break;

                // Saved ebt failures, card expired or no longer valid
                case "005":
                case "007":
                case "008":
                case "009":
                case "011":
                case "014":
                case "018":
                case "037":
                case "049":
                default:
                    message = "Our system can’t complete your order. We’re sorry for the inconvenience.";
                    break;
            }
            return message;
        }

        #endregion EBT Snap Handling Methods

        protected void SetXFrameOptions()
        {
            // whitelist X-Frame-Options to allow specified partners to embed checkout in an iframe
            var cookies = new CookieService(ControllerContext.HttpContext);
            // The setting must exist, or Split throws. Entries are compared exactly as split, so a
            // space after a comma stays part of the next entry and that entry will not match.
            string[] origins = Core.Configuration.GEConfiguration.AppConfiguration.Custom["XFrameOptionsWhitelist"].Split(',');

            if (!string.IsNullOrEmpty(cookies.OriginatingSiteCookie))
            {
                // Slashes are trimmed from both ends of the cookie value before the exact,
                // case-sensitive comparison with the list.
                string originatingSite = cookies.OriginatingSiteCookie.Trim('/');

                if (!string.IsNullOrEmpty(originatingSite) && origins.Contains(originatingSite))
                {
                    // Any existing header is removed before the new value is set, so the response
                    // carries a single allow-from value.
                    Response.Headers.Remove("X-Frame-Options");
                    Response.Headers.Set("X-Frame-Options", string.Format("allow-from {0}", originatingSite));
                }
            }
        }
    }
}
