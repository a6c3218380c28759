/*
 * Drives the integrated iframe checkout from start to finish through one SiteClient per test. Each
 * test opens the iframe payment page for a new purchase, posts the payment form through
 * Checkout.Pay, and then checks the rendered page, the redirect location or the purchase record
 * read back by reference id. ChoosePremiumPayback answers the premium payback offer. It must run
 * while the offer page is still the last response, because it checks that page's title and
 * rebuilds that page's form. Resubmit chains purchase entry, sign-in, payment and the confirmation
 * page, so the two resubmission tests only need to check the confirmation text.
 */
using System.Linq;
using System.Net;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Payment.Web.Tests
{
    /// <summary>Jobs 15-18: the iframe checkout, premium payback and resubmission.</summary>
    public class IntegratedCheckoutTests
    {
        /// <summary>
        /// The V2 test puts this user id on its purchase and expects the page to show a saved SNAP
        /// card ending 0002.
        /// </summary>
        private const string TeamMemberGuid = "0b7d7d2e-4f3a-4b8e-9a55-2f4a1c9e6d10";
        /// <summary>
        /// Sets a 9.50 total with an empty item list. With these fields, Pay redirects straight to
        /// success with no premium payback offer, and Resubmit and the enrolled-user test use them
        /// as their base order.
        /// </summary>
        private static readonly (string, string)[] SmallOrder = { ("TotalAmount", "9.50"), ("PurchaseItems", "") };
        private readonly SiteClient _site = new SiteClient();

        /// <summary>
        /// The pin transaction id is always the same value. A null card id removes that field from
        /// the post entirely, because SiteClient.Form drops any change whose value is null.
        /// </summary>
        private static (string, string)[] Snap(string card, string pin, string amount) =>
            new[] { ("EProtectSNAPCardTransactionId", card), ("EProtectSNAPPinTransactionId", "pin-transaction"), ("EProtectSNAPCheckoutPin", pin), ("SNAPAmount", amount) };

        /// <summary>
        /// Precondition: the last response must be the offer page. The answer is posted as the
        /// strings "true" or "false", and either answer must redirect to the integrated success
        /// path.
        /// </summary>
        private void ChoosePremiumPayback(bool optIn)
        {
            Assert.Contains("<title>Premium Payback</title>", _site.Body);
            Assert.Equal(HttpStatusCode.Found, _site.Post("/premiumpayback/submit/", _site.Form(("FisPremiumPaybackCustomerOptIn", optIn ? "true" : "false"))));
            Assert.Equal("/integrated/success", _site.Location);
        }

        [Fact]
        public void IframePageShowsAGuestPurchaseOnAGuestBannerWithSnap_AndRefusesAnUnknownToken()
        {
            // An empty UserGuid makes this a guest purchase with the purchase form's default
            // values.
            Checkout.IframePage(_site, ("UserGuid", ""));
            // The frame header must carry exactly one value; Single throws if the site sends it
            // twice.
            Assert.Equal("allow-from https://grocery-staging.example", _site.Response.Headers.GetValues("X-Frame-Options").Single());
            // 47.88 is the purchase form's default total, which PurchaseEntryTests also checks.
            Assert.Contains("class=\"total\">$47.88<", _site.Body);
            Assert.Contains("SNAP eligible: $34.91", _site.Body);
            Assert.Contains("Add Snap before checking out with Apple Pay.", _site.Body);

            // A token that matches no purchase answers 403, not an error page.
            Assert.Equal(HttpStatusCode.Forbidden, _site.Get("/integrated/nosuchtoken"));
        }

        [Fact]
        public void AuthorizeV1CardPaymentOffersPremiumPayback_AndTheOptInIsRecorded()
        {
            string key = Checkout.IframePage(_site, ("UserGuid", "")), referenceId = Checkout.ReferenceOf(key);

            // A 200 here, rather than a redirect, means the page re-rendered with the premium
            // payback offer. Compare the 9.50 order, which gets a 302.
            Assert.Equal(HttpStatusCode.OK, Checkout.Pay(_site));
            Assert.Contains("Opt in to Premium Payback", _site.Body);
            ChoosePremiumPayback(true);
            // Single asserts that the card payment was saved exactly once.
            var payment = Checkout.PurchaseOfReference(referenceId)["Payments"].Single();
            Assert.True((bool)payment["FISCustomerOptIN"]);
            // Opting in leaves the purchase in PendingPayment.
            Assert.Equal((int)PurchaseStatus.PendingPayment, (int)Checkout.PurchaseOfReference(referenceId)["Status"]);

            // After payment, the same key is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, _site.Get("/integrated/" + key));
        }

        [Fact]
        public void AuthorizeV2SavesGiftCardSnapAndCardTogether_AndADeclinedOfferIsRecorded()
        {
            // Store 6516 is in the settings service's AuthPhase2StoreNumber.
            string key = Checkout.IframePage(_site, ("UserGuid", TeamMemberGuid), ("StoreNumber", "6516")), referenceId = Checkout.ReferenceOf(key);
            // Only the V2 store and this user id lead to the saved SNAP card being shown.
            Assert.Contains("Saved SNAP card ending 0002", _site.Body);

            // Pays with the saved SNAP card for 4.00 and ticks gift card 1002. The result is not
            // asserted here, because the offer page is checked next.
            Checkout.Pay(_site, Snap(null, "4321", "4.00").Concat(new[] { ("GCCheckbox", "1002") }).ToArray());
            ChoosePremiumPayback(false);
            var payments = (JArray)Checkout.PurchaseOfReference(referenceId)["Payments"];
            // The payments are expected in this order. The card takes the remainder: 47.88 - 10.00
            // gift card - 4.00 SNAP = 33.88.
            Assert.Equal(new[] { ((int)TenderTypes.GiftCard, 10.00m), ((int)TenderTypes.EBTSYB, 4.00m), ((int)TenderTypes.CreditCardAuth, 33.88m) },
                payments.Select(p => ((int)p["Type"], (decimal)p["Amount"])));
            // Declining the offer leaves every saved payment with FisLoyaltyEligible false.
            Assert.All(payments, p => Assert.False((bool)p["FisLoyaltyEligible"]));
        }

        [Fact]
        public void PremiumPaybackIsNotOfferedBelowItsEligibleAmount()
        {
            // The guest order is concatenated after SmallOrder, so all three overrides replace the
            // page's fields.
            Checkout.IframePage(_site, SmallOrder.Concat(new[] { ("UserGuid", "") }).ToArray());

            // 9.50 is below the offer's eligible amount, so payment redirects at once instead of
            // showing the offer.
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site));
            Assert.Equal("/integrated/success", _site.Location);
            // SiteClient does not follow redirects, so the success page is fetched by hand.
            _site.Get(_site.Location);
            Assert.Contains("<title>Thank you</title>", _site.Body);
        }

        [Fact]
        public void SnapFailuresComeBackWithTheirMessages()
        {
            Checkout.IframePage(_site, ("UserGuid", ""));

            // The card's balance is 42.50, so asking for 50.00 fails, and the message quotes the
            // balance.
            Checkout.Pay(_site, Snap("snaptoken-0003", "3333", "50.00"));
            Assert.Equal(new[] { "The SNAP card entered does not have enough funds for the desired transaction amount. Current Balance: $42.50" }, Checkout.Errors(_site));
            // The same card with PIN 0000 fails on the PIN check instead of the balance.
            Checkout.Pay(_site, Snap("snaptoken-0003", "0000", "2.00"));
            Assert.Equal(new[] { "The PIN entered does not match the PIN on file for this SNAP card." }, Checkout.Errors(_site));
        }

        [Fact]
        public void AnEditedOrderRefundsTheSnapAppliedBeyondWhatIsNowEligible()
        {
            // Each order holds a single item. The first order's 2.00 of SNAP fits within its 2.50
            // item, and the edited order's item makes 1.00 eligible.
            const string ham = "[{\"SKU\":\"00236047000004\",\"Quantity\":1,\"Price\":\"2.50\"}]", broth = "[{\"SKU\":\"00030034064778\",\"Quantity\":1,\"Price\":\"1.00\"}]";
            string first = Checkout.ReferenceOf(Checkout.IframePage(_site, ("UserGuid", ""), ("TotalAmount", "9.00"), ("PurchaseItems", ham)));
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site, Snap("snaptoken-0001", "1234", "2.00")));

            // PreviousPurchaseReferenceId links the edited order to the first one, and that link
            // is what makes the page show the SNAP already applied.
            string edited = Checkout.ReferenceOf(Checkout.IframePage(_site, ("UserGuid", ""), ("TotalAmount", "8.00"), ("PurchaseItems", broth), ("PreviousPurchaseReferenceId", first)));
            Assert.Contains("SNAP already applied to this order: $2.00", _site.Body);
            // The edited order is paid with no new SNAP fields.
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site));

            // 2.00 applied, 1.00 now eligible: 1.00 goes back to the SNAP card.
            Assert.Equal(1.00m, (decimal)Checkout.PurchaseOfReference(edited)["ExistingSNAPAmount"]);
        }

        [Fact]
        public void MyPerksPayIsOfferedToAnEnrolledUserAndPaysWithTheRightPin()
        {
            // This email is what makes the page offer the enrolled user's direct pay tender.
            string key = Checkout.IframePage(_site, SmallOrder.Concat(new[] { ("CustomerEmail", "test_customer@example.com") }).ToArray()), referenceId = Checkout.ReferenceOf(key);
            Assert.Contains("value=\"MyPerksPayDirect\"", _site.Body);

            // A wrong PIN re-renders the page with 200 and shows only the generic error, not a PIN
            // message.
            Assert.Equal(HttpStatusCode.OK, Checkout.Pay(_site, ("PaymentChoice", "MyPerksPayDirect"), ("myPerksPayPIN", "1111")));
            Assert.Equal(new[] { "Our system can’t complete your order. We’re sorry for the inconvenience." }, Checkout.Errors(_site));
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site, ("PaymentChoice", "MyPerksPayDirect"), ("myPerksPayPIN", "2468")));
            Assert.Equal((int)TenderTypes.MyPerksPayDirectPay, (int)Checkout.PurchaseOfReference(referenceId)["Payments"].Single()["Type"]);
        }

        /// <summary>
        /// Creates a resubmission purchase, signs in as Checkout.Customer, pays with a saved card
        /// and loads the resubmission confirmation into Body. The site echoes the IsResubmit flag
        /// back as the hidden value "True" with a capital T.
        /// </summary>
        private void Resubmit(params (string Name, string Value)[] changes)
        {
            // The order of concatenation is SmallOrder, then the caller's changes, then the
            // resubmit flag and time slot, which every resubmission needs.
            PurchaseEntryTests.NewPurchase(_site, SmallOrder.Concat(changes).Concat(new[]
            {
                ("IsResubmit", "true"), ("TimeSlot.StartDate", "2026-12-20T15:00:00-05:00"), ("TimeSlot.EndDate", "2026-12-20T16:00:00-05:00"),
            }).ToArray());
            Checkout.SignIn(_site, Checkout.Customer);
            Assert.Equal(HttpStatusCode.OK, _site.Get(_site.Location));
            Assert.Contains("name=\"IsResubmit\" type=\"hidden\" value=\"True\"", _site.Body);
            // Pays with the saved card and its CVV; resubmission must redirect to resubmitSuccess
            // with a query string.
            Assert.Equal(HttpStatusCode.Found, Checkout.Pay(_site, ("PaymentChoice", "SavedCard"), ("SelectedCard", "card-visa-1111"), ("cvv", "123")));
            Assert.StartsWith("/integrated/resubmitSuccess?", _site.Location);
            _site.Get(_site.Location);
        }

        [Fact]
        public void ResubmittedPaymentEndsOnItsConfirmationWithTheOrderAndThePickupStore()
        {
            Resubmit(("OriginatingSiteOrderId", "100200300"));

            // The time slot from 15:00 to 16:00 at its given offset must be shown as 3:00 PM -
            // 4:00 PM. The pickup store's phone is formatted.
            foreach (string text in new[] { "Order 100200300, $9.50", "Phone: (513) 555-0100", "Pickup", "Oakley Marketplace", "3240 Madison Rd", "Sun, Dec 20, 2026, 3:00 PM - 4:00 PM" })
            {
                Assert.Contains(text, _site.Body);
            }
        }

        [Fact]
        public void ResubmittedDeliveryShowsTheDeliveryAddressAndAnUnformattedPhone()
        {
            // The delivery address line two "Apt-4" is expected to appear without the hyphen as
            // "Apt4".
            Resubmit(("OriginatingSiteOrderId", "100200301"), ("IsDeliveryOption", "true"), ("ShippingAddress.LineTwo", "Apt-4"));

            foreach (string text in new[] { "Order 100200301", "Phone: 513-555-0101", "Delivery", "123 Main St Apt4" })
            {
                Assert.Contains(text, _site.Body);
            }
        }

        [Fact]
        public void SuccessAndPremiumPaybackPagesRender()
        {
            // Both pages render with a 200 even when there is no purchase in the session.
            Assert.Equal(HttpStatusCode.OK, _site.Get("/success"));
            Assert.Contains("<title>Thank you</title>", _site.Body);
            Assert.Equal(HttpStatusCode.OK, _site.Get("/PremiumPayback"));
            Assert.Contains("<h1>Premium Payback</h1>", _site.Body);
        }
    }
}
