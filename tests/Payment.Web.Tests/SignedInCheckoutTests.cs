/*
 * Covers checkout of purchases that go through sign-in. The login route redirects to a B2cLogin
 * route that carries the key and a flag, Checkout.SignIn completes sign-in as a given user, and
 * the tests follow the resulting redirects by hand. The saved cards and wallet that are shown
 * depend on which user signed in. A session belonging to another user is cleared first, and
 * resubmission is refused in three cases.
 */
using System;
using System.Net;
using Xunit;

namespace Payment.Web.Tests
{
    /// <summary>Job 7: checkout of a purchase with a user, through the sign-in service.</summary>
    public class SignedInCheckoutTests
    {
        /// <summary>
        /// This second user's saved cards show a masked card different from Checkout.Customer's.
        /// </summary>
        private const string TeamMember = "team.member@example.com";
        private readonly SiteClient _site = new SiteClient();

        [Fact]
        public void SignedInShopperGetsTheirSavedCardsAndWalletAndPaysWithASavedCard()
        {
            string key = PurchaseEntryTests.NewPurchase(_site);
            string referenceId = Checkout.ReferenceOf(key);
            // The last segment is False here. In IntegratedSignInLandsOnTheIframePage it is True,
            // and sign-in then returns to the integrated page.
            Assert.Equal(HttpStatusCode.Found, _site.Get("/login/" + key));
            Assert.Equal("/login/B2cLogin/" + key + "/False", _site.Location);

            Checkout.SignIn(_site, Checkout.Customer);
            // After sign-in, the site sends the shopper back to the absolute login URL of the same
            // key.
            Assert.Equal(SiteClient.SiteUrl + "/login/" + key, _site.Location);
            // The login URL redirects once more, so the second Get reads the Location of that
            // answer and lands on the payment page.
            _site.Get(_site.Location);
            Assert.Equal(HttpStatusCode.OK, _site.Get(_site.Location));
            // The masked saved card and the wallet gift card both belong to Checkout.Customer.
            Assert.Contains("411111******1111", _site.Body);
            Assert.Contains("Gift card ending 0123: $25.00", _site.Body);

            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site, ("PaymentChoice", "SavedCard"), ("SelectedCard", "card-visa-1111"), ("cvv", "123")));
            // A paid, non-integrated purchase redirects to the originating site, and the chosen
            // saved card's id is stored on the first payment.
            Assert.Equal("https://grocery-staging.example/", _site.Location);
            Assert.Equal("card-visa-1111", (string)Checkout.PurchaseOfReference(referenceId)["Payments"][0]["CardReferenceId"]);
        }

        [Fact]
        public void ASignedInUserWhoIsNotThePurchasesIsSignedOutAndSentToSignInAgain()
        {
            // Signs in a different user first, so that the session is already signed in when the
            // other user's purchase is opened.
            Checkout.SignedInPaymentPage(_site);
            string key = PurchaseEntryTests.NewPurchase(_site, ("UserGuid", "0b7d7d2e-4f3a-4b8e-9a55-2f4a1c9e6d10"));

            Assert.Equal(HttpStatusCode.Found, _site.Get("/login/" + key));
            Assert.Equal("/login/B2cLogin/" + key + "/False", _site.Location);
            // The auth cookie is sent with an empty value, and SiteClient then drops it from its
            // jar.
            Assert.Contains(".AspNet.Cookies=;", string.Join(",", _site.Response.Headers.GetValues("Set-Cookie")));

            Checkout.SignIn(_site, TeamMember);
            _site.Get(_site.Location);
            Assert.Equal(HttpStatusCode.OK, _site.Get(_site.Location));
            // After signing in as the team member, that user's own saved card is shown.
            Assert.Contains("378282******0005", _site.Body);
        }

        [Fact]
        public void IntegratedSignInLandsOnTheIframePage()
        {
            string key = PurchaseEntryTests.NewPurchase(_site);
            Assert.Equal(HttpStatusCode.Found, _site.Get("/login/B2cLogin/" + key + "/True"));
            // The redirect goes to the sign-in service and asks for an id_token.
            Assert.Contains("response_type=id_token&", _site.Location);

            Checkout.SignIn(_site, Checkout.Customer);
            Assert.Equal(SiteClient.SiteUrl + "/integrated/" + key, _site.Location);
        }

        [Fact]
        public void ResubmissionIsRefusedForAnotherUserAnOldPaymentAndAPaymentThatDidNotFail()
        {
            (string User, string PaymentDate, string IsResubmit)[] refused =
            {
                (TeamMember, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), "true"),
                (Checkout.Customer, DateTime.Now.AddDays(-8).ToString("MM/dd/yyyy HH:mm:ss"), "true"),
                (Checkout.Customer, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), null),
            };
            // The three refused cases are another user, a payment dated eight days ago, and a null
            // IsResubmit, which Form leaves out of the post.
            foreach (var (user, paymentDate, isResubmit) in refused)
            {
                // Each case gets a fresh SiteClient so that no sign-in cookie carries over between
                // cases.
                var site = new SiteClient();
                string key = PurchaseEntryTests.NewPurchase(site, ("PaymentDate", paymentDate), ("IsResubmit", isResubmit));
                // This route carries two flags. The purchase is opened for resubmission, which is
                // then refused after sign-in.
                site.Get("/login/B2cLogin/" + key + "/True/True");
                Checkout.SignIn(site, user);

                site.Get(site.Location);
                Assert.Contains("Invalid Payment Resubmission", site.Body);
            }
        }

        [Fact]
        public void AnErrorAnswerFromTheSignInServiceEndsOnError()
        {
            string key = PurchaseEntryTests.NewPurchase(_site);
            _site.Get("/login/" + key);

            // Signing in as this unknown user makes the service answer with an error, and the site
            // redirects to /Error.
            Checkout.SignIn(_site, "nobody@example.com");
            Assert.Equal("/Error", _site.Location);
        }
    }
}
