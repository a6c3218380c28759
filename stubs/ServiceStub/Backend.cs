// Stand-in for the back-end services' own logic: purchases, keys, payments, saved cards, gift card
// wallets, SNAP cards, perks and My Perks Pay, held in memory and seeded from seed/*.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CydaVio.Business.BlackHawk.Common;
using CydaVio.Business.DigitalCommerce.Common.Models.Locations;
using CydaVio.Business.DigitalCommerce.Common.Models.Perks;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

public class SeedUser
{
    public string UserGuid { get; set; }
    public string Email { get; set; }
    public bool IsTeamMember { get; set; }
    public List<SavedCard> SavedCards { get; set; } = new();
    public List<int> Wallet { get; set; } = new();
    public string SnapCardReferenceId { get; set; }
    public PerksResponse Perks { get; set; }
    public MyPerksSeed MyPerks { get; set; }
}

public class MyPerksSeed
{
    public int? StatusCode { get; set; }
    public string ConsumerId { get; set; }
    public string Pin { get; set; }
}

public class GiftCardSeed
{
    public int WalletId { get; set; }
    public string Number { get; set; }
    public string Pin { get; set; }
    public decimal Balance { get; set; }
    public string Image { get; set; }
}

public class SnapCardSeed
{
    public string CardReferenceId { get; set; }
    public string Token { get; set; }
    public string Number { get; set; }
    public string Pin { get; set; }
    public decimal Balance { get; set; }
}

public class CardsSeed
{
    public List<GiftCardSeed> GiftCards { get; set; }
    public List<SnapCardSeed> SnapCards { get; set; }
}

public class OrderSeed
{
    public long georderId { get; set; }
    public string orderRefId { get; set; }
    public string phone { get; set; }
    public string fulfillmentMethod { get; set; }
    public DateTimeOffset timeSlotStart { get; set; }
    public DateTimeOffset timeSlotEnd { get; set; }
}

public class StoreSeed : LocationModel
{
    public int StoreNumber { get; set; }
}

public class PaymentResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public decimal? SNAPBalance { get; set; }
}

public class Backend
{
    public const string InvalidToken = "Invalid or used token";
    public const string PremiumPaybackOffer = "Opt in to Premium Payback and earn bonus Perks points on this order.";

    private readonly object _lock = new();
    private readonly Dictionary<string, Purchase> _purchases = new();
    private readonly Dictionary<string, List<string>> _keys = new();
    private readonly Dictionary<string, string> _payPalPayments = new();
    private readonly Dictionary<string, SeedUser> _users;
    private readonly List<GiftCardSeed> _giftCards;
    private readonly List<SnapCardSeed> _snapCards;
    private readonly HashSet<string> _snapEligibleSkus;
    private readonly string _mppPrivateKey;
    private int _nextPurchaseId = 1, _nextPaymentId = 1;

    public Backend(string seedFolder)
    {
        T Read<T>(string file) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(seedFolder, file)));
        _users = Read<List<SeedUser>>("users.json").ToDictionary(u => u.UserGuid, StringComparer.OrdinalIgnoreCase);
        var cards = Read<CardsSeed>("cards.json");
        _giftCards = cards.GiftCards;
        _snapCards = cards.SnapCards;
        _snapEligibleSkus = Read<Dictionary<string, List<string>>>("products.json")["SnapEligibleSkus"].ToHashSet();
        Stores = Read<List<StoreSeed>>("stores.json");
        Orders = Read<List<OrderSeed>>("orders.json");
        Settings = Read<Dictionary<string, string>>("settings.json");
        _mppPrivateKey = File.ReadAllText(Path.Combine(seedFolder, "mpp-private-key.xml"));
    }

    public List<StoreSeed> Stores { get; }
    public List<OrderSeed> Orders { get; }
    public Dictionary<string, string> Settings { get; }

    public T Locked<T>(Func<T> action)
    {
        lock (_lock)
        {
            return action();
        }
    }

    private static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>A seeded user, by e-mail address or user GUID; null when the seed doesn't know one.</summary>
    public SeedUser FindUser(string emailOrGuid) =>
        _users.Values.FirstOrDefault(u => u.Email != null && (string.Equals(u.Email, emailOrGuid, StringComparison.OrdinalIgnoreCase) || string.Equals(u.UserGuid, emailOrGuid, StringComparison.OrdinalIgnoreCase)));

    /// <summary>A user that the seed doesn't know starts with no stored ways to pay.</summary>
    public SeedUser User(string userGuid)
    {
        if (!_users.TryGetValue(userGuid, out var user))
        {
            user = _users[userGuid] = new SeedUser { UserGuid = userGuid };
        }
        return user;
    }

    /// <summary>The purchase's user; null for a guest purchase.</summary>
    private SeedUser OwnerOf(Purchase purchase) => string.IsNullOrEmpty(purchase?.UserGuid) ? null : User(purchase.UserGuid);

    /// <summary>The first six and last four digits, with the ones between starred.</summary>
    private static string Mask(string number) => number.Substring(0, 6) + new string('*', number.Length - 10) + number.Substring(number.Length - 4);

    #region Purchases and keys

    /// <summary>Purchases saved together are linked and share one key.</summary>
    public (string Key, List<string> References) SavePurchases(List<Purchase> purchases)
    {
        string key = NewKey();
        var references = new List<string>();
        foreach (var purchase in purchases)
        {
            purchase.Id = _nextPurchaseId++;
            purchase.ReferenceId = Guid.NewGuid().ToString();
            purchase.Status = 0;
            purchase.Payments = new List<Payment>();
            var user = OwnerOf(purchase);
            purchase.IsTeamMember = user?.IsTeamMember ?? false;
            purchase.SavedSNAPCardCount = user?.SnapCardReferenceId != null ? 1 : 0;
            purchase.SNAPEligibleAmount = SnapEligibleAmount(purchase.PurchaseItems);
            purchase.PPBEligibleAmount = purchase.TotalAmount - (purchase.SNAPEligibleAmount ?? 0);
            if (!string.IsNullOrEmpty(purchase.PreviousPurchaseReferenceId) && _purchases.TryGetValue(purchase.PreviousPurchaseReferenceId, out var previous))
            {
                purchase.ExistingSNAPAmount = previous.Payments.Where(p => p.Type == TenderTypes.EBTSYB && p.Status != PaymentStatus.Cancelled).Sum(p => p.Amount);
            }
            _purchases[purchase.ReferenceId] = purchase;
            references.Add(purchase.ReferenceId);
        }
        _keys[key] = references;
        return (key, references);
    }

    private decimal SnapEligibleAmount(string purchaseItems)
    {
        if (string.IsNullOrEmpty(purchaseItems))
        {
            return 0;
        }
        decimal amount = 0;
        foreach (var item in JsonDocument.Parse(purchaseItems).RootElement.EnumerateArray())
        {
            if (_snapEligibleSkus.Contains(item.GetProperty("SKU").GetString()))
            {
                amount += decimal.Parse(item.GetProperty("Price").GetString(), System.Globalization.CultureInfo.InvariantCulture) * item.GetProperty("Quantity").GetDecimal();
            }
        }
        return amount;
    }

    /// <summary>
    /// The first purchase of a key, or null when the key is unknown or its purchase is already paid.
    /// A failed payment is paid again only through a resubmission.
    /// </summary>
    public Purchase ByKey(string key, bool isResubmit = false)
    {
        if (key == null || !_keys.TryGetValue(key, out var references))
        {
            return null;
        }
        var purchase = _purchases[references[0]];
        bool used = purchase.Status == PurchaseStatus.PendingPayment || (purchase.Status == PurchaseStatus.FailedPayment && !isResubmit);
        return used ? null : purchase;
    }

    public Purchase ByReference(string referenceId) => _purchases.GetValueOrDefault(referenceId);

    public List<Purchase> Linked(string referenceId) =>
        _keys.Values.FirstOrDefault(refs => refs.Contains(referenceId))?.Select(r => _purchases[r]).ToList();

    public List<Purchase> ByKeyAll(string key) => _keys.TryGetValue(key, out var refs) ? refs.Select(r => _purchases[r]).ToList() : null;

    public Payment PaymentById(int id) => _purchases.Values.SelectMany(p => p.Payments).FirstOrDefault(p => p.Id == id);

    #endregion

    #region Payments

    /// <summary>
    /// Saves the payments on their purchase when each tender's own data allows it, or none of them.
    /// A tender pays with the card (saved card or gift card) that the path names, or else the one
    /// that it names itself.
    /// </summary>
    public PaymentResult SavePayments(List<Payment> payments, string cardReferenceId = null)
    {
        string CardOf(Payment p) => string.IsNullOrEmpty(cardReferenceId) ? p.CardReferenceId : cardReferenceId;
        var results = payments.Select(p => Check(p, CardOf(p))).ToList();
        var failed = results.FirstOrDefault(r => !r.Success);
        if (failed != null)
        {
            return failed;
        }
        foreach (var payment in payments)
        {
            Apply(payment, CardOf(payment));
        }
        return new PaymentResult { Success = true, Message = payments.Any(p => p.FisLoyaltyEligible) ? PremiumPaybackOffer : null };
    }

    private PaymentResult Check(Payment payment, string cardReferenceId)
    {
        var purchase = payment.Purchase == null ? null : ByReference(payment.Purchase.ReferenceId);
        if (purchase == null)
        {
            return new PaymentResult { Message = "Unknown purchase" };
        }
        var user = OwnerOf(purchase) ?? new SeedUser();
        bool ok;
        switch (payment.Type)
        {
            case TenderTypes.CreditCard:
            case TenderTypes.CreditCardAuth:
            case TenderTypes.ApplePay:
            case TenderTypes.ApplePayOnly:
                var saved = string.IsNullOrEmpty(cardReferenceId) ? null : user.SavedCards.FirstOrDefault(c => c.CardReferenceId == cardReferenceId);
                ok = saved != null ? saved.IsValid() : Luhn(payment.AccountNumber) && NotExpired(payment.ExpirationMonth, payment.ExpirationYear);
                break;
            case TenderTypes.GiftCard:
                ok = int.TryParse(cardReferenceId, out int walletId) && user.Wallet.Contains(walletId)
                    && _giftCards.First(g => g.WalletId == walletId).Balance > 0;
                break;
            case TenderTypes.PayPalOnly:
                ok = payment.AccountNumber != null && _payPalPayments.GetValueOrDefault(payment.AccountNumber) == purchase.ReferenceId
                    && !string.IsNullOrEmpty(JsonDocument.Parse(payment.ThirdPartyData ?? "{}").RootElement.GetProperty("PayerId").GetString());
                break;
            case TenderTypes.MasterPassOnly:
                ok = !string.IsNullOrEmpty(payment.ThirdPartyData);
                break;
            case TenderTypes.EBTSYB:
                var snap = SnapCard(payment.EProtectSNAPTransactionId, user);
                if (snap == null || snap.Pin != payment.EProtectSNAPPinToken)
                {
                    return new PaymentResult { Message = snap == null ? "014" : "012" };
                }
                if (snap.Balance < payment.Amount)
                {
                    return new PaymentResult { Message = "039", SNAPBalance = snap.Balance };
                }
                ok = true;
                break;
            case TenderTypes.MyPerksPayDirectPay:
                ok = user.MyPerks != null && user.MyPerks.StatusCode == 1 && user.MyPerks.ConsumerId == payment.AccountNumber
                    && DecryptPin(payment.MyPerksEncryptedPin) == user.MyPerks.Pin;
                break;
            default:
                ok = false;
                break;
        }
        return new PaymentResult { Success = ok, Message = ok ? null : "Declined" };
    }

    private void Apply(Payment payment, string cardReferenceId)
    {
        var purchase = ByReference(payment.Purchase.ReferenceId);
        var user = OwnerOf(purchase);
        if (payment.Type != TenderTypes.GiftCard && payment.Type != TenderTypes.EBTSYB)
        {
            // The other tender pays what the purchase's gift cards and SNAP payments leave.
            payment.Amount = Math.Max(0, Math.Min(payment.Amount, purchase.TotalAmount - purchase.Payments.Where(p => p.Status != PaymentStatus.Cancelled
                && (p.Type == TenderTypes.GiftCard || p.Type == TenderTypes.EBTSYB)).Sum(p => p.Amount)));
        }
        if (payment.Type == TenderTypes.GiftCard)
        {
            var giftCard = _giftCards.First(g => g.WalletId == int.Parse(cardReferenceId));
            payment.Amount = Math.Min(payment.Amount, giftCard.Balance);
            giftCard.Balance -= payment.Amount;
        }
        else if (payment.Type == TenderTypes.EBTSYB)
        {
            SnapCard(payment.EProtectSNAPTransactionId, user).Balance -= payment.Amount;
        }
        if (payment.SaveCreditCard && string.IsNullOrEmpty(cardReferenceId) && user != null && payment.AccountNumber?.Length >= 10)
        {
            user.SavedCards.Add(new SavedCard
            {
                CardReferenceId = "card-" + Guid.NewGuid().ToString("N").Substring(0, 12),
                CreditCardNumberMasked = Mask(payment.AccountNumber),
                CardType = CreditCard.GetCardType(payment.AccountNumber),
                ExpirationMonth = payment.ExpirationMonth,
                ExpirationYear = payment.ExpirationYear,
            });
        }
        payment.Id = _nextPaymentId++;
        payment.CardReferenceId = cardReferenceId;
        payment.AccountNumber = payment.AccountNumber?.Length > 4 ? payment.AccountNumber.Substring(payment.AccountNumber.Length - 4) : payment.AccountNumber;
        payment.SecurityCode = null;
        payment.MyPerksEncryptedPin = null;
        payment.Purchase = null;
        purchase.Payments.Add(payment);
    }

    public static bool Luhn(string number)
    {
        number = (number ?? "").Replace(" ", "").Replace("-", "");
        if (number.Length < 12 || !number.All(char.IsDigit))
        {
            return false;
        }
        int sum = 0;
        for (int i = 0; i < number.Length; i++)
        {
            int digit = number[number.Length - 1 - i] - '0';
            if (i % 2 == 1)
            {
                digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
            }
            sum += digit;
        }
        return sum % 10 == 0;
    }

    private static bool NotExpired(int month, int year) =>
        month >= 1 && month <= 12 && year >= 1 && new DateTime(year, month, 1).AddMonths(1) > DateTime.Now;

    /// <summary>A SNAP card entered on the page comes as its eProtect token; otherwise the user's saved card.</summary>
    public SnapCardSeed SnapCard(string token, SeedUser user) => string.IsNullOrEmpty(token)
        ? _snapCards.FirstOrDefault(s => s.CardReferenceId == user?.SnapCardReferenceId)
        : _snapCards.FirstOrDefault(s => s.Token == token);

    /// <summary>The balance of a SNAP card entered on the page or saved by the purchase's user, behind its PIN.</summary>
    public EBTBalanceCheckResponse BalanceInquiry(EBTBalanceCheck check)
    {
        var purchase = ByReference(check.PurchaseReferenceId);
        var user = OwnerOf(purchase);
        var snap = purchase == null ? null : SnapCard(check.EProtectSNAPTransactionId, user);
        if (snap == null || (string.IsNullOrEmpty(check.EProtectSNAPTransactionId) && snap.CardReferenceId != check.CardReferenceId))
        {
            return new EBTBalanceCheckResponse { ResponseCode = "014" };
        }
        return snap.Pin == check.EProtectSNAPPinToken
            ? new EBTBalanceCheckResponse { ResponseCode = "000", Balance = snap.Balance }
            : new EBTBalanceCheckResponse { ResponseCode = "012" };
    }

    public SavedCard SavedSnapCard(SeedUser user)
    {
        var snap = SnapCard(null, user);
        return snap == null ? null : new SavedCard { CardReferenceId = snap.CardReferenceId, CreditCardNumberMasked = Mask(snap.Number), CardType = CardTypes.EBT, ExpirationMonth = 10, ExpirationYear = 2030 };
    }

    private string DecryptPin(string encryptedPin)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(_mppPrivateKey);
            return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(encryptedPin), RSAEncryptionPadding.OaepSHA1));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string CreatePayPalPayment(string referenceId)
    {
        string id = "PAYID-" + NewKey().ToUpperInvariant();
        _payPalPayments[id] = referenceId;
        return id;
    }

    /// <summary>Gives back SNAP funds of an edited order to the card that paid the previous purchase.</summary>
    public bool SnapRefund(string referenceId, decimal amount)
    {
        var purchase = ByReference(referenceId);
        if (purchase?.ExistingSNAPAmount == null || amount <= 0 || amount > purchase.ExistingSNAPAmount)
        {
            return false;
        }
        var previous = ByReference(purchase.PreviousPurchaseReferenceId);
        var snapPayment = previous.Payments.Last(p => p.Type == TenderTypes.EBTSYB && p.Status != PaymentStatus.Cancelled);
        var user = OwnerOf(previous);
        SnapCard(snapPayment.EProtectSNAPTransactionId, user).Balance += amount;
        purchase.ExistingSNAPAmount -= amount;
        return true;
    }

    #endregion

    #region Gift card wallet

    public GiftCardAccount Account(GiftCardSeed card) => new()
    {
        CardDetails = new CardDetails { WalletId = card.WalletId, Number = card.Number, Balance = card.Balance },
        ProductLine = new ProductLine { Image = card.Image },
    };

    public List<GiftCardAccount> Wallet(SeedUser user) => user.Wallet.Select(id => Account(_giftCards.First(g => g.WalletId == id))).ToList();

    /// <summary>A card joins the wallet when its number and PIN match a card that exists.</summary>
    public GiftCardAccount AddToWallet(SeedUser user, string number, string pin)
    {
        var card = _giftCards.FirstOrDefault(g => g.Number == number && g.Pin == pin);
        if (card == null || user.Wallet.Contains(card.WalletId))
        {
            return null;
        }
        user.Wallet.Add(card.WalletId);
        return Account(card);
    }

    #endregion
}
