// Stand-in for the maker's gift card (BlackHawk) library: the wallet types that the site and the
// back-end stand-in exchange as JSON, with only the members that the site uses.
namespace CydaVio.Business.BlackHawk.Common
{
    public class GiftCardAccount
    {
        public CardDetails CardDetails { get; set; }
        public ProductLine ProductLine { get; set; }
    }

    public class CardDetails
    {
        public int WalletId { get; set; }
        public string Number { get; set; }
        public decimal? Balance { get; set; }
    }

    public class ProductLine
    {
        public string Image { get; set; }
    }
}

namespace CydaVio.Business.BlackHawk.Requests
{
    public class ManageWalletRequest
    {
        public string ProductLineId { get; set; }
        public string AccountNumber { get; set; }
        public string PIN { get; set; }
    }
}

namespace CydaVio.Business.BlackHawk.Responses
{
    using CydaVio.Business.BlackHawk.Common;

    public class AddCardResponse
    {
        public bool IsAdded { get; set; }
        public GiftCardAccount GiftCardAccount { get; set; }
    }

    public class DeleteCardResponse
    {
        public bool IsDeleted { get; set; }
    }
}
