/*
 * Premium payback page model: BasePaymentViewModel plus an opt-in message string, with a config
 * hook override that leaves all base settings as they are.
 */
using System.Collections.Generic;
using System.Web;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using PaymentModels = CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

namespace CydaVio.Applications.Payment.Web.Models
{
    public class PremiumPaybackViewModel : BasePaymentViewModel
    {
        public PremiumPaybackViewModel() { }
        public PremiumPaybackViewModel(string ReferenceId, PaymentModels.Payment payment)
        {
        }
        public string FisOptInMessage { get; set; }
        protected override void SetConfigProperties(List<Purchase> purchases)
        {
        }
    }
}
