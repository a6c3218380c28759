using CydaVio.Business.DigitalCommerce.PaymentModels.Models.ACH;

namespace CydaVio.Applications.Payment.Web.Models
{
    /// <summary>
    /// The shopper's My Perks Pay enrollment, as the payment methods service returns it.
    /// </summary>
    public class MyPerksModel : Enrollment
    {
    }
}
