/*
 * Serves the payment-method selection flow behind PaymentAuthorization. The GET SavedCards action
 * resolves the purchase from a token, caches its reference id in session under an escaped form of
 * that token, checks that a purchase owner matches the signed-in user, and renders saved cards and
 * wallet. The POST action reads that reference back from session and saves the chosen payment. It
 * then confirms, or it redisplays the page with errors, and after an exception it cancels pending
 * credit card payments. Smaller endpoints serve PayPal, Apple Pay session, wallet and card removal
 * calls, returning empty or false results on failure.
 */
using System;
using System.Web.Mvc;
using CydaVio.Applications.Payment.Web.Configuration;
using CydaVio.Applications.Payment.Web.Models;
using CydaVio.Applications.Payment.Web.Shared;
using log4net;
using System.Collections.Generic;
using System.Linq;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using System.Web;
using CydaVio.Applications.Dcom.Account.AuthorizationUtil;
using CydaVio.Applications.Payment.Web.AuthorizationUtil;
using System.Security.Claims;
using Newtonsoft.Json;

namespace CydaVio.Applications.Payment.Web.Controllers
{
    /// <summary>
    /// Every action here runs only after PaymentAuthorization admits the request.
    /// </summary>
    [RoutePrefix("payment")]
    [PaymentAuthorization]
    public class PaymentController : BasePaymentController
    {
        /// <summary>
        /// One static logger serves all requests and is handed to base-class helpers, so their
        /// entries appear under this controller.
        /// </summary>
        protected static readonly ILog _log = LogManager.GetLogger(typeof(PaymentController));

        [HttpGet]
        [Route("methods/{token}", Name = "SavedCardsRoute"), Route]
        public ActionResult SavedCards(string token)
        {
            try
            {
                // Session key for the token: URL-encode it, then drop every percent sign. For
                // example, token a/b encodes to a%2fb and becomes key a2fb.
                string SessionToken = HttpUtility.UrlEncode(token).Replace("%", "");
                Purchase purchase;
                // The session maps that key to the purchase reference id, so only the first visit
                // with a given token calls the token lookup.
                string referenceId = Session[SessionToken] != null ? Session[SessionToken].ToString() : "";
                if (string.IsNullOrEmpty(referenceId))
                {
                    purchase = ServiceHelper.GetPurchaseByToken(token);
                    Session[SessionToken] = purchase.ReferenceId;
                }
                else
                {
                    purchase = ServiceHelper.GetPurchaseByReference(referenceId); //If the token has already been seen, just use the session cache version.
                }
                
                _log.Info(String.Format("[{0}] PaymentController SavedCards GET reached", purchase.ReferenceId));

                // A purchase without a recorded customer IP gets the request's address, set on the
                // object and saved through the service.
                if (String.IsNullOrEmpty(purchase.CustomerIPAddress))
                {
                    purchase.CustomerIPAddress = PaymentHelper.GetUserIPAddress(Request);
                    ServiceHelper.UpdatePurchaseIPAddress(purchase.ReferenceId, purchase.CustomerIPAddress);
                }

                List<SavedCard> savedCards = null;
                List<Business.BlackHawk.Common.GiftCardAccount> cardInfo = null;

                // Only purchases tied to a user are checked against the signed-in user; guest
                // purchases go straight to loading cards.
                if (!String.IsNullOrEmpty(purchase.UserGuid))
                {
                    //logged user - compare guids
                    string userGuidRaw = GetUserGuidFromClaim(); //reads it from the owin claim store
                    // Both sides are parsed and lower-cased so that braces or upper-case hex do
                    // not cause a mismatch. A null or malformed GUID throws and ends in the catch
                    // below.
                    string purchaseUserGuid = Guid.Parse(purchase.UserGuid).ToString().ToLower();
                    if (purchaseUserGuid != Guid.Parse(userGuidRaw).ToString().ToLower())
                    {
                        //logged in user does not match purchase user
                        _log.Warn(String.Format("[{0}] PaymentController loading saved cards failure - logged in user doesn't match purchase user - PurchaseUser:{1} LoggedInUser:{2}",
                            purchase.ReferenceId, purchase.UserGuid, Session[SessionKeys.UserGUID].ToString()));

                        var error = new ErrorViewModel(purchase.OriginatingSite, new Exception("Invalid user for this transaction"));
                        return Error(error);
                    }
                    else
                    {
                        //load from the purchase
                        Session[SessionKeys.UserGUID] = purchase.UserGuid;
                    }
                }

                // Stores the originating site in a cookie so later error paths, including the
                // catch below and HandleUnauthorizedRequest, can theme their error view without
                // the purchase.
                CookieService cs = new CookieService(ControllerContext.HttpContext);
                cs.OriginatingSiteCookie = purchase.OriginatingSite;

                savedCards = ServiceHelper.GetSavedCards(purchase.UserGuid);
                cardInfo = ServiceHelper.GetWallet(purchase.UserGuid);

                // After a fixed cutoff date, saved cards whose masked number starts with this
                // prefix are dropped from the list shown.
                if (DateTime.Now.Date > (new DateTime(2017,12,20)))
                {
                    savedCards = savedCards.Where(x => !x.CreditCardNumberMasked.StartsWith("585637")).ToList();
                }

                _log.Info(String.Format("[{0}] PaymentController SavedCards loading payment selection page", purchase.ReferenceId));
                // The model carries the session key, which the POST action uses to fetch the
                // reference id again.
                var model = new SavedCardsViewModel(purchase, savedCards, cardInfo, SessionToken);
                SetModelProperties(model, purchase, token);
                ViewBag.CSSTheme = model.SetTheme(purchase.BannerCode);

                _log.Info(String.Format("[{0}] PaymentController SavedCards - about to render Saved Cards page", purchase.ReferenceId));
                return View("SavedCards", model);
            }
            catch (Exception ex)
            {
                // Invalid or used tokens are logged as warnings and every other failure as an
                // error; both show the error view.
                if (ex.Message.Contains("Invalid or used token"))
                {
                    _log.Warn(String.Format("PaymentController SavedCards GET failure for token: {0}", token), ex);
                }
                else
                {
                    _log.Error(String.Format("PaymentController SavedCards GET failure for token: {0}", token), ex);
                }
                // The cookie may hold a value from an earlier request if the exception came before
                // it was set above.
                CookieService cs = new CookieService(ControllerContext.HttpContext);
                string oSite = cs.OriginatingSiteCookie;

                var error = new ErrorViewModel(oSite, ex);
                return Error(error);
            }
        }

        [HttpPost]
        [Route("methods/{token?}")]
        [ValidateAntiForgeryToken]
        public ActionResult SavedCards(SavedCardsViewModel model)
        {
            // tok is the purchase reference id that the GET stored under the model's session key.
            string tok = Session[model.TokenNoEscapes].ToString();
            PaymentChoice pc = model.PaymentChoice;
            _log.Info(String.Format("[{0}] PaymentController SavedCards POST submitted - {1}", tok, pc.ToString()));
            ViewBag.CSSTheme = model.CSSTheme;

            try
            {
                Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment payment = ValidateAndBuildPayment(model, tok, _log);

                //Not valid
                if (payment == null)
                {
                    return View(model);
                }

                // The selected card id is passed only when paying with a saved card; otherwise an
                // empty string is passed.
                var response = PaymentHelper.SavePayment(payment, tok, model.UseFuelPerks, pc == PaymentChoice.SavedCard ? model.SelectedCard : "");
                if (!response.Success)
                {
                    _log.InfoFormat("[{0}] PaymentController SavedCards POST save payment failure", tok);
                    if (pc == PaymentChoice.PayPal)
                    {
                        ModelState.AddModelError("", "Your payment was not successful. Please return to PayPal and select a different funding source.");
                    }
                    else
                    {
                        ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");
                    }
                    if (pc == PaymentChoice.NewCard)
                    {
                        // Convert.ToInt32 turns a missing session entry into 0. With three
                        // attempts allowed, the fourth failure makes the count 4, which exceeds
                        // the limit and stamps the lockout start, and each later failure stamps it
                        // again.
                        int failedNewCardAttempts = Convert.ToInt32(Session[SessionKeys.FailedCardAttempts]);
                        Session[SessionKeys.FailedCardAttempts] = ++failedNewCardAttempts;

                        if (failedNewCardAttempts > Settings.CardValidationAttemptsAllowed)
                        {
                            Session[SessionKeys.CardValidationLockoutStart] = DateTime.Now;
                        }
                    }
                    return View(model);
                }

                _log.InfoFormat("[{0}] PaymentController SavedCards POST returning PaymentConfirmation", tok);
                return PaymentConfirmation(model, _log);
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("[{0}] PaymentController SavedCards POST exception", tok != null ? tok : "null"), ex);

                // After an exception, PayPal payments are left as they are, while other choices
                // reload the purchase and cancel its pending payments.
                if (pc == PaymentChoice.PayPal)
                {
                    ModelState.AddModelError("", "Your payment was not successful. Please return to PayPal and select a different funding source.");
                }
                else
                {
                    //loop through the payments and cancel any pending credit card payments
                    Purchase p = ServiceHelper.GetPurchaseByReference(tok);

                    // A purchase with no payment list is treated as having nothing to void.
                    List<Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment> paymentsToVoid = p.Payments != null ? p.Payments.Where(x => x.Status == PaymentStatus.Pending).ToList() : new List<Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment>();
                    foreach (Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment paymentToVoid in paymentsToVoid)
                    {
                        // Only credit card tenders are cancelled; pending payments of other types
                        // stay pending.
                        if (paymentToVoid.Type == TenderTypes.CreditCard)
                        {
                            ServiceHelper.UpdatePaymentStatusToCancelled(paymentToVoid.Id);
                        }
                    }

                    ModelState.AddModelError("", "Our system can’t complete your order. We’re sorry for the inconvenience.");
                }

                return View(model);
            }
        }

        [HttpGet]
        [Route("masterpass/{token}/{fuelperks}")]
        public ActionResult Masterpass(string token, bool fuelperks, string oauth_token, string mpstatus)
        {
            // TempData keeps these values for the next request, so they survive the redirect to
            // the GET SavedCards action.
            TempData["masterpass_fp"] = fuelperks;
            TempData["masterpass_token"] = oauth_token;
            TempData["masterpass_status"] = mpstatus;
            return RedirectToAction("SavedCards", "Payment", new { token = token });
        }

        //Used by the redirect for the PayPal checkout
        [HttpPost]
        [Route("paypal/create/{token}")]
        public ActionResult PayPalCreate(string token)
        {
            try
            {
                // The route token is the session key; its session value is the reference id passed
                // to the PayPal call.
                var tok = Session[token].ToString();
                _log.Info(String.Format("[{0}] PaymentController - PayPal transaction create start", tok));
                string result = ServiceHelper.CreatePayPalPayment(tok);
                _log.Info(String.Format("[{0}] PaymentController - PayPal transaction create end, payment ID: {1}", tok, result));
                // The service result is inserted as-is, with no quotes added, to form the
                // paymentID property.
                return Content("{ \"paymentID\" : " + result + "}");
            }
            catch (Exception ex)
            {
                // A failure is logged as an error and the response is an empty body, not an
                // error status.
                _log.Error("PaymentController Exception - PayPalCreate failed", ex);
                return Content("");
            }

        }

        //After user hits the Add button, "click" to save a new GC to their account
        [HttpPost]
        [Route("AddToWallet/")]
        public ActionResult AddGiftCardToWallet(string num, string pin)
        {
            // Delegates to the base implementation and hands it this controller's logger.
            return base.AddGiftCardToWallet(num, pin, _log);
        }

        //After user hits the Remove button, "click" to delete a GC from their account
        [HttpPost]
        [Route("RemoveFromWallet/")]
        public ActionResult RemoveGiftCardFromWallet(string CGid)
        {
            // The extra logger argument selects the base overload, not this action.
            return RemoveGiftCardFromWallet(CGid, _log);
        }

        //Used by the wallet as a way to pick up the paypal user
        [HttpGet]
        [Route("paypal")]
        public ActionResult PayPalInit()
        {
            try
            {
                string result = ServiceHelper.GetPayPalToken();
                // As in PayPalCreate, the result is inserted without added quotes, and a failure
                // returns an empty body.
                return Content("{ \"braintreeToken\" : " + result + "}");
            }
            catch (Exception ex)
            {
                _log.Error("PaymentController Exception - PayPalInit failed", ex);
                return Content("");
            }
        }

        [HttpGet]
        [Route("applepay/session")]
        public ActionResult ApplePaySession()
        {
            try
            {
                var applePaySession = ServiceHelper.ApplePaySession();
                // The session object is sent as a single JSON string made by its ToString.
                // AllowGet is needed for MVC to return JSON to a GET.
                return Json(applePaySession.ToString(), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                _log.Error("PaymentController Exception - ApplePaySession failed", ex);
                return Json("", JsonRequestBehavior.AllowGet);
            }
        }

        // Delete a specific Card out of the User's Account
        [HttpPost]
        [Route("methods/remove")]
        public ActionResult RemoveCard(string cardId)
        {
            try
            {
                // The user comes from session, not from the request. A missing session GUID
                // throws, and the caller then receives success false.
                bool removed = ServiceHelper.RemoveCard(Session[SessionKeys.UserGUID].ToString(), cardId);
                return Json(new { success = removed }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("PaymentController RemoveCard POST for cardId: {0}", cardId), ex);

                return Json(new { success = false }, JsonRequestBehavior.AllowGet);
            }
        }



    }
}
