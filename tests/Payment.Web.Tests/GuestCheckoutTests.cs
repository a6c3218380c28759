using System.Linq;
using System.Net;
using System.Threading;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using Xunit;

namespace Payment.Web.Tests
{
    /// <summary>Jobs 6, 8 and 9: guest login, the payment page and card payments.</summary>
    public class GuestCheckoutTests
    {
        private const string Declined = "Our system can’t complete your order. We’re sorry for the inconvenience.";
        private readonly SiteClient _site = new SiteClient();

        private string LinkedGuestPurchases() =>
            PurchaseEntryTests.NewLinkedPurchases(_site, ("Purchase1.UserGuid", ""), ("Purchase2.UserGuid", ""), ("Purchase1.TotalAmount", "20.00"), ("Purchase2.TotalAmount", "30.50"));

        [Fact]
        public void GuestLoginStartsAGuestSessionAndOpensThePaymentPage()
        {
            string key = PurchaseEntryTests.NewPurchase(_site, ("UserGuid", ""));

            Assert.Equal(HttpStatusCode.Found, _site.Get("/login/" + key));
            Assert.Contains(key, _site.Location);
            Assert.Equal(HttpStatusCode.OK, _site.Get(_site.Location));
            Assert.Contains("<title>Payment</title>", _site.Body);
            Assert.Contains("class=\"total\">$47.88<", _site.Body);

            Checkout.GuestPaymentPage(_site, ("BannerCode", ""));
            Assert.Contains("<title>Payment</title>", _site.Body);
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site));
        }

        [Fact]
        public void PaymentPageRecordsTheClientAddressThatTheProxyForwarded()
        {
            _site.Headers.Add("X-Forwarded-For", "198.51.100.7");
            string key = Checkout.GuestPaymentPage(_site, ("CustomerIPAddress", ""));
            Assert.Equal("198.51.100.7", (string)PurchaseEntryTests.PurchaseOfKey(key)["CustomerIPAddress"]);
        }

        [Fact]
        public void PaymentPageTotalsEveryLinkedPurchase()
        {
            Checkout.Login(_site, LinkedGuestPurchases());

            Assert.Contains("<td>Subtotal</td><td>$48.38</td>", _site.Body);
            Assert.Contains("<td>Sales tax</td><td>$2.12</td>", _site.Body);
            Assert.Contains("class=\"total\">$50.50<", _site.Body);
        }

        [Fact]
        public void NewCardPaysEveryLinkedPurchaseMarksThemPendingAndReturnsToTheDestination()
        {
            string key = LinkedGuestPurchases(), referenceId = Checkout.ReferenceOf(key);
            Checkout.Login(_site, key);

            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site));
            Assert.Equal("https://store-test.example/", _site.Location);
            Assert.All(Checkout.LinkedPurchases(referenceId), p =>
            {
                Assert.Equal((int)PurchaseStatus.PendingPayment, (int)p["Status"]);
                Assert.Equal((decimal)p["TotalAmount"], (decimal)p["Payments"].Single()["Amount"]);
            });
        }

        [Fact]
        public void InvalidFieldsBlockedBinsAndPrivateLabelCardsAreRefusedOnThePage()
        {
            string key = Checkout.GuestPaymentPage(_site);

            Assert.Equal(HttpStatusCode.OK, Checkout.Pay(_site, ("NameOnCard", "")));
            Assert.Matches("id=\"NameOnCard\"[^<]*</label> <span class=\"field-validation-error\">\\* required</span>", _site.Body);
            Checkout.Pay(_site, ("CardNumber", "4111121111111111"));
            Assert.Contains("This card can't be used for this order. Please use another card.", Checkout.Errors(_site));
            Checkout.Pay(_site, ("CardNumber", "5856370000000004"));
            Assert.Contains(Declined, Checkout.Errors(_site));

            Assert.Empty(PaymentsOf(key));
        }

        [Fact]
        public void DeclinesAreCountedAndLockNewCardsOutUntilTheResetMinutesPass()
        {
            string key = Checkout.GuestPaymentPage(_site);
            for (int i = 0; i < 3; i++)
            {
                Checkout.Pay(_site, ("CardExp", "01/20"));
                Assert.Equal(new[] { Declined }, Checkout.Errors(_site));
            }

            Checkout.Pay(_site);
            Assert.Equal(new[] { "Maximum card validation attempts reached." }, Checkout.Errors(_site));
            Assert.Empty(PaymentsOf(key));

            // CardValidationMinutesBeforeLockReset is 1 in Web.config.
            Thread.Sleep(61000);
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site));
        }

        [Fact]
        public void PaymentPageWithoutAGuestSessionOrASignedInUserIsRefused()
        {
            string key = PurchaseEntryTests.NewPurchase(_site, ("UserGuid", ""));

            Assert.Equal(HttpStatusCode.Forbidden, new SiteClient().Get("/payment/methods/" + key));
        }

        private static Newtonsoft.Json.Linq.JToken PaymentsOf(string key) => Checkout.PurchaseOfReference(Checkout.ReferenceOf(key))["Payments"];
    }
}
