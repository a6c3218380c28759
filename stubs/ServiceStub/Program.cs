// Stand-in for the back-end services that the site calls and that can't be had here: the payment
// web API (/api/), the external purchase API (/external/), the store API (/stores/) and the order
// adapter (/orders/), and the sign-in service (/b2c/, see SignIn.cs). It answers the verbs, paths and bodies that the site's ServiceHelper and
// ConfigSettings send, from the in-memory state of Backend. Listens where --urls says (127.0.0.1).
using System.Text.RegularExpressions;
using CydaVio.Business.BlackHawk.Common;
using CydaVio.Business.BlackHawk.Requests;
using CydaVio.Business.BlackHawk.Responses;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var backend = new Backend(Path.Combine(builder.Environment.ContentRootPath, "seed"));

// The site joins its base URIs and paths with doubled slashes; they name the same resource.
app.Use((context, next) =>
{
    context.Request.Path = new PathString(Regex.Replace(context.Request.Path.Value ?? "/", "/{2,}", "/"));
    return next();
});
app.UseRouting();

IResult Specific(object value) => Results.Json(new { results = value });
IResult Fail(int status, string message) => Results.Text(message, statusCode: status);
IResult PurchaseAnswer(Purchase purchase) => purchase == null ? Fail(400, Backend.InvalidToken) : Specific(purchase);
IResult Saved(PaymentResult result) => Results.Json(result);
// The purchase lookups by key receive the key URL-encoded once more than the query string decodes.
string KeyOf(string k) => k == null ? null : Uri.UnescapeDataString(k);
IResult Update(Func<bool> change) => backend.Locked(change) ? Results.Ok() : Fail(404, "Not found");

var api = app.MapGroup("/api");

// Purchases and keys
app.MapPost("/external/externalpurchase/multiple", (List<Purchase> purchases) => backend.Locked(() =>
{
    var saved = backend.SavePurchases(purchases);
    return Results.Json(new ExternalPurchaseResponse { PurchaseKey = saved.Key, PurchaseReferenceIds = saved.References });
}));
api.MapPost("/purchase/multiple", (List<Purchase> purchases) => backend.Locked(() =>
{
    var saved = backend.SavePurchases(purchases);
    return Specific(new Key { Value = saved.Key, ReferenceId = Guid.Parse(saved.References[0]) });
}));
api.MapGet("/purchase/", (string k) => backend.Locked(() => PurchaseAnswer(backend.ByKey(KeyOf(k)))));
api.MapGet("/key/purchase/", (string k) => backend.Locked(() => PurchaseAnswer(backend.ByKey(KeyOf(k)))));
api.MapGet("/purchase/timeout", (string k, bool loadSNAP, bool isResubmit) => backend.Locked(() =>
{
    var purchase = backend.ByKey(KeyOf(k), isResubmit);
    if (purchase == null || loadSNAP)
    {
        return PurchaseAnswer(purchase);
    }
    var withoutSnap = System.Text.Json.JsonSerializer.Deserialize<Purchase>(System.Text.Json.JsonSerializer.Serialize(purchase));
    withoutSnap.SNAPEligibleAmount = null;
    withoutSnap.SavedSNAPCardCount = 0;
    return Specific(withoutSnap);
}));
api.MapGet("/purchase/reference/{referenceId}", (string referenceId) => backend.Locked(() =>
    backend.ByReference(referenceId) is Purchase purchase ? Specific(purchase) : Fail(404, "No purchase " + referenceId)));
api.MapGet("/purchase/reference/multiple/{referenceId}", (string referenceId) => backend.Locked(() =>
    backend.Linked(referenceId) is List<Purchase> purchases ? Specific(purchases) : Fail(404, "No purchase " + referenceId)));
api.MapPut("/purchase/{referenceId}/status/{status}", (string referenceId, PurchaseStatus status) =>
    Update(() => backend.ByReference(referenceId) is Purchase p && (p.Status = status) == status));
api.MapPut("/purchase/{referenceId}/ip", (string referenceId, [Microsoft.AspNetCore.Mvc.FromBody] string ipAddress) =>
    Update(() => backend.ByReference(referenceId) is Purchase p && (p.CustomerIPAddress = ipAddress) == ipAddress));
api.MapPut("/purchase/{referenceId}/fuelperks/{setting}", (string referenceId, bool setting) =>
    Update(() => backend.ByReference(referenceId) is Purchase p && (p.UseFuelPerks = setting) == setting));
// The resubmission test mark: the key's purchases become failed payments, to be paid again.
api.MapGet("/purchase/resubmitTest/{key}", (string key) => Update(() =>
{
    var purchases = backend.ByKeyAll(key);
    purchases?.ForEach(p => p.Status = PurchaseStatus.FailedPayment);
    return purchases != null;
}));
api.MapPost("/purchase/snaprefund/", (EBTRefundRequest refund) => Update(() => backend.SnapRefund(refund.PurchaseReferenceId, refund.Amount)));
api.MapGet("/purchase/perks/{userGuid}", (string userGuid) => backend.Locked(() =>
    backend.User(userGuid).Perks is { } perks ? Specific(perks) : Fail(404, "No perks for " + userGuid)));
api.MapGet("/ConfigManager/1", () => Results.Json(backend.Settings));

// Payments
api.MapPost("/payment/", (Payment payment, bool skipRed) => backend.Locked(() => Saved(backend.SavePayments(new List<Payment> { payment }))));
api.MapPost("/payment/card/{cardReferenceId}", (string cardReferenceId, Payment payment, bool skipRed) =>
    backend.Locked(() => Saved(backend.SavePayments(new List<Payment> { payment }, cardReferenceId))));
api.MapPost("/payment/SaveAllPayments", (PaymentsAndPurchase all) => backend.Locked(() =>
{
    all.Payments.ForEach(p => p.Purchase = all.Purchase);
    return Saved(backend.SavePayments(all.Payments));
}));
api.MapPut("/payment/{paymentId:int}/status/{status}", (int paymentId, PaymentStatus status) =>
    Update(() => backend.PaymentById(paymentId) is Payment p && (p.Status = status) == status));
api.MapPut("/payment/acceptReward/{referenceId}", (string referenceId) => Update(() => backend.ByReference(referenceId) is Purchase p
    && p.Payments.Where(x => x.FisLoyaltyEligible).All(x => x.FISCustomerOptIN = true)));
api.MapPut("/payment/declineReward/{referenceId}", (string referenceId) => Update(() => backend.ByReference(referenceId) is Purchase p
    && p.Payments.Where(x => x.FisLoyaltyEligible).All(x => !(x.FisLoyaltyEligible = x.FISCustomerOptIN = false))));
api.MapPost("/payment/cachedataforuser/{userGuid}", (string userGuid) => Results.Ok());
api.MapPost("/payment/ebtbalanceinquiry/", (EBTBalanceCheck check) => Specific(backend.Locked(() => backend.BalanceInquiry(check))));
api.MapPost("/paypal/create/{referenceId}", (string referenceId) => backend.Locked(() =>
    backend.ByReference(referenceId) == null ? Fail(404, "No purchase " + referenceId) : Results.Json(backend.CreatePayPalPayment(referenceId))));
api.MapGet("/paypal/token", () => Results.Json(Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))));
api.MapGet("/applepay/Session/{domain}", (string domain) => Results.Json(new
{
    epochTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    expiresAt = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds(),
    merchantSessionIdentifier = Guid.NewGuid().ToString("N"),
    domainName = domain,
}));

// Saved cards and the gift card wallet
api.MapGet("/card/{userGuid}", (string userGuid) => backend.Locked(() => Results.Json(new { results = backend.User(userGuid).SavedCards })));
api.MapDelete("/card/{userGuid}/{cardId}", (string userGuid, string cardId) => Update(() => backend.User(userGuid).SavedCards.RemoveAll(c => c.CardReferenceId == cardId) > 0));
api.MapGet("/card/paymentMethods/{userGuid}", (string userGuid) => backend.Locked(() =>
{
    var user = backend.User(userGuid);
    return Specific(new
    {
        Cards = user.SavedCards,
        Giftcards = backend.Wallet(user),
        SavedSNAPCard = backend.SavedSnapCard(user),
        MyPerksEnrollment = user.MyPerks == null ? null : new { user.MyPerks.StatusCode, user.MyPerks.ConsumerId },
    });
}));
api.MapGet("/card/wallet/{userGuid}", (string userGuid) => backend.Locked(() => Results.Json(new { results = backend.Wallet(backend.User(userGuid)) })));
api.MapPost("/card/wallet/add/{userGuid}", (string userGuid, ManageWalletRequest request) => backend.Locked(() =>
{
    var account = backend.AddToWallet(backend.User(userGuid), request.AccountNumber, request.PIN);
    return Results.Json(new AddCardResponse { IsAdded = account != null, GiftCardAccount = account });
}));
api.MapPost("/card/wallet/remove/{userGuid}", (string userGuid, CardDetails card) => backend.Locked(() =>
    Results.Json(new DeleteCardResponse { IsDeleted = backend.User(userGuid).Wallet.Remove(card.WalletId) })));

// Store API and order adapter
app.MapGet("/stores/{storeNumber:int}", (int storeNumber) =>
    backend.Stores.FirstOrDefault(s => s.StoreNumber == storeNumber) is { } store ? Specific(store) : Fail(404, "No store " + storeNumber));
app.MapGet("/orders/{orderId}", (string orderId, HttpRequest request) =>
    string.IsNullOrEmpty(request.Headers["Ocp-Apim-Subscription-Key"]) ? Fail(401, "Subscription key missing")
    : backend.Orders.FirstOrDefault(o => o.orderRefId == orderId || o.georderId.ToString() == orderId) is { } order ? Results.Json(order) : Fail(404, "No order " + orderId));

SignIn.Map(app, backend);

app.Run();
