/*
 * Starts checkout for a purchase token by loading the temporary purchase and deciding who is
 * paying. If the purchase has no user GUID, the session is marked as guest checkout. Otherwise the
 * signed-in identity's user-GUID claim must equal the purchase's GUID, and anything else goes to
 * B2cLogin. B2cLogin optionally signs the user out, then issues an OWIN authentication challenge
 * that carries the token and flags. On success the user goes to Payment/SavedCards with the same
 * token; on failure the error view uses the originating site saved in the cookie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using CydaVio.Applications.Dcom.Account.AuthorizationUtil;
using CydaVio.Applications.Payment.Web.Models;
using CydaVio.Applications.Payment.Web.Shared;
using CydaVio.Business.DigitalCommerce.Common.Models;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Newtonsoft.Json;

namespace CydaVio.Applications.Payment.Web.Controllers
{
    [RoutePrefix("login")]
    public class LoginController : ErrorController
    {
        protected static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(LoginController));

        #region Get Action Method(s)

        /// <summary>
        /// Two routes bind id from the path (/login/abc) or, for bare /login, from the query
        /// string, which is how PurchaseController's redirect to login?id=... arrives.
        /// </summary>
        [HttpGet]
        // GET: Login
        [Route("{id}")]
        [Route]
        public ActionResult Login(string id)
        {

            try
            {
                Purchase purchase = ServiceHelper.GetTemporaryPurchase(id);
                _log.Info($"[{purchase.ReferenceId}] Login method - purchase loaded");

                #region Setup common session variables
                // The originating site goes into a cookie, not the session, so it survives the
                // Session.Clear below and the catch can still read it.
                CookieService cookies = new CookieService(ControllerContext.HttpContext);
                cookies.OriginatingSiteCookie = purchase.OriginatingSite;
                Session.Clear();
                #endregion
                
                //Guest Checkout
                if (string.IsNullOrEmpty(purchase.UserGuid))
                {
                    Session[SessionKeys.UserGUID] = Guid.Empty.ToString();
                    Session[SessionKeys.IsGuestCheckout] = true;
                    _log.Info($"[{purchase.ReferenceId}] Guest checkout used");
                }
                else
                {
                    // This runs in the background and is not awaited, so the redirect does not
                    // wait for it and its exceptions never reach the catch below.
                    Task.Run(delegate {
                        ServiceHelper.CacheFraudData(purchase.UserGuid);
                    }).ConfigureAwait(false);
                    
                    string b2cUserGuid = null;

                    #region Load Claims from cookie and add to session
                    if (Request.IsAuthenticated)
                    {
                        // Guid.Parse then ToString normalises the claim: "ABCDEF01-…" becomes
                        // lowercase hyphenated, so purchase.UserGuid must use that exact form to
                        // match. A missing claim or non-GUID value throws and ends in the catch.
                        b2cUserGuid = Guid.Parse(HttpContext.GetOwinContext().Authentication.User.FindFirst(Globals.UserGuidProperty).Value).ToString();

                        if (string.IsNullOrEmpty(b2cUserGuid) || purchase.UserGuid != b2cUserGuid)
                        {
                            Session.Clear(); // Hard clear for session
                            Session.Abandon();
                                // Clear cookies and try again. This should happen if multiple users sharing same PC
                            HttpContext.GetOwinContext().Authentication.SignOut(new string[]
                                {CookieAuthenticationDefaults.AuthenticationType});

                            // B2cLogin with integrated=false starts a fresh challenge, now without
                            // the previous user's cookie.
                            return RedirectToAction("B2cLogin", "Login", new {pToken = id, integrated = false});
                        }
                    }
                    else
                    {
                        return RedirectToAction("B2cLogin", "Login", new {pToken = id, integrated = false});
                    }
                    #endregion

                    Session[SessionKeys.UserGUID] = b2cUserGuid;
                    _log.Info($"[{purchase.ReferenceId}] login successful for user: {b2cUserGuid}");
                }

                // Guest and matched signed-in users both end here.
                return RedirectToAction("SavedCards", "Payment", new { token = id });
            }
            catch (Exception ex)
            {
                if(ex.Message.Contains("Failed retrieving purchase"))
                {
                    _log.Error("LoginController Login GET purchase retrieval failure for token: " + id, ex);
                }
                else
                {
                    _log.Error("LoginController Login GET for token: " + id, ex);
                }

                // The purchase is scoped to the try block and may never have loaded, so the site
                // comes from the cookie set earlier.
                CookieService cookie = new CookieService(ControllerContext.HttpContext);
                string originatingSite = cookie.OriginatingSiteCookie;
                return Error(new ErrorViewModel(originatingSite, ex));
            }
        }

        #endregion

        #region Custom Action Methods

        [Route("B2cLogin/{pToken}/{integrated}/{isResubmission?}")]
        public void B2cLogin(string pToken, bool integrated, bool isResubmission = false)
        {
            // On resubmission the session and auth cookie are dropped first, so the challenge
            // below asks for a fresh sign-in instead of reusing the current one.
            if (isResubmission)
            {
                Session.Clear();
                Session.Abandon();

                _log.Info("B2c about to sign user out: " + pToken);

                HttpContext.GetOwinContext().Authentication.SignOut(new string[] {CookieAuthenticationDefaults.AuthenticationType});
            }

            //B2c authentication login process
            HttpContext.GetOwinContext().Set("Policy", Globals.DefaultPolicy);
            // The token and both flags travel in the AuthenticationProperties, so they come back
            // with the authentication result; bools are stored as "True"/"False".
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add(Globals.PurchaseTokenKey, pToken);
            properties.Add(Globals.IsIntegratedKey, integrated.ToString());
            properties.Add(Globals.IsResubmissionKey, isResubmission.ToString());

            IAuthenticationManager authenticationManager = HttpContext.GetOwinContext().Authentication;

            _log.Info("B2c about challenge Auth: " + pToken);

            // The action returns nothing; the response comes from the authentication middleware
            // acting on this challenge.
            authenticationManager.Challenge(new AuthenticationProperties(properties)
            {
                RedirectUri = Globals.RedirectUri
            });
        }

        #endregion
    }
}
