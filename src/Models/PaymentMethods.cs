using System.Collections.Generic;
using CydaVio.Business.BlackHawk.Common;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

namespace CydaVio.Applications.Payment.Web.Models
{
    /// <summary>
    /// Every stored way to pay of one user, loaded in one call to the payment methods service.
    /// </summary>
    public class PaymentMethods
    {
        public List<SavedCard> Cards { get; set; }

        public List<GiftCardAccount> Giftcards { get; set; }

        public SavedCard SavedSNAPCard { get; set; }

        public MyPerksModel MyPerksEnrollment { get; set; }
    }
}
