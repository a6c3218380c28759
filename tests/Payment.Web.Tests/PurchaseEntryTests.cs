/*
 * Creates purchases through the manual entry forms and checks what the back end stored, where the
 * shopper is redirected, and how cancellation behaves. NewPurchase and NewLinkedPurchases are
 * public so other test classes can start from a saved purchase. Each of them loads the form first,
 * because SiteClient.Form builds the post from the last page's form, and then posts the overrides
 * and takes the key from the redirect with KeyOf. PurchaseOfKey and the Checkout lookups read the
 * stored records from the service at StubUrl, so the assertions check saved data instead of HTML.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Payment.Web.Tests
{
    /// <summary>Jobs 1-4: manual purchase entry and cancellation.</summary>
    public class PurchaseEntryTests
    {
        private readonly SiteClient _site = new SiteClient();

        /// <summary>Saves a purchase through the /purchase form and returns its key.</summary>
        public static string NewPurchase(SiteClient site, params (string Name, string Value)[] changes)
        {
            // This fetch is required: without it, Form would rebuild whatever page came last.
            site.Get("/purchase");
            Assert.Equal(HttpStatusCode.Found, site.Post("/purchase", site.Form(changes)));
            // KeyOf takes the hex run after "id=" or "/B2cLogin/", and returns an empty string
            // when neither is present.
            return KeyOf(site.Location);
        }

        /// <summary>Saves two linked purchases through the /purchase/multiple form and returns their key.</summary>
        public static string NewLinkedPurchases(SiteClient site, params (string Name, string Value)[] changes)
        {
            site.Get("/purchase/multiple");
            Assert.Equal(HttpStatusCode.Found, site.Post("/purchase/multiple", site.Form(changes)));
            return KeyOf(site.Location);
        }

        /// <summary>The key in a login or sign-in redirect.</summary>
        private static string KeyOf(string location) => Regex.Match(location, "(?:id=|/B2cLogin/)([0-9a-f]+)").Groups[1].Value;

        /// <summary>
        /// The record is returned under "results".
        /// </summary>
        public static JToken PurchaseOfKey(string key) => SiteClient.Stub("/api/purchase/?k=" + key)["results"];


        [Fact]
        public void PurchaseFormSavesThePurchaseAndSendsTheShopperToLogin()
        {
            Assert.Equal(HttpStatusCode.OK, _site.Get("/purchase"));
            // The form's default total, 47.88, is the same total the iframe tests see.
            Assert.Contains("value=\"47.88\"", _site.Body);

            // A guest purchase (empty UserGuid) is sent to the login page with its key in the id
            // query parameter.
            Assert.Equal(HttpStatusCode.Found, _site.Post("/purchase", _site.Form(("UserGuid", ""), ("TotalAmount", "12.34"))));
            Assert.StartsWith(SiteClient.SiteUrl + "/login?id=", _site.Location);
            JToken purchase = PurchaseOfKey(KeyOf(_site.Location));
            Assert.Equal(12.34m, (decimal)purchase["TotalAmount"]);
            // An empty UserGuid may be stored as null or as empty; the assertion accepts both.
            Assert.True(string.IsNullOrEmpty((string)purchase["UserGuid"]));
            // The shipping city comes from the form's default fields, because only two fields were
            // overridden.
            Assert.Equal("Cincinnati", (string)purchase["ShippingAddress"]["City"]);
        }

        [Fact]
        public void MultiplePurchaseSavesBothPurchasesLinkedUnderOneKey()
        {
            // The fields of each linked purchase carry a Purchase1 or Purchase2 prefix.
            string key = NewLinkedPurchases(_site, ("Purchase1.TotalAmount", "20.00"), ("Purchase2.TotalAmount", "30.50"));

            // The totals are sorted before comparing, so the order in which the linked purchases
            // come back does not matter.
            Assert.Equal(new[] { 20.00m, 30.50m }, Checkout.LinkedPurchases(Checkout.ReferenceOf(key)).Select(p => (decimal)p["TotalAmount"]).OrderBy(a => a));
        }

        [Fact]
        public void IframePurchaseAnswersTheIntegratedUrlOfItsKey()
        {
            _site.Get("/purchase/iframe");
            // The iframe form answers 200 with a JSON string instead of a redirect.
            Assert.Equal(HttpStatusCode.OK, _site.Post("/purchase/iframe/submit", _site.Form(("TotalAmount", "15.25"))));
            // ToString on a string JValue gives the bare URL without quotes.
            string url = JToken.Parse(_site.Body).ToString();
            Assert.StartsWith(SiteClient.SiteUrl + "/integrated/", url);

            // The key is the last path segment of the integrated URL.
            Assert.Equal(15.25m, (decimal)PurchaseOfKey(url.Substring(url.LastIndexOf('/') + 1))["TotalAmount"]);
        }

        [Fact]
        public void CancelCancelsTheLinkedPurchasesAndReturnsToTheOriginatingSite_ThenTheLookupsRefuseThem()
        {
            // No overrides are given, so both purchases keep the form's defaults.
            string key = NewLinkedPurchases(_site);

            Assert.Equal(HttpStatusCode.Found, _site.Get("/purchase/cancel/" + key));
            // A successful cancel redirects to the originating site.
            Assert.Equal("https://store-test.example/", _site.Location);
            Assert.All(Checkout.LinkedPurchases(Checkout.ReferenceOf(key)), p => Assert.Equal((int)PurchaseStatus.Cancelled, (int)p["Status"]));

            // Cancelling a second time answers 200 with a message, not a redirect.
            Assert.Equal(HttpStatusCode.OK, _site.Get("/purchase/cancel/" + key));
            Assert.Contains("Purchase exists but was cancelled", _site.Body);
        }

        [Fact]
        public void CancelAlsoCancelsThePaymentsOfThePurchase()
        {
            string key = Checkout.IframePage(_site, ("UserGuid", "")), referenceId = Checkout.ReferenceOf(key);
            // The card payment is saved; the premium payback offer waits for an answer.
            Checkout.Pay(_site);

            Assert.Equal(HttpStatusCode.Found, _site.Get("/purchase/cancel/" + key));
            // Cancelling the purchase also moves its single saved payment to Cancelled.
            Assert.Equal((int)PaymentStatus.Cancelled, (int)Checkout.PurchaseOfReference(referenceId)["Payments"].Single()["Status"]);
        }

        [Fact]
        public void AnUnknownKeyIsAnInvalidToken()
        {
            // An unknown key is not an error status; the page text carries the refusal.
            _site.Get("/purchase/cancel/nosuchkey");
            Assert.Contains("Invalid or used token", _site.Body);
        }
    }
}
