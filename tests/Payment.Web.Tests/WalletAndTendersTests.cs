/*
 * Covers the gift card wallet, saved-card removal and the alternative tenders on the payment page.
 * Each test opens a guest or signed-in payment page through Checkout and then posts to the
 * tender's endpoints with the same session. Token reads the hidden TokenNoEscapes field from the
 * last page, so it must be read while that page is still the last response. Because the tender
 * endpoints answer with JSON, the tests reload the payment page before calling Checkout.Pay.
 * Stored payments are read back through PaymentsOf by reference id.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Payment.Web.Tests
{
    /// <summary>Jobs 10-14: the gift card wallet, saved-card removal, PayPal, Masterpass, Apple Pay, EBT and eProtect.</summary>
    public class WalletAndTendersTests
    {
        /// <summary>
        /// This shopper's wallet and saved cards are what the signed-in tests below expect to see.
        /// </summary>
        private const string WalletShopper = "wallet.shopper@example.com", WalletShopperGuid = "7c1e2d3f-5a6b-4c8d-9e0f-a1b2c3d4e5f6";
        /// <summary>
        /// Each refused add must answer with exactly this body, spacing included.
        /// </summary>
        private const string UnableToAdd = "{ \"ErrorMessage\" : \"Unable to Add GiftCard\"}";
        private readonly SiteClient _site = new SiteClient();

        /// <summary>
        /// The match depends on the attribute order name, type, value, and gives "" when the field
        /// is absent.
        /// </summary>
        private string Token => Regex.Match(_site.Body, "name=\"TokenNoEscapes\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value;

        private static JArray PaymentsOf(string referenceId) => (JArray)Checkout.PurchaseOfReference(referenceId)["Payments"];

        [Fact]
        public void GiftCardsJoinAndLeaveTheUsersWallet_OnBothPages()
        {
            string key = Checkout.SignedInPaymentPage(_site, WalletShopper, WalletShopperGuid);

            // After a 19-digit card number and its PIN are accepted, the answer describes the new
            // card.
            _site.Post("/payment/AddToWallet/", ("num", "6006491234567891005"), ("pin", "50055005"));
            // Both sides are formatted by JObject.ToString, so the property order must match as
            // well as the values.
            Assert.Equal(new JObject { ["id"] = 1005, ["value"] = 15.0m, ["cardimage"] = "1005", ["pname"] = "giftcard-holiday.png" }.ToString(), JObject.Parse(_site.Body).ToString());
            // The wallet is shown on the methods page of the same key.
            _site.Get("/payment/methods/" + key);
            Assert.Contains("Gift card ending 1005: $15.00", _site.Body);

            // The integrated remove endpoint answers {"value":true}; the card is then added back
            // through the integrated add endpoint.
            _site.Post("/integrated/RemoveFromWalletIntegrated/", ("CGid", "1005"));
            Assert.Equal("{\"value\":true}", _site.Body);
            _site.Post("/integrated/AddToWalletIntegrated/", ("num", "6006491234567891005"), ("pin", "50055005"));
            Assert.Contains("\"id\":1005", _site.Body);
            // The card is removed again through the payment page's endpoint, and the reload must
            // no longer list it.
            _site.Post("/payment/RemoveFromWallet/", ("CGid", "1005"));
            _site.Get("/payment/methods/" + key);
            Assert.DoesNotContain("Gift card ending 1005", _site.Body);

            // A second card with its own PIN can still be added, and gets id 1006.
            _site.Post("/payment/AddToWallet/", ("num", "6006491234567891006"), ("pin", "06600660"));
            Assert.Contains("\"id\":1006", _site.Body);
        }

        [Fact]
        public void WalletRefusesAWrongLengthANonNumberAndAWrongPin()
        {
            Checkout.SignedInPaymentPage(_site, WalletShopper, WalletShopperGuid);
            // The three refused cases are a card number one digit short, a PIN with a letter, and
            // a PIN that does not match.
            foreach (var (num, pin) in new[] { ("600649123456789100", "50055005"), ("6006491234567891005", "5005500x"), ("6006491234567891005", "12345678") })
            {
                _site.Post("/payment/AddToWallet/", ("num", num), ("pin", pin));
                Assert.Equal(UnableToAdd, _site.Body);
            }
        }

        [Fact]
        public void TickedGiftCardsAreSavedBesideTheCardThatPaysTheRest()
        {
            string key = Checkout.SignedInPaymentPage(_site, WalletShopper, WalletShopperGuid), referenceId = Checkout.ReferenceOf(key);

            // Ticks wallet gift card 1004; its 20.00 is used, and the card pays 47.88 - 20.00 =
            // 27.88.
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site, ("GCCheckbox", "1004")));
            var payments = PaymentsOf(referenceId);
            // The gift card payment comes before the card payment.
            Assert.Equal(new[] { ((int)TenderTypes.GiftCard, 20.00m), ((int)TenderTypes.CreditCard, 27.88m) }, payments.Select(p => ((int)p["Type"], (decimal)p["Amount"])));
        }

        [Fact]
        public void RemovedSavedCardIsGoneFromThePage()
        {
            string key = Checkout.SignedInPaymentPage(_site, WalletShopper, WalletShopperGuid);

            // Removal answers {"success":true}; the reload must then keep the other saved card and
            // drop the removed one.
            _site.Post("/payment/methods/remove", ("cardId", "card-mc-5100"));
            Assert.Equal("{\"success\":true}", _site.Body);
            _site.Get("/payment/methods/" + key);
            Assert.Contains("401288******1881", _site.Body);
            Assert.DoesNotContain("510510******5100", _site.Body);
        }

        [Fact]
        public void PayPalPaysWithThePaymentItCreated()
        {
            string key = Checkout.GuestPaymentPage(_site, ("CustomerEmail", "test_customer@example.com")), referenceId = Checkout.ReferenceOf(key);
            // The create call needs the page token, and its answer gives the payment id, which
            // starts with "PAYID-".
            _site.Post("/payment/paypal/create/" + Token);
            string paymentId = (string)JObject.Parse(_site.Body)["paymentID"];
            Assert.StartsWith("PAYID-", paymentId);
            // This endpoint answers with a non-empty client token.
            _site.Get("/payment/paypal");
            Assert.False(string.IsNullOrEmpty((string)JObject.Parse(_site.Body)["braintreeToken"]));

            // Body now holds JSON, so the payment page is reloaded before Pay rebuilds its form.
            _site.Get("/payment/methods/" + key);
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site, ("PaymentChoice", "PayPal"), ("PayPalPaymentId", paymentId), ("PayPalPayerId", "PAYER-1"), ("PayPalOrderId", "ORDER-1")));
            var payment = PaymentsOf(referenceId).Single();
            Assert.Equal((int)TenderTypes.PayPalOnly, (int)payment["Type"]);
            // The payer id ends up inside the payment's ThirdPartyData.
            Assert.Contains("PAYER-1", (string)payment["ThirdPartyData"]);
        }

        [Fact]
        public void ATenderIsRefusedOnABannerThatItsSettingDoesNotName()
        {
            // On banner GC the PayPal option is not rendered, but the create endpoint still
            // answers with a payment id.
            string key = Checkout.GuestPaymentPage(_site, ("CustomerEmail", "test_customer@example.com"), ("BannerCode", "GC"));
            Assert.DoesNotContain("value=\"PayPal\"", _site.Body);
            _site.Post("/payment/paypal/create/" + Token);
            string paymentId = (string)JObject.Parse(_site.Body)["paymentID"];

            _site.Get("/payment/methods/" + key);
            // Posting the tender anyway re-renders the page with 200 and only the generic error.
            Assert.Equal(HttpStatusCode.OK, Checkout.Pay(_site, ("PaymentChoice", "PayPal"), ("PayPalPaymentId", paymentId), ("PayPalPayerId", "PAYER-1")));
            Assert.Equal(new[] { "Our system can’t complete your order. We’re sorry for the inconvenience." }, Checkout.Errors(_site));
        }

        [Fact]
        public void MasterpassReturnsToThePageWithMasterpassChosenAndPaysWithItsToken()
        {
            string key = Checkout.GuestPaymentPage(_site), referenceId = Checkout.ReferenceOf(key);

            // The return from Masterpass redirects back to the payment page, which must render
            // with the Masterpass radio checked.
            Assert.Equal(HttpStatusCode.Found, _site.Get("/payment/masterpass/" + key + "/false?oauth_token=mp-oauth-1&mpstatus=success"));
            _site.Get(_site.Location);
            Assert.Matches("checked=\"checked\"[^>]*value=\"MasterPass\"", _site.Body);
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site, ("PaymentChoice", "MasterPass")));
            // The returned oauth_token is what gets stored as the payment's ThirdPartyData.
            Assert.Equal("mp-oauth-1", (string)PaymentsOf(referenceId).Single()["ThirdPartyData"]);
        }

        [Fact]
        public void ApplePayAnswersItsSessionAndPaysWithTheWalletsCard()
        {
            string key = Checkout.GuestPaymentPage(_site), referenceId = Checkout.ReferenceOf(key);
            _site.Get("/payment/applepay/session");
            // The body is a JSON string that itself holds JSON, so it is parsed twice. The
            // domainName matches the default SiteUrl host.
            Assert.Equal("127.0.0.1", (string)JObject.Parse((string)JToken.Parse(_site.Body))["domainName"]);

            _site.Get("/payment/methods/" + key);
            // The card network "visa" is stored as CardTypes.Visa.
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site, ("PaymentChoice", "ApplePay"), ("CardExp", "1229"), ("CardNetwork", "visa")));
            var payment = PaymentsOf(referenceId).Single();
            Assert.Equal((int)TenderTypes.ApplePay, (int)payment["Type"]);
            Assert.Equal((int)CardTypes.Visa, (int)payment["CardType"]);
        }

        [Fact]
        public void EbtBalanceInquiryAnswersTheBalanceOrTheCardsErrorUntilItsLimit()
        {
            Checkout.GuestPaymentPage(_site);
            // The inquiry path embeds the token, so it is built while the payment page is the last
            // response.
            string inquiry = "/payment/ebtbalanceinquiry/" + Token;

            _site.Post(inquiry, ("EProtectSNAPTransactionId", "snaptoken-0003"), ("EProtectSNAPPinToken", "0000"));
            Assert.Equal("The PIN entered does not match the PIN on file for this SNAP card.", (string)JObject.Parse(_site.Body)["Message"]);
            // The failed PIN attempt above does not use up the limit, so two successful inquiries
            // still follow.
            for (int i = 0; i < 2; i++)
            {
                _site.Post(inquiry, ("EProtectSNAPTransactionId", "snaptoken-0003"), ("EProtectSNAPPinToken", "3333"));
                Assert.Equal(42.50m, (decimal)JObject.Parse(_site.Body)["Balance"]);
            }

            // MaxEBTSuccessBalanceInquiry is 2.
            _site.Post(inquiry, ("EProtectSNAPTransactionId", "snaptoken-0003"), ("EProtectSNAPPinToken", "3333"));
            // The third successful inquiry is refused and answers ResponseCode "-1".
            Assert.Equal("-1", (string)JObject.Parse(_site.Body)["ResponseCode"]);
        }

        [Fact]
        public void EProtectWrapperRendersTheCardNumberOrPinFieldAndRefusesOtherNames()
        {
            // Only the CardNumber and PinNumber names render a field; any other name answers 500.
            Assert.Equal(HttpStatusCode.OK, _site.Get("/eprotectWrapper/CardNumber"));
            Assert.Contains("name=\"accountNumber\"", _site.Body);
            Assert.Equal(HttpStatusCode.OK, _site.Get("/eprotectWrapper/PinNumber"));
            Assert.Contains("name=\"pinNumber\"", _site.Body);
            Assert.Equal(HttpStatusCode.InternalServerError, _site.Get("/eprotectWrapper/Cvv"));
        }
    }
}
