/*
 * Handles the reward-points opt-in step before payment confirmation. Submit looks up the purchase
 * reference id stored in the session under the model's token and records acceptance or decline
 * through ServiceHelper. It then hands the model to the base class's PaymentConfirmation. Success
 * renders the shared Payment success view after setting frame options, and errors go to
 * IntegratedError with an empty originating site.
 */
using System;
using System.Web;
using System.Web.Mvc;
using CydaVio.Applications.Dcom.Account.AuthorizationUtil;
using CydaVio.Applications.Payment.Web.Models;
using CydaVio.Applications.Payment.Web.Shared;
using CydaVio.Enterprise.Cryptography;
using Newtonsoft.Json;

namespace CydaVio.Applications.Payment.Web.Controllers
{
    public class PremiumPaybackController : BasePaymentController
    {
        protected static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(PremiumPaybackController));

        // The route selects this action itself: by name alone, ErrorController's [HttpGet] Index wins.
        [Route("PremiumPayback")]
        public ActionResult Index()
        {
            return View();
        }

        [HttpPost]
        [Route("premiumpayback/submit/")]
        public ActionResult Submit(IntegratedViewModel model)
        {
            try
            {
                // The session maps each token to its reference id; if no entry exists, ToString
                // throws and the catch shows the integrated error.
                string refId = Session[model.TokenNoEscapes].ToString();

                if (model.FisPremiumPaybackCustomerOptIn)
                {
                    ServiceHelper.UpdatePaymentAcceptRewardPoints(refId);
                }
                else
                {
                    ServiceHelper.UpdatePaymentDeclinedRewardPoints(refId);
                }

                _log.InfoFormat("[{0}] premium payback - about to redirect to payment confirmation;", refId);
                // The reward choice is saved before confirmation, so a confirmation failure leaves
                // the choice recorded.
                return PaymentConfirmation(model,_log);

            }
            catch (Exception e)
            {
                _log.Error($"[{model.TokenNoEscapes}] Premium payback submit error: {e}");

                return IntegratedError(new ErrorViewModel("", e));
            }
        }

        [HttpGet]
        [Route("success")]
        public ActionResult Success()
        {
            try
            {
                SetXFrameOptions();

                return View("../Payment/Success");
            }
            catch(Exception e)
            {
                return IntegratedError(new ErrorViewModel("", e));
            }
        }
    }
}
