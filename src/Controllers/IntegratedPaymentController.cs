/*
 * Drives the embedded (iframe) payment flow for the integrated, non-ccv checkout. The GET action
 * turns an authorization token into a purchase and stores its reference ID in session under a
 * stripped form of the token. It fills an IntegratedViewModel with saved cards, gift cards, SNAP
 * and Apple Pay details. The POST action reads that session entry back, so it relies on the GET
 * having run in the same session. It then validates and saves payments through either the phase-2
 * multi-payment path or the v1 single-payment path, and shows the confirmation, premium-payback or
 * error view.
 */
using CydaVio.Applications.Dcom.Account.AuthorizationUtil;
using CydaVio.Applications.Payment.Web.Models;
using CydaVio.Applications.Payment.Web.Shared;
using CydaVio.Business.BlackHawk.Common;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using CydaVio.Applications.Payment.Web.AuthorizationUtil;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using CydaVio.Applications.Payment.Web.Configuration;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Util;
using System.Configuration;

namespace CydaVio.Applications.Payment.Web.Controllers
{
    /// <summary>
    /// Controller for pages and actions pertaining to the integrated payment flow (non-ccv)
    /// </summary>
    [RoutePrefix("integrated")]
    public class IntegratedPaymentController : BasePaymentController
    {

        /// <summary>
        /// The `new` modifier hides the base controller's logger, so entries written here are
        /// tagged with this controller's type.
        /// </summary>
        protected static readonly new ILog _log = LogManager.GetLogger(typeof(IntegratedPaymentController));

        /// <summary>
        /// Read once per controller instance and split on commas with no trimming, so each banner
        /// code must match purchase.BannerCode exactly.
        /// </summary>
        private List<string> _guestBannerCode = ConfigurationManager.AppSettings["GuestBannerCode"].ToString().Split(',').ToList();
        private static readonly string _integratedViewPath = "../Payment/Integrated";
        private static readonly string _premiumPaybackViewPath = "../Payment/PremiumPayback";
        /// <summary>
        /// Falls back to an empty string when the MyPerksPayBanners setting is absent.
        /// </summary>
        private static readonly string _mppBanners = ConfigurationManager.AppSettings["MyPerksPayBanners"] != null ? ConfigurationManager.AppSettings["MyPerksPayBanners"] : string.Empty;
        private static readonly List<int> _BIMStatuses = new List<int> { 1, 2, 3, 5, 6 };
        protected override void OnException(ExceptionContext filterContext)
        {
            // Logs every unhandled action exception before the base handler decides the response.
            _log.Error(filterContext.Exception);
            base.OnException(filterContext);
        }

        /// <summary>
        /// Get credit card page by token
        /// </summary>
        /// <param name="token">Authorization token</param>
        /// <param name="isResubmit">If this is resubmitting a payment method.</param>
        /// <returns>ActionResult for the page</returns>
        [HttpGet, Route("{token}/{isResubmit?}", Name = "IntegratedRoute")]
        public async Task<ActionResult> Integrated(string token, bool isResubmit = false)
        {
            try
            {
                // Builds a session-key form of the token by URL-encoding it and dropping the
                // percent signs; for example "a/b" encodes to "a%2fb" and becomes "a2fb". The POST
                // reads the session back with this same form, carried as model.TokenNoEscapes.
                var strippedToken = HttpUtility.UrlEncode(token).Replace("%", "");
                // Passing true and isResubmit lets the service treat a resubmission differently
                // from a first use of the token; a used or invalid token surfaces as an exception
                // that the catch block turns into a 403.
                var purchase = ServiceHelper.GetPurchaseByTokenTimeout(token, true, isResubmit);
                // Maps the stripped token to the purchase reference ID; the POST action depends on
                // this entry.
                Session[strippedToken] = purchase.ReferenceId;
                Session[Dcom.Account.AuthorizationUtil.SessionKeys.IsIframe] = true;
                // Resets the EBT balance-inquiry counter each time the page loads.
                Session[Dcom.Account.AuthorizationUtil.SessionKeys.EBTSuccessBalanceInquiry] = 0;
                _log.Info(string.Format("[{0}] PaymentController Integrated GET reached", purchase.ReferenceId));
                // When no customer IP was recorded, it is taken from the request and persisted so
                // later steps see it.
                if (string.IsNullOrEmpty(purchase.CustomerIPAddress))
                {
                    purchase.CustomerIPAddress = PaymentHelper.GetUserIPAddress(Request);
                    ServiceHelper.UpdatePurchaseIPAddress(purchase.ReferenceId, purchase.CustomerIPAddress);
                }

                if (!string.IsNullOrEmpty(purchase.UserGuid))
                {
                    Session[Dcom.Account.AuthorizationUtil.SessionKeys.UserGUID] = purchase.UserGuid;
                }
                else if (string.IsNullOrEmpty(purchase.UserGuid) && _guestBannerCode.Contains(purchase.BannerCode))
                {
                    Session[Dcom.Account.AuthorizationUtil.SessionKeys.UserGUID] = new Guid().ToString();
                    purchase.IsGuestUser = true;
                    _log.Info(string.Format("[{0}] Guest checkout used", purchase.ReferenceId));
                }
                // A resubmission must pass validation against the user GUID from the caller's
                // claims; a failure falls to the catch block and renders the error page.
                if (isResubmit)
                {
                    var userGuid = GetUserGuidFromClaim();
                    if (!PaymentHelper.ValidatePaymentResubmit(purchase, userGuid))
                    {
                        throw new Exception("Invalid Payment Resubmission");
                    }
                }
                var cookieService = new CookieService(ControllerContext.HttpContext);
                // Stores the originating site in a cookie so the error path can still send the
                // user back to it.
                cookieService.OriginatingSiteCookie = purchase.OriginatingSite;

                var giftCards = new List<SavedCard>();
                var creditCards = new List<SavedCard>();
                var giftcardsWallet = new List<GiftCardAccount>();
                SavedCard savedSNAPCard = null;

                PaymentMethods paymentMethods = null;
                Models.MyPerksModel myPerksEnroll = null;

                // Guest purchases skip loading saved payment methods, leaving the card lists empty
                // and the SNAP card null.
                if (purchase.IsGuestUser == false)
                {
                    paymentMethods = await ServiceHelper.GetPaymentMethods(purchase.UserGuid);
                    // The saved SNAP card is offered only when some amount is SNAP-eligible or the
                    // SNAP outage notice must be shown.
                    if (purchase.SNAPEligibleAmount > 0 || purchase.DisplaySNAPOutage)
                    {
                        savedSNAPCard = paymentMethods.SavedSNAPCard;
                    }
                    giftcardsWallet = paymentMethods.Giftcards;
                    creditCards = paymentMethods.Cards;
                    myPerksEnroll = paymentMethods.MyPerksEnrollment;

                }

                _log.Info(string.Format("[{0}] PaymentController Integrated loading payment selection page", purchase.ReferenceId));
                var model = new IntegratedViewModel(purchase, creditCards, giftcardsWallet, strippedToken, myPerksEnroll);
                model.PPBEligibleAmount = purchase.PPBEligibleAmount;
                model.SavedSNAPReferenceId = savedSNAPCard?.CardReferenceId;
                // Keeps only the last four characters of the masked card number; the
                // null-conditional leaves it null when no saved SNAP card was loaded.
                model.SNAPCardLastFour = savedSNAPCard?.CreditCardNumberMasked.Substring(savedSNAPCard.CreditCardNumberMasked.Length - 4);
                model.SNAPEligibleAmount = purchase.SNAPEligibleAmount;
                model.DisplaySNAPOutage = purchase.DisplaySNAPOutage;
                model.StoreNumber = purchase.StoreNumber;
                model.IsTeamMember = purchase.IsTeamMember;
                model.IsResubmit = isResubmit;
                if (purchase.SNAPEligibleAmount > 0 || model.DisplaySNAPOutage)
                {
                    model.AllowSnap = true;
                }
                // A purchase that replaces an earlier one and already carries a SNAP amount is
                // shown in edit mode, with that amount pre-applied.
                if (!string.IsNullOrEmpty(purchase.PreviousPurchaseReferenceId))
                {
                    if (purchase.ExistingSNAPAmount.HasValue)
                    {
                        model.EditPayment = true;
                        model.SNAPAmountApplied = purchase.ExistingSNAPAmount.Value;
                    }
                }

                // Builds the Apple Pay hint from the allowed tenders; for example, with SNAP
                // allowed and gift cards not allowed it reads "Add Snap before checking out with
                // Apple Pay."
                if (model.AllowSnap && model.AllowGiftCards)
                    model.ApplePayMessage = "Add Snap and gift cards before checking out with Apple Pay.";
                else if (model.AllowGiftCards || model.AllowSnap)
                    model.ApplePayMessage = "Add " + (model.AllowGiftCards ? "gift cards" : "Snap") + " before checking out with Apple Pay.";

                SetModelProperties(model, purchase, token);
                // Sets the X-Frame options response header so the page can be framed as the iframe
                // flow requires.
                SetXFrameOptions();
                ViewBag.CSSTheme = model.SetTheme(purchase.BannerCode);
                ViewBag.IsIFrame = "true";
                _log.Info(string.Format("[{0}] PaymentController Integrated - about to render Integrated page", purchase.ReferenceId));
                return View(_integratedViewPath, model);
            }
            catch (Exception exc)
            {
                //if the token is already used for a get then go straight to the 403 page
                if(exc.Message.Contains("Invalid or used token"))
                {
                    _log.Warn(string.Format("PaymentController Integrated GET failure for token: {0}", token), exc);
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
                }

                _log.Error(string.Format("PaymentController Integrated GET failure for token: {0}", token), exc);
                // Reads the originating site back from the cookie so the error view can link to
                // it; if the failure came before the cookie was set at the top of the action, any
                // value from an earlier request is used.
                var originatingSite = new CookieService(ControllerContext.HttpContext).OriginatingSiteCookie;
                return IntegratedError(new ErrorViewModel(originatingSite, exc));
            }
        }

        /// <summary>
        /// Submit page for integrated payment
        /// </summary>
        /// <param name="model">IntegratedViewModel for the page</param>
        /// <returns>ActionResult object for the page</returns>
        [HttpPost, Route("methods/{token?}"), ValidateAntiForgeryToken, PaymentAuthorization]
        public ActionResult Integrated(IntegratedViewModel model)
        {
            _log.Info("PaymentController Integrated POST submitted");
            // Looks up the reference ID stored by the GET action under the stripped token; this
            // runs outside the try block.
            var referenceId = Session[model.TokenNoEscapes].ToString();
            var choice = model.PaymentChoice;
            _log.Info(string.Format("[{0}] PaymentController Integrated POST submitted - {1}", referenceId, choice.ToString()));
            ViewBag.CSSTheme = model.CSSTheme;

            ViewBag.IsIFrame = "true";

            bool jsonSaveSuccessful = false;                        //Used to verify save is OK in JSON
            PaymentSaveResponse snapSaveResponse = null;

            try
            {
                SetXFrameOptions();

                var storedPurchase = ServiceHelper.GetPurchaseByReference(referenceId);
                // Edit mode and the SNAP amounts are recomputed from the stored purchase rather
                // than taken from the posted form.
                model.EditPayment = !string.IsNullOrEmpty(storedPurchase.PreviousPurchaseReferenceId) && storedPurchase.ExistingSNAPAmount.HasValue;
                if (model.EditPayment)
                {
                    model.SNAPAmountApplied = storedPurchase.ExistingSNAPAmount.Value;
                }
                model.SNAPEligibleAmount = storedPurchase.SNAPEligibleAmount;

                // When the setting does not parse, TryParse leaves the enum at its default value.
                Enum.TryParse(ConfigSettings.GetSetting("AuthPhase2Enabled"), out AuthSetting authorizeV2Setting);

                // Phase-2 authorization applies for Beta, for team members under the TeamMember
                // setting, or when the store list is "*" or contains the store; for example, "101,
                // 202" splits and trims to {"101","202"}, so store "202" qualifies.
                if (authorizeV2Setting == AuthSetting.Beta || (authorizeV2Setting == AuthSetting.TeamMember && model.IsTeamMember)
                    || ConfigSettings.GetSetting("AuthPhase2StoreNumber").Trim() == "*"
                    || ConfigSettings.GetSetting("AuthPhase2StoreNumber").Split(',').Select(p => p.Trim()).Contains(model.StoreNumber))
                {                   
                    // An empty list means validation rejected the input, and the form is shown
                    // again.
                    var paymentsToSave = ValidateAndBuildPayments(model, referenceId, _log);
                    if (!paymentsToSave.Any())
                    {
                        return View(_integratedViewPath, model);
                    }

                    //If both eProtect SNAP transactions exist
                    if (!string.IsNullOrEmpty(model.EProtectSNAPCardTransactionId) && !string.IsNullOrEmpty(model.EProtectSNAPPinTransactionId))
                    {
                        // With both eProtect SNAP transaction IDs present, the first payment that
                        // is neither a gift card nor a credit card has its premium-payback
                        // eligible amount set to zero.
                        paymentsToSave.Find(x => x.Type != TenderTypes.GiftCard && x.Type != TenderTypes.CreditCard).PPBEligibleAmount = 0; //assume excludeSNAP = true
                    }

                    // In this path any SNAP over-application is refunded before saving; for
                    // example, 50 applied against 30 eligible refunds 20. The save runs only if
                    // the refund succeeded.
                    if (model.EditPayment && model.SNAPAmountApplied > model.SNAPEligibleAmount)
                    {
                        jsonSaveSuccessful = ServiceHelper.SNAPRefund(referenceId, (decimal)(model.SNAPAmountApplied - model.SNAPEligibleAmount));
                    }
                    else
                    {
                        jsonSaveSuccessful = true;
                    }


                    var saveResponse = new PaymentSaveResponse();
                    if (jsonSaveSuccessful)
                    {
                        // The selected saved-card identifier is passed only when the choice is
                        // SavedCard; otherwise an empty string is sent.
                        saveResponse = PaymentHelper.SavePayments(paymentsToSave, referenceId, model.UseFuelPerks, choice == PaymentChoice.SavedCard ? model.SelectedCard : "");
                        jsonSaveSuccessful = saveResponse.Success;
                    }

                    //BIM Opt in using paymentsToSave RK-2479
                    if (jsonSaveSuccessful && !string.IsNullOrEmpty(saveResponse.Message))
                    {
                        model.FisOptInMessage = HttpUtility.HtmlEncode(saveResponse.Message);
                        return View(_premiumPaybackViewPath, model);
                    }
                }
                else // Authorize v1
                {
                    // In the v1 path a null payment means validation failed, and the form is shown
                    // again.
                    var paymentToSave = ValidateAndBuildPayment(model, referenceId, _log);
                    if (paymentToSave == null)
                    {
                        return View(_integratedViewPath, model);
                    }

                    //If both eProtect SNAP transactions exist
                    if (!string.IsNullOrEmpty(model.EProtectSNAPCardTransactionId) && !string.IsNullOrEmpty(model.EProtectSNAPPinTransactionId))
                    {
                        paymentToSave.PPBEligibleAmount = 0; //assume excludeSNAP = true
                    }

                    var response = PaymentHelper.SavePayment(paymentToSave, referenceId, model.UseFuelPerks, choice == PaymentChoice.SavedCard ? model.SelectedCard : "");
                    jsonSaveSuccessful = response.Success;
                    // In v1 the refund, the separate SNAP save and the opt-in page form one
                    // else-if chain after the main save, so at most one of them runs. When a
                    // refund is needed, the SNAP save and opt-in page are skipped.
                    if (jsonSaveSuccessful && model.EditPayment && model.SNAPAmountApplied > model.SNAPEligibleAmount)
                    {
                        jsonSaveSuccessful = ServiceHelper.SNAPRefund(referenceId, (decimal)(model.SNAPAmountApplied - model.SNAPEligibleAmount));
                    }
                    //If SNAP exists and SNAP amount is more than 0
                    else if (jsonSaveSuccessful
                        && (!string.IsNullOrEmpty(model.EProtectSNAPCardTransactionId) || !string.IsNullOrEmpty(model.SavedSNAPReferenceId))
                        && !string.IsNullOrEmpty(model.EProtectSNAPPinTransactionId) && model.SNAPAmount != null && model.SNAPAmount > 0)
                    {
                        // A separate SNAP payment is saved only when a SNAP card (new or saved)
                        // and a PIN transaction exist and the SNAP amount is positive.
                        snapSaveResponse = ValidateAndSaveSnapPayment(model, referenceId, _log);
                        jsonSaveSuccessful = snapSaveResponse.Success;
                    }
                    //BIM Opt in RK-2479
                    else if (jsonSaveSuccessful && !string.IsNullOrEmpty(response.Message))
                    {
                        model.FisOptInMessage = HttpUtility.HtmlEncode(response.Message);
                        return View(_premiumPaybackViewPath, model);
                    }
                }

                // Error messages are chosen in order: a SNAP-specific message, then the PayPal
                // wording, then a generic message.
                if (!jsonSaveSuccessful)
                {
                    _log.Info(string.Format("[{0}] PaymentController SavedCards POST save payment failure", referenceId));
                    //SNAP FAILURES
                    if (snapSaveResponse != null && !snapSaveResponse.Success && !string.IsNullOrEmpty(snapSaveResponse.Message))
                    {
                        var snapErrorMessage = GetSNAPErrorMessage(snapSaveResponse.Message, snapSaveResponse.SNAPBalance.GetValueOrDefault(), null);
                        if (!string.IsNullOrEmpty(snapErrorMessage))
                        {
                            ModelState.AddModelError("", snapErrorMessage);
                        }
                    }
                    else if (choice == PaymentChoice.PayPal)
                    {
                        ModelState.AddModelError("", "Your payment was not successful. Please return to PayPal and select a different funding source.");
                    }
                    else
                    {
                        ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");
                    }

                    if (choice == PaymentChoice.CreditCard)
                    {
                        // Counts failed credit-card attempts in session, and a missing value
                        // converts to 0. With CardValidationAttemptsAllowed at 3, the fourth
                        // failure records the lockout start time.
                        var failCount = Convert.ToInt32(Session[Dcom.Account.AuthorizationUtil.SessionKeys.FailedCardAttempts]);
                        Session[Dcom.Account.AuthorizationUtil.SessionKeys.FailedCardAttempts] = ++failCount;
                        if (failCount > Settings.CardValidationAttemptsAllowed)
                        {
                            Session[Dcom.Account.AuthorizationUtil.SessionKeys.CardValidationLockoutStart] = DateTime.Now;
                        }
                    }

                    return View(_integratedViewPath, model);
                }

                // Every save step succeeded, so the confirmation result is built.
                return PaymentConfirmation(model, _log);
            }
            
            catch (Exception e)
            {
                // Logs "null" in place of a missing reference ID so the message still formats.
                _log.Error(string.Format("[{0}] PaymentController SavedCards POST exception", referenceId != null ? referenceId : "null"), e);
                if (choice == PaymentChoice.PayPal)
                {
                    ModelState.AddModelError("", "Your payment was not successful. Please return to PayPal and select a different funding source.");
                }
                else
                {
                    //need to refetch the purchase if the amount result of payments were cut off
                    var cachePurchase = ServiceHelper.GetPurchaseByReference(referenceId);
                    foreach (var pay in cachePurchase.Payments?.Where(x => x.Status == PaymentStatus.Initiatied)?.ToList() ?? new List<Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment>())
                    {
                        if (pay.Type == TenderTypes.CreditCard)
                        {
                            ServiceHelper.UpdatePaymentStatusToCancelled(pay.Id);
                        }
                    }
                    ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");
                }
                return View(_integratedViewPath, model);
            }
        }

        /// <summary>
        /// The integrated payment success page
        /// </summary>
        /// <returns>ActionResult object for the page</returns>
        [HttpGet, Route("success")]
        public ActionResult Success()
        {
            try
            {              
                // The success pages set the same framing header before rendering, and any
                // exception goes to the error view with no originating site.
                SetXFrameOptions();
                return View("../Payment/Success");
            }
            catch (Exception exc)
            {
                return IntegratedError(new ErrorViewModel("", exc));
            }

        }

        /// <summary>
        /// The integrated payment Resubmit success page
        /// </summary> 
        /// <param name="resubmitSuccessModel">resubmitSuccessModel model.</param>
        /// <returns>ActionResult object for the page</returns>
        [HttpGet, Route("resubmitSuccess")]
        public ActionResult ResubmitSuccess(Models.ResubmitSuccessModel resubmitSuccessModel)
        {
            try
            {
                SetXFrameOptions();
                // Renders the resubmission success view with the model bound from the query
                // string.
                return View("../Payment/SuccessResubmit", resubmitSuccessModel);
            }
            catch (Exception exc)
            {
                return IntegratedError(new ErrorViewModel("", exc));
            }
        }

        /// <summary>
        /// Adds gift cards to the users account
        /// </summary>
        /// <param name="num">num (number) of the gift card</param>
        /// <param name="pin">pin of the gift card</param>
        /// <returns>result of the action</returns>
        [HttpPost, Route("AddToWalletIntegrated/")]
        public ActionResult AddGiftCardToWallet(string num, string pin)
        {
            // Hands off to the base overload, passing this controller's logger.
            return AddGiftCardToWallet(num, pin, _log);
        }

        /// <summary>
        /// removes gift cards from a user's account
        /// </summary>
        /// <param name="CGid">unique id of the gift card</param>
        /// <returns>result of the action</returns>
        [HttpPost, Route("RemoveFromWalletIntegrated/")]
        public ActionResult RemoveGiftCardFromWallet(string CGid)
        {
            // Hands off to the base overload with the card ID and this controller's logger.
            return RemoveGiftCardFromWallet(CGid, _log);
        }
    }
}
