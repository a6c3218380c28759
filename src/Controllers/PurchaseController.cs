/*
 * Provides cancellation of a purchase plus manual purchase-entry pages that create purchases and
 * send them into login. The manual-entry pages only work when AllowManualPurchaseEntry is exactly
 * "1". Cancel resolves the purchase through the session's token-to-reference map, or by token,
 * cancels it, and redirects to its originating site. The entry POSTs save the purchase and
 * redirect to /login?id=key, or, for resubmission tests, straight to LoginController.B2cLogin with
 * integrated and resubmission set. A further action flushes buffered log4net appenders.
 */
using log4net;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using CydaVio.Applications.Dcom.Account.AuthorizationUtil;
using CydaVio.Applications.Payment.Web.Models;
using CydaVio.Applications.Payment.Web.Shared;
using CydaVio.Business.DigitalCommerce.PaymentModels;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using Newtonsoft.Json;

namespace CydaVio.Applications.Payment.Web.Controllers
{
    [RoutePrefix("purchase")]
    public class PurchaseController : ErrorController
    {
        protected static readonly ILog _log = log4net.LogManager.GetLogger(typeof(PurchaseController));
        /// <summary>
        /// Unhandled action exceptions are logged here before the base handling runs.
        /// </summary>
        protected override void OnException(ExceptionContext filterContext)
        {
            _log.Error(filterContext.Exception);
            base.OnException(filterContext);
        }

        [HttpGet]
        [Route("cancel/{token}")]
        public ActionResult Cancel(string token)
        {
            // It starts empty so the catch has a value when the lookup fails before the purchase
            // is loaded.
            string originatingSite = "";
            try
            {
                CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.Purchase purchase;
                // The session maps a token to its reference id; without that entry the purchase is
                // fetched by token and its reference id used for the cancel.
                string referenceId = Session[token] != null ? Session[token].ToString() : "";

                if (string.IsNullOrEmpty(referenceId))
                {
                    purchase = ServiceHelper.GetPurchaseByToken(token);
                    referenceId = purchase.ReferenceId;
                }
                else
                {
                    purchase = ServiceHelper.GetPurchaseByReference(referenceId);
                }

                originatingSite = purchase.OriginatingSite;

                ServiceHelper.CancelPurchase(referenceId);

                _log.Info($"[{referenceId}] PurchaseController - purchase cancelled");

                // After cancelling, the shopper goes back to the site that started the purchase.
                return Redirect(originatingSite);
            }
            catch (Exception ex)
            {
                _log.Info($"PurchaseController Exception - CancelPurchase for token failed: {token}", ex);
                return Error(new ErrorViewModel(originatingSite, ex));
            }
        }

        #region Custom Action Methods

        [HttpGet]
        [Route("multiple")]
        public ActionResult MultiplePurchase()
        {
            // Only the exact value "1" enables this page; a missing key or "true" returns null,
            // which MVC turns into an empty response. The same gate appears on each manual-entry
            // action.
            if (ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] == null ||
                    ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] != "1")
            {
                return null;
            }

            try
            {
                // Both purchases get the same fixed site, store and banner values and the caller's
                // IP. Each takes the session user GUID when one is set, otherwise the model's
                // default.
                MultiplePurchaseViewModel model = new MultiplePurchaseViewModel();
                model.Purchase1 = new PurchaseViewModel();
                model.Purchase1.OriginatingSite = "https://store-test.example/";
                model.Purchase1.DestinationUrl = "https://store-test.example/";
                model.Purchase1.CustomerIPAddress = Request.UserHostAddress;
                model.Purchase1.StoreNumber = "0072";
                model.Purchase1.BannerCode = "CS";
                model.Purchase1.UserGuid = Session[SessionKeys.UserGUID] != null ? Session[SessionKeys.UserGUID].ToString() : model.Purchase1.UserGuid;

                model.Purchase2 = new PurchaseViewModel();
                model.Purchase2.OriginatingSite = "https://store-test.example/";
                model.Purchase2.DestinationUrl = "https://store-test.example/";
                model.Purchase2.CustomerIPAddress = Request.UserHostAddress;
                model.Purchase2.StoreNumber = "0072";
                model.Purchase2.BannerCode = "CS";
                model.Purchase2.UserGuid = Session[SessionKeys.UserGUID] != null ? Session[SessionKeys.UserGUID].ToString() : model.Purchase2.UserGuid;

                return View("MultiplePurchase", model);
            }
            catch (Exception ex)
            {
                return Error(new ErrorViewModel("", ex));
            }
        }

        [HttpPost]
        [Route("multiple")]
        public ActionResult MultiplePurchase(MultiplePurchaseViewModel model)
        {
            if (ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] == null ||
                    ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] != "1")
            {
                return null;
            }

            try
            {
                // Save returns the key of the stored purchase; that key becomes the id
                // LoginController.Login reads from the query string.
                Key key = model.Save();

                string urlBase = Request.Url.Scheme + "://" + Request.Url.Authority.TrimEnd('/') + "/";

                return Redirect(urlBase + "login?id=" + key.Value);
            }
            catch (Exception ex)
            {
                _log.Error("Purchase POST failure", ex);

                CookieService cookie = new CookieService(ControllerContext.HttpContext);
                string originatingSite = cookie.OriginatingSiteCookie;
                return Error(new ErrorViewModel(originatingSite, ex));
            }
        }

        [HttpGet]
        [Route]
        public ActionResult Purchase()
        {
            if (ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] == null ||
                    ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] != "1")
            {
                return null;
            }

            try
            {
                PurchaseViewModel model = new PurchaseViewModel();
                model.UserGuid = Session[SessionKeys.UserGUID] != null ? Session[SessionKeys.UserGUID].ToString() : model.UserGuid;
                return View("Purchase", model);
            }
            catch (Exception ex)
            {
                return Error(new ErrorViewModel("", ex));
            }
        }

        [HttpPost]
        [Route]
        public ActionResult Purchase(PurchaseViewModel model)
        {
            if (ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] == null ||
                    ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] != "1")
            {
                return null;
            }

            try
            {
                Key key = model.Save();
                string urlBase = Request.Url.Scheme + "://" + Request.Url.Authority.TrimEnd('/') + "/";

                // Null or false IsResubmit takes the normal login redirect. True first runs the
                // resubmit test, then goes to B2cLogin, which signs the user out before
                // challenging.
                if (model.IsResubmit != null)
                {
                    if (model.IsResubmit.Value)
                    {
                        ServiceHelper.PaymentResubmitTest(key.Value);
                        return RedirectToAction("B2cLogin", "Login", new { pToken = key.Value, integrated = true, isResubmission = true });
                    }
                }

                return Redirect(urlBase + "login?id=" + key.Value);

            }
            catch (Exception ex)
            {
                _log.Error("Purchase POST failure", ex);

                CookieService cookie = new CookieService(ControllerContext.HttpContext);
                string originatingSite = cookie.OriginatingSiteCookie;
                return Error(new ErrorViewModel(originatingSite, ex));
            }
        }

        [HttpGet]
        [Route("iframe")]
        public ActionResult IFrame()
        {
            if (ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] == null ||
                    ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] != "1")
            {
                return null;
            }

            try
            {
                PurchaseViewModel model = new PurchaseViewModel();
                // The view starts with only the banner code and session user GUID filled in.
                model.BannerCode = "CS";
                model.UserGuid = Session[SessionKeys.UserGUID] != null ? Session[SessionKeys.UserGUID].ToString() : model.UserGuid;
                return View("IFrame", model);
            }
            catch (Exception ex)
            {
                return Error(new ErrorViewModel("", ex));
            }
        }

        [HttpPost]
        [Route("iframe/submit")]
        public ActionResult IFrame(PurchaseViewModel model)
        {
            if (ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] == null ||
                    ConfigurationManager.AppSettings["AllowManualPurchaseEntry"] != "1")
            {
                return null;
            }

            try
            {
                CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.Purchase newPurchase = new CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.Purchase();
                newPurchase.BannerCode = model.BannerCode;
                newPurchase.Gratuity = model.Gratuity;
                newPurchase.StoreNumber = model.StoreNumber;
                newPurchase.OriginatingSite = model.OriginatingSite;
                newPurchase.TotalAmount = model.TotalAmount;
                newPurchase.SalesTax = model.SalesTax;
                newPurchase.Fees = model.Fees;
                newPurchase.Shipping = model.Shipping;
                newPurchase.Savings = model.Savings;
                newPurchase.ItemsDescription = model.ItemsDescription;
                newPurchase.DestinationUrl = model.DestinationUrl;
                // Without a date from the form, the local server time is used.
                newPurchase.PaymentDate = model.PaymentDate.HasValue ? model.PaymentDate.Value : DateTime.Now;
                newPurchase.PurchaseItems = model.PurchaseItems;
                newPurchase.CustomerIPAddress = model.CustomerIPAddress;
                if(model.ShippingAddress != null)
                {
                    // An address counts only if line one, city, state or zip is filled. A form
                    // with just a name and phone gives a null ShippingAddress.
                    if(!String.IsNullOrEmpty(model.ShippingAddress.LineOne) || !String.IsNullOrEmpty(model.ShippingAddress.City) || 
                        !String.IsNullOrEmpty(model.ShippingAddress.State) || !String.IsNullOrEmpty(model.ShippingAddress.ZipCode))
                    {
                        newPurchase.ShippingAddress = new CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.PaymentAddress
                        {
                            FirstName = model.ShippingAddress != null ? model.ShippingAddress.FirstName : "",
                            LastName = model.ShippingAddress != null ? model.ShippingAddress.LastName : "",
                            LineOne = model.ShippingAddress != null ? model.ShippingAddress.LineOne : "",
                            LineTwo = model.ShippingAddress != null ? model.ShippingAddress.LineTwo : "",
                            City = model.ShippingAddress != null ? model.ShippingAddress.City : "",
                            State = model.ShippingAddress != null ? model.ShippingAddress.State : "",
                            ZipCode = model.ShippingAddress != null ? model.ShippingAddress.ZipCode : "",
                            Phone = model.ShippingAddress != null ? model.ShippingAddress.Phone : ""
                        };
                    }
                    else
                    {
                        newPurchase.ShippingAddress = null;
                    }
                }
                else
                {
                    newPurchase.ShippingAddress = null;
                }
                newPurchase.UpdatedBy = "System";
                newPurchase.UpdatedDate = DateTime.Now;
                newPurchase.CreatedBy = "System";
                newPurchase.CreatedDate = DateTime.Now;
                newPurchase.UserGuid = model.UserGuid;
                newPurchase.CustomerEmail = model.CustomerEmail;
                newPurchase.CustomerReferenceId = model.CustomerReferenceId;
                newPurchase.OriginatingSiteOrderId = model.OriginatingSiteOrderId;
                newPurchase.IsRedFraudChecked = model.IsRedFraudChecked;
                newPurchase.CustomerIPAddress = model.CustomerIPAddress;
                newPurchase.UseFuelPerks = model.UseFuelPerks;
                newPurchase.PreviousPurchaseReferenceId = model.PreviousPurchaseReferenceId;
                newPurchase.TimeSlot = model.TimeSlot;
                // IsDeliveryOption overrides IsDelivery when present; for example,
                // IsDeliveryOption=false with IsDelivery=true gives a non-delivery purchase.
                newPurchase.IsDelivery = model.IsDeliveryOption.HasValue ? model.IsDeliveryOption.Value : model.IsDelivery;

                if (newPurchase.IsDelivery)
                {
                    // The delivery address is copied from the shipping fields even when
                    // ShippingAddress was set to null above. With no ShippingAddress object at
                    // all, every field is "".
                    newPurchase.DeliveryAddress = new CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.PaymentAddress
                    {
                        FirstName = model.ShippingAddress != null ? model.ShippingAddress.FirstName : "",
                        LastName = model.ShippingAddress != null ? model.ShippingAddress.LastName : "",
                        LineOne = model.ShippingAddress != null ? model.ShippingAddress.LineOne : "",
                        LineTwo = model.ShippingAddress != null ? model.ShippingAddress.LineTwo : "",
                        City = model.ShippingAddress != null ? model.ShippingAddress.City : "",
                        State = model.ShippingAddress != null ? model.ShippingAddress.State : "",
                        ZipCode = model.ShippingAddress != null ? model.ShippingAddress.ZipCode : "",
                        Phone = model.ShippingAddress != null ? model.ShippingAddress.Phone : ""
                    };
                }

                // The single purchase is sent as a one-element list, and the returned PurchaseKey
                // identifies it from here on.
                ExternalPurchaseResponse response = ServiceHelper.SaveMultipleExternalPurchase(new List<CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.Purchase>() { newPurchase });

                if (model.IsResubmit != null)
                {
                    if (model.IsResubmit.Value)
                    {
                        ServiceHelper.PaymentResubmitTest(response.PurchaseKey);
                        return RedirectToAction("B2cLogin", "Login", new { pToken = response.PurchaseKey, integrated = true, isResubmission = true });
                    }
                }

                string url = Request.Url.Scheme + "://" + Request.Url.Authority.TrimEnd('/') + "/";

                string redir = url + "integrated/" + response.PurchaseKey;

                return Json(redir);

            }
            catch (Exception ex)
            {
                _log.Error("iframe POST failure", ex);

                CookieService cookie = new CookieService(ControllerContext.HttpContext);
                string originatingSite = cookie.OriginatingSiteCookie;
                return Error(new ErrorViewModel(originatingSite, ex));
            }
        }

        [Route("flush")]
        public ActionResult FlushLogBuffers()
        {
            // Only buffering appenders hold events in memory; flushing them writes any pending log
            // entries out now, and other appenders are skipped.
            foreach (IAppender appender in LogManager.GetRepository().GetAppenders())
            {
                BufferingAppenderSkeleton buffered = appender as BufferingAppenderSkeleton;
                if (buffered != null)
                    buffered.Flush();
            }

            // The empty body only confirms the flush ran.
            return Content("");
        }

        #endregion
    }
}
