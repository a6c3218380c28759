/*
 * Plain property holder for an eProtect wrapper type and its GE transaction, order, transaction
 * and pay page ids.
 */
namespace CydaVio.Applications.Payment.Web.Models
{
    public class EProtectWrapperModel
    {
        public EProtectWrapperType WrapperType { get; set; }
        public string EProtectGETransactionId { get; set; }
        public string EProtectOrderId { get; set; }
        public string EProtectTransactionId { get; set; }
        public string EProtectPayPageId { get; set; }
    }
}
