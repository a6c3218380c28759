/*
 * Holds a success flag, a message text and a SNAP balance that may be absent.
 */
namespace CydaVio.Applications.Payment.Web.Models
{
    public class PaymentSaveResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public decimal? SNAPBalance { get; set; }
    }
}
