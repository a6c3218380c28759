namespace CydaVio.Applications.Payment.Web.Models
{
    public class SavePaymentResponse
    {
        public bool Success { get; set; }

        public string ResponseMessage { get; set; }
    }
}
