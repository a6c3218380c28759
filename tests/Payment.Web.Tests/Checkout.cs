using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Payment.Web.Tests
{
    /// <summary>What a shopper does on the way to and on the payment pages.</summary>
    public static class Checkout
    {
        public static readonly (string Name, string Value)[] NewCard =
        {
            ("PaymentChoice", "NewCard"), ("NameOnCard", "Test Customer"), ("CardNumber", "4111111111111111"), ("CardExp", "12/29"),
            ("SecurityCode", "123"), ("BillingAddress.LineOne", "123 Main St"), ("BillingAddress.City", "Cincinnati"),
            ("BillingAddress.State", "OH"), ("BillingAddress.ZipCode", "45209"),
        };

        /// <summary>Follows the login link of the key to the payment page.</summary>
        public static void Login(SiteClient site, string key)
        {
            Assert.Equal(HttpStatusCode.Found, site.Get("/login?id=" + key));
            Assert.Equal(HttpStatusCode.OK, site.Get(site.Location));
        }

        public const string Customer = "test.customer@example.com";

        /// <summary>
        /// Follows the site's redirects into the sign-in service, signs in as the user there (its
        /// one-field form) and posts the service's answer back to the site, as the browser does.
        /// </summary>
        public static void SignIn(SiteClient site, string user)
        {
            while (!site.Location.Contains("/b2c/"))
            {
                Assert.Equal(HttpStatusCode.Found, site.Get(site.Location));
            }
            Assert.Equal(HttpStatusCode.OK, site.Get(site.Location));
            string query = string.Join("&", site.Form(("login_hint", user)).Select(f => f.Name + "=" + WebUtility.UrlEncode(f.Value)));
            Assert.Equal(HttpStatusCode.OK, site.Get(SiteClient.StubUrl + "/b2c/oauth2/v2.0/authorize?" + query));
            string redirectUri = WebUtility.HtmlDecode(Regex.Match(site.Body, "<form method=\"post\" action=\"([^\"]*)\"").Groups[1].Value);
            site.Post(redirectUri, site.Form());
        }

        /// <summary>A purchase of the seeded user (the customer by default), signed in and opened on the payment page.</summary>
        public static string SignedInPaymentPage(SiteClient site, string user = Customer, string userGuid = null)
        {
            string key = userGuid == null ? PurchaseEntryTests.NewPurchase(site) : PurchaseEntryTests.NewPurchase(site, ("UserGuid", userGuid));
            Assert.Equal(HttpStatusCode.Found, site.Get("/login/" + key));
            if (site.Location.Contains("/B2cLogin/"))
            {
                SignIn(site, user);
                Assert.Equal(HttpStatusCode.Found, site.Get(site.Location));
            }
            Assert.Equal(HttpStatusCode.OK, site.Get(site.Location));
            return key;
        }

        /// <summary>A purchase made through /purchase/iframe, opened on the iframe page.</summary>
        public static string IframePage(SiteClient site, params (string Name, string Value)[] changes)
        {
            site.Get("/purchase/iframe");
            site.Post("/purchase/iframe/submit", site.Form(changes));
            string url = JToken.Parse(site.Body).ToString();
            Assert.Equal(HttpStatusCode.OK, site.Get(url));
            return url.Substring(url.LastIndexOf('/') + 1);
        }

        /// <summary>A guest purchase made through the /purchase form, opened on the payment page.</summary>
        public static string GuestPaymentPage(SiteClient site, params (string Name, string Value)[] changes)
        {
            string key = PurchaseEntryTests.NewPurchase(site, changes.Concat(new[] { ("UserGuid", "") }).ToArray());
            Login(site, key);
            return key;
        }

        /// <summary>Submits the page's payment form with a new card, as changed.</summary>
        public static HttpStatusCode Pay(SiteClient site, params (string Name, string Value)[] changes)
        {
            string action = Regex.Match(site.Body, "<form method=\"post\" action=\"([^\"]*)\"").Groups[1].Value;
            return site.Post(action, site.Form(NewCard.Where(c => !changes.Any(x => x.Name == c.Name)).Concat(changes).ToArray()));
        }

        public static string[] Errors(SiteClient site) =>
            Regex.Matches(site.Body, "<div class=\"validation-summary-errors\"[^>]*><ul>(.*?)</ul>", RegexOptions.Singleline).Cast<Match>()
                .SelectMany(m => Regex.Matches(m.Groups[1].Value, "<li>(.*?)</li>").Cast<Match>().Select(li => WebUtility.HtmlDecode(li.Groups[1].Value))).ToArray();

        /// <summary>The purchase's reference id; the key is refused once the purchase is paid.</summary>
        public static string ReferenceOf(string key) => (string)PurchaseEntryTests.PurchaseOfKey(key)["ReferenceId"];

        public static JToken PurchaseOfReference(string referenceId) => SiteClient.Stub("/api/purchase/reference/" + referenceId)["results"];

        public static JArray LinkedPurchases(string referenceId) => (JArray)SiteClient.Stub("/api/purchase/reference/multiple/" + referenceId)["results"];
    }
}
