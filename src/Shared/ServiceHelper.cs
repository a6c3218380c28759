/*
 * Calls the payment back-end services over HTTP for the payment web application: purchases,
 * payments, saved cards, the gift-card wallet, purchase and payment status changes, PayPal and
 * Braintree, Apple Pay, EBT, store lookup and order lookup. Each method builds its URL by joining
 * ServiceUrls parts with caller values and blocks on the task's Result; the two async methods
 * await only the send itself. All clients share one static handler. Most methods use GetClient's
 * Basic credential, the store and order lookups build a client without it, and two status updates
 * clear it. On failure, some methods throw an Exception holding the status, reason and body (often
 * through ProcessResponse), some log and return a default, null or empty value, and some return
 * false.
 */
using CydaVio.Applications.Payment.Web.Configuration;
using CydaVio.Applications.Payment.Web.Models;
using CydaVio.Business.BlackHawk.Common;
using CydaVio.Business.BlackHawk.Requests;
using CydaVio.Business.BlackHawk.Responses;
using CydaVio.Business.DigitalCommerce.Common.Models;
using CydaVio.Business.DigitalCommerce.Common.Models.Locations;
using CydaVio.Business.DigitalCommerce.Common.Models.Perks;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using CydaVio.Core.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;

namespace CydaVio.Applications.Payment.Web.Shared
{
    /// <summary>
    /// A stateless collection of static calls; its only shared state is the logger and the
    /// connection handler, so calls from different requests can run side by side.
    /// </summary>
    public class ServiceHelper
    {
        protected static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ServiceHelper));

        // One handler, and so one pool of connections, serves every client. It keeps no cookies, so
        // no call sends back what an earlier call, for another shopper, was answered with.
        private static readonly HttpClientHandler _handler = new HttpClientHandler { UseCookies = false };

        /// <summary>
        /// Builds a new client over the shared handler for every call, with Basic authentication
        /// from the "PaymentService" credential. The header value is the Base64 of "user:password"
        /// in ASCII, so user "a" with password "b" gives "YTpi".
        /// </summary>
        private static HttpClient GetClient()
        {
            // Passing false means the client does not own the handler, so disposing a client never
            // closes the shared handler that other calls are still using.
            var client = new HttpClient(_handler, false);
            var credentials = GENetworkCredential.GetFromConfigCredentialsByName("PaymentService");
            var basicAuthString = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(credentials.UserName + ":" + credentials.Password));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basicAuthString);
            return client;
        }

        /// <summary>
        /// Looks up a store with a client that carries no Authorization header. A non-success
        /// status is logged and returns an empty LocationModel instead of throwing. A transport or
        /// parse exception is logged and then rethrown.
        /// </summary>
        public static LocationModel GetStoreInfo(int storeNumber)
        {
            try
            {
                HttpClient client = new HttpClient(_handler, false);
                var noStore = new LocationModel();
                // The store number is appended straight onto the base URI, so store 42 requests
                // the base URI followed by "42"; the base must end with its own separator.
                var storeResponse = client.GetAsync(ServiceUrls.StoreApiBaseUri + storeNumber.ToString()).Result;
                var result = storeResponse.Content.ReadAsStringAsync().Result;


                if(storeResponse.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<SpecificResponseContainer<LocationModel>>(result).results;

                _log.Error($"ServiceHelper - GetStoreInfo StoreNumber: {storeNumber} Response: " + storeResponse.StatusCode.ToString() + ": " + storeResponse.ReasonPhrase + " --- " + result);

                return noStore;
            }
            catch (Exception ex)
            {
                _log.Error($"ServiceHelper - GetStoreInfo StoreNumber: {storeNumber} Exception: ", ex);

                throw ex;
            }
        }

        /// <summary>
        /// Posts one purchase as JSON and returns the Key from the wrapped response. Any
        /// non-success status throws, with the status name, reason phrase and raw body in the
        /// message.
        /// </summary>
        public static Key SavePurchase(Purchase purchase)
        {
            var response = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase, purchase).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            { 
                return JsonConvert.DeserializeObject<CydaVio.Business.DigitalCommerce.Common.Models.SpecificResponseContainer<CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.Key>>(result).results;
            }
            else
            {
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
            }
        }

        /// <summary>
        /// Posts the whole list in one request to the "/multiple" route and gets back a single Key
        /// for the batch, not one Key per purchase.
        /// </summary>
        public static Key SaveMultiplePurchase(List<Purchase> purchases)
        {
            var response = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + "/multiple", purchases).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<CydaVio.Business.DigitalCommerce.Common.Models.SpecificResponseContainer<CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.Key>>(result).results;
            }
            else
            {
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
            }
        }

        /// <summary>
        /// Reads the settings stored under id 1 in the config manager as a flat string-to-string
        /// map. A non-success status is logged and returns null, so callers must check for null.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public static Dictionary<string, string> GetConfigSettings()
        {
            try
            {
                var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.ConfigManager + "/1").Result;
                var result = response.Content.ReadAsStringAsync().Result;

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                }
                else
                {
                    _log.Error($"ServiceHelper - GetConfigSettings Response: " + response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);

                    return null;
                }
            }
            catch (Exception ex)
            {
                _log.Error("ServiceHelper - GetConfigSettings Exception: ", ex);

                throw ex;
            }
        }

        /// <summary>
        /// Sends to a different base address from the other purchase calls. The body is read
        /// directly as an ExternalPurchaseResponse, with no results container around it.
        /// </summary>
        public static ExternalPurchaseResponse SaveMultipleExternalPurchase(List<Purchase> purchases)
        {
            var client = GetClient();
            var response = client.PostAsJsonAsync(ServiceUrls.ExternalPurchaseServiceBase + ServiceUrls.ExternalPurchase + "/multiple", purchases).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ExternalPurchaseResponse>(result);
            }
            else
            {
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
            }
        }

        /// <summary>
        /// The body is parsed before the status is checked, so even a rejected save returns what
        /// the service said. If the body is empty or parses to null, the pre-built response with
        /// Success false is kept. A failing status, or a body that cannot be parsed, is logged
        /// rather than thrown, and the caller still gets a PaymentSaveResponse.
        /// </summary>
        public static PaymentSaveResponse SavePayment(CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment payment, bool skipRed)
        {
            var response = new PaymentSaveResponse() { Success = false };
            // bool.ToString gives "True" or "False", so the query reads "?skipRed=True" or
            // "?skipRed=False".
            HttpResponseMessage result = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Payment + "?skipRed=" + skipRed.ToString(), payment).Result;
            string responseStr = result.Content.ReadAsStringAsync().Result;

            try
            {
                response = JsonConvert.DeserializeObject<PaymentSaveResponse>(responseStr) ?? response;
                // Throws on a non-success status only after the parsed response has been kept. The
                // catch can then log the service's own Message next to the status code.
                ProcessResponse(result);
            }
            catch (Exception)
            {
                _log.ErrorFormat("[{0}] Failed to Save Payment. Status Code: {1} Message: {2}", payment.Purchase.ReferenceId, result.StatusCode, response.Message);
            }

            return response;
        }

        /// <summary>
        /// Wraps the payments and their purchase in one PaymentsAndPurchase body and posts them
        /// together. Failures are handled like SavePayment: they are logged, and the parsed or
        /// default response is returned.
        /// </summary>
        public static PaymentSaveResponse SaveAllPayments(List<CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment> payments, Purchase purchase)
        {
            PaymentsAndPurchase pmtAndPurch = new PaymentsAndPurchase()
            {
                 Payments = payments,
                 Purchase = purchase
            };
            var response = new PaymentSaveResponse() { Success = false };
            HttpResponseMessage result = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Payment + ServiceUrls.SaveAllPayments, pmtAndPurch).Result;
            string responseStr = result.Content.ReadAsStringAsync().Result;

            try
            {
                response = JsonConvert.DeserializeObject<PaymentSaveResponse>(responseStr) ?? response;
                ProcessResponse(result);
            }
            catch (Exception)
            {
                _log.ErrorFormat("[{0}] Failed to Save Payment. Status Code: {1} Message: {2}", purchase.ReferenceId, result.StatusCode, response.Message);
            }

            return response;
        }

        /// <summary>
        /// Returns false instead of throwing when the refund request is rejected.
        /// </summary>
        public static bool SNAPRefund(string referenceId, decimal amount)
        {
            var response = false;
            
            // Each call makes a fresh GUID for GEReferenceNumber, so two refunds with the same
            // purchase and amount still go out with different reference numbers.
            var ebtRefundRequest = new EBTRefundRequest() { GEReferenceNumber = Guid.NewGuid().ToString() , PurchaseReferenceId = referenceId, Amount = amount};

            HttpResponseMessage result = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + ServiceUrls.SNAPEditRefund, ebtRefundRequest).Result;

            try
            {
                // The success of the call rests only on the status code. The response body is
                // never read here.
                ProcessResponse(result);
                response = true;
            }
            catch
            {
                _log.ErrorFormat("[{0}] Failed to Save Payment. Status Code: {1}", referenceId, result.StatusCode);
            }

            return response;
        }

        /// <summary>
        /// Posts with no body, then ignores the response: a failing status is neither checked nor
        /// logged, and only a thrown transport error reaches the caller.
        /// </summary>
        public static void CacheFraudData(string userGuid)
        {
            var result = GetClient().PostAsync(ServiceUrls.ServiceBase + ServiceUrls.Payment + ServiceUrls.CacheDataForUser + "/" + userGuid, null).Result;
        }

        /// <summary>
        /// Same flow as SavePayment, but the saved card's reference id is put into the path, so the
        /// service charges a stored card instead of card data in the payment.
        /// </summary>
        public static PaymentSaveResponse SavePaymentWithExistingCard(CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases.Payment payment, string cardReferenceId, bool skipRed)
        {
            var response = new PaymentSaveResponse() { Success = false };
            HttpResponseMessage result = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Payment + ServiceUrls.Card + cardReferenceId + "?skipRed=" + skipRed.ToString(), payment).Result;
            string responseStr = result.Content.ReadAsStringAsync().Result;

            try
            {
                response = JsonConvert.DeserializeObject<PaymentSaveResponse>(responseStr) ?? response;
                ProcessResponse(result);
            }
            catch (Exception)
            {
                _log.ErrorFormat("[{0}] Failed to Save Payment with existing card. Status Code: {1} Message: {2}", payment.Purchase.ReferenceId, result.StatusCode, response.Message);
            }

            return response;
        }

        /// <summary>
        /// Returns the new card reference on success, or a status string on failure. It never
        /// throws for a non-success status.
        /// </summary>
        public static string SaveCard(CreditCard card, string referenceId)
        {
            var response = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Card + card.UserGuid + "/" + referenceId, card).Result;
            var reference = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            {
                // The service answers with a JSON string, so the surrounding quotes are stripped:
                // a body of "\"abc123\"" becomes abc123. Every double quote in the body is
                // removed, not just the outer pair.
                return reference.Replace("\"", ""); 
            }
            else
            {
                // Only this one failure is told apart, by searching the body for the text. Every
                // other failure returns an empty string, which callers must treat as not saved.
                if (reference.Contains("Saved cards limit reached"))
                {
                    return "Saved cards limit reached";
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Fetches a purchase by reference id, but a purchase that is Cancelled or Expired is
        /// turned into an exception, so callers only ever get a purchase that can still be worked
        /// on. Both statuses raise the same "cancelled" message.
        /// </summary>
        public static Purchase GetPurchaseByReference(string referenceId)
        {
            var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + "reference/" + referenceId).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            {
                var purchase = JsonConvert.DeserializeObject<SpecificResponseContainer<Purchase>>(result).results;
                if (purchase.Status == PurchaseStatus.Cancelled || purchase.Status == PurchaseStatus.Expired)
                {
                    throw new Exception("Purchase exists but was cancelled");
                }
                return purchase;
            }
            else
            {
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
            }
        }

        public static Purchase GetPurchaseByToken(string token)
        {
            // The token is URL-encoded twice, so "a/b" becomes "a%2fb" and then "a%252fb".
            // Reserved characters therefore survive one round of decoding before the service reads
            // them.
            var addressToUse = ServiceUrls.ServiceBase + ServiceUrls.Purchase + "?k=" + HttpUtility.UrlEncode(HttpUtility.UrlEncode(token));
            var response = GetClient().GetAsync(addressToUse).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            {
                var purchase = JsonConvert.DeserializeObject<SpecificResponseContainer<Purchase>>(result).results;
                if (purchase.Status == PurchaseStatus.Cancelled || purchase.Status == PurchaseStatus.Expired)
                {
                    throw new Exception("Purchase exists but was cancelled");
                }
                return purchase;
            }
            else
            {
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
            }
        }

        /// <summary>
        /// Same as GetPurchaseByToken, against the "timeout" route. Both flags are sent as "True"
        /// or "False" from bool.ToString, and both default to false.
        /// </summary>
        public static Purchase GetPurchaseByTokenTimeout(string token, bool loadSNAP = false, bool isResubmit = false)
        {
            var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + "timeout?k=" + HttpUtility.UrlEncode(HttpUtility.UrlEncode(token)) + "&loadSNAP=" + loadSNAP.ToString() + "&isResubmit=" + isResubmit.ToString()).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            {
                var purchase = JsonConvert.DeserializeObject<SpecificResponseContainer<Purchase>>(result).results;
                if (purchase.Status == PurchaseStatus.Cancelled || purchase.Status == PurchaseStatus.Expired)
                {
                    throw new Exception("Purchase exists but was cancelled");
                }
                return purchase;
            }
            else
            {
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
            }
        }

        /// <summary>
        /// Returns every purchase linked to the reference. If any single one is Cancelled or
        /// Expired, the whole call throws, and none of the purchases is returned.
        /// </summary>
        public static List<Purchase> GetLinkedPurchasesByReference(string referenceId)
        {
            var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + "reference/multiple/" + referenceId).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            {
                var purchases = JsonConvert.DeserializeObject<SpecificResponseContainer<List<Purchase>>>(result).results;
                if(purchases.Any(x => x.Status == PurchaseStatus.Cancelled || x.Status == PurchaseStatus.Expired))
                {
                    throw new Exception("One of the linked purchases exists but was cancelled");
                }
                return purchases;
            }
            else
            {
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
            }
        }

        /// <summary>
        /// An empty or null user id returns an empty list without making a call. A non-success
        /// status throws.
        /// </summary>
        public static List<SavedCard> GetSavedCards(string userGUID)
        {
            if (string.IsNullOrEmpty(userGUID))
                return new List<SavedCard>();

            var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.Card + userGUID).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<CollectionResponseContainer<SavedCard>>(result).results;
            else
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
        }

        /// <summary>
        /// An empty or null user id yields a null task result, not an empty object, so callers must
        /// check for null.
        /// </summary>
        public async static Task<PaymentMethods> GetPaymentMethods(string userGUID)
        {
            if (string.IsNullOrEmpty(userGUID))
                return null;

            var httpClient = GetClient();

            var response = await httpClient.GetAsync(ServiceUrls.ServiceBase + ServiceUrls.PaymentMethods + userGUID);

            // Only the send is awaited. Reading the body blocks on Result inside the async method.
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<SpecificResponseContainer<PaymentMethods>>(result).results;
            else
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
        }

        /// <summary>
        /// The SNAP card route is a format string with the user id put into its placeholder. The
        /// body is parsed as a bare SavedCard, with no container.
        /// </summary>
        public async static Task<SavedCard> GetSavedSNAPCardAsync(string userGUID)
        {
            if (string.IsNullOrEmpty(userGUID))
                return null;

            var httpClient = GetClient();

            var response = await httpClient.GetAsync(ServiceUrls.ServiceBase + string.Format(ServiceUrls.SNAPCard, userGUID));

            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<SavedCard>(result);
            else
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
        }

        /// <summary>
        /// Only accounts whose card number, as text, is exactly 19 characters long are kept. A
        /// 19-digit number passes, while a 16-digit one is dropped without any log entry.
        /// </summary>
        public static List<GiftCardAccount> GetWallet(string userGUID)
        {
            if (string.IsNullOrEmpty(userGUID))
                return new List<GiftCardAccount>();

            var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.Card + "/wallet/" + userGUID).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<CollectionResponseContainer<GiftCardAccount>>(result).results.Where(r => r.CardDetails.Number.ToString().Length == 19).ToList();
            else
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
        }

        /// <summary>
        /// An empty or null user id returns a blank AddCardResponse and makes no call. Otherwise
        /// the card number and PIN go in a ManageWalletRequest, serialized by hand as UTF-8 JSON.
        /// </summary>
        public static AddCardResponse AddCardToWallet(string userGUID, string cardNumber, string pin)
        {
            if (string.IsNullOrEmpty(userGUID))
                return new AddCardResponse();

            var request = new ManageWalletRequest()
            {
                ProductLineId = "YOUR_BLACKHAWK_PRODUCT_LINE_ID",
                AccountNumber = cardNumber,
                PIN = pin
            };

            HttpContent content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            var response = GetClient().PostAsync(ServiceUrls.ServiceBase + ServiceUrls.Card + "/wallet/add/" + userGUID, content).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<AddCardResponse>(result); 
            else
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
        }

        /// <summary>
        /// The card id must be an integer string: int.Parse throws on "abc" or an empty string
        /// before any request is sent. An empty user id returns a blank DeleteCardResponse.
        /// </summary>
        public static DeleteCardResponse RemoveGiftCardFromWallet(string userGUID, string CardId)
        {
            if (string.IsNullOrEmpty(userGUID))
                return new DeleteCardResponse();

            var request = new CardDetails()
            {
                WalletId = int.Parse(CardId)
            };

            HttpContent content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            var response = GetClient().PostAsync(ServiceUrls.ServiceBase + ServiceUrls.Card + "/wallet/remove/" + userGUID, content).Result;

            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<DeleteCardResponse>(result);
            else
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
        }

        /// <summary>
        /// Puts the status name in the path and also sends it as the JSON body. It returns true on
        /// success, and a failing status throws from ProcessResponse, so this method never returns
        /// false.
        /// </summary>
        public static bool UpdatePurchaseStatusToPending(string referenceId)
        {
            var response = GetClient().PutAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + referenceId + "/status/" + PurchaseStatus.PendingPayment.ToString(), PurchaseStatus.PendingPayment).Result;

            ProcessResponse(response);

            return true;
        }

        /// <summary>
        /// Same pattern as the pending update, with EditedBeforePayment as both the path segment
        /// and the body.
        /// </summary>
        public static bool UpdatePurchaseStatusToEdited(string referenceId)
        {
            var response = GetClient().PutAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + referenceId + "/status/" + PurchaseStatus.EditedBeforePayment.ToString(), PurchaseStatus.EditedBeforePayment).Result;

            ProcessResponse(response);

            return true;
        }

        public static bool UpdatePurchaseStatusToFailed(string referenceId)
        {
            var client = GetClient();
            // The Authorization header is removed after GetClient sets it, so this request goes
            // out with no credentials.
            client.DefaultRequestHeaders.Authorization = null;

            var response = client.PutAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + referenceId + "/status/" + PurchaseStatus.PaymentFailed.ToString(), PurchaseStatus.PaymentFailed).Result;

            ProcessResponse(response);

            return true;
        }

        /// <summary>
        /// Deletes the key resource with the Authorization header cleared, like the failed-status
        /// update. It returns true or throws.
        /// </summary>
        public static bool UpdateKeyToInactive(string key)
        {
            var client = GetClient();
            client.DefaultRequestHeaders.Authorization = null;

            var response = client.DeleteAsync(ServiceUrls.ServiceBase + ServiceUrls.Key + "/" + key).Result;

            ProcessResponse(response);

            return true;
        }

        /// <summary>
        /// The reference id is both the last path segment and the JSON body.
        /// </summary>
        public static bool UpdatePaymentDeclinedRewardPoints(string referenceId)
        {
            var response = GetClient().PutAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Payment + "/declineReward/" + referenceId, referenceId).Result;

            ProcessResponse(response);

            return true;
        }

        /// <summary>
        /// Mirrors the decline call on the "/acceptReward/" route, and likewise either returns true
        /// or throws.
        /// </summary>
        public static bool UpdatePaymentAcceptRewardPoints(string referenceId)
        {
            var response = GetClient().PutAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Payment + "/acceptReward/" + referenceId, referenceId).Result;

            ProcessResponse(response);

            return true;
        }

        /// <summary>
        /// Cancels every purchase linked to the reference, and the payments of each one.
        /// </summary>
        public static bool CancelPurchase(string referenceId)
        {
            // This lookup throws if any linked purchase is already Cancelled or Expired, so
            // cancelling twice fails before any update is sent.
            var purchases = GetLinkedPurchasesByReference(referenceId);
            foreach (var purchase in purchases)
            {
             // Each purchase is cancelled before its payments. A failed PUT throws out of the
             // loop, so purchases handled earlier stay cancelled while later ones are left
             // untouched.
             var response = GetClient().PutAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + purchase.ReferenceId + "/status/" + PurchaseStatus.Cancelled.ToString(), PurchaseStatus.Cancelled).Result;

                ProcessResponse(response);

                // A purchase with a null Payments list is skipped, and only its own status
                // changes.
                if (purchase.Payments != null)
                {
                    foreach (var payment in purchase.Payments)
                    {
                        UpdatePaymentStatusToCancelled(payment.Id);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Puts the payment's numeric id and the Cancelled status name in the path, then throws on
        /// any non-success status.
        /// </summary>
        public static bool UpdatePaymentStatusToCancelled(int paymentId)
        {
            var response = GetClient().PutAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Payment + paymentId.ToString() + "/status/" + PaymentStatus.Cancelled.ToString(), PaymentStatus.Cancelled).Result;

            ProcessResponse(response);

            return true;
        }

        /// <summary>
        /// The IP address is sent as a JSON string body to the purchase's "/ip" route.
        /// </summary>
        public static bool UpdatePurchaseIPAddress(string referenceId, string ipAddress)
        {
            var response = GetClient().PutAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + referenceId + "/ip", ipAddress).Result;

            ProcessResponse(response);

            return true;
        }

        /// <summary>
        /// The setting travels in the path as "True" or "False", and the body is an empty JSON
        /// string.
        /// </summary>
        public static bool UpdatePurchaseFuelPerks(string referenceId, bool setting)
        {
            var response = GetClient().PutAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + referenceId + "/fuelperks/" + setting.ToString(), "").Result;

            ProcessResponse(response);

            return true;
        }

        /// <summary>
        /// Encodes the token once here, unlike the purchase lookups, which encode it twice.
        /// </summary>
        public static String GetUserEmail(string token)
        {
            var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.Key + "user/?k=" + HttpUtility.UrlEncode(token)).Result;
            var result = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<SpecificResponseContainer<string>>(result).results;
            else
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
        }

        /// <summary>
        /// Every failure, a non-success status included, is rewrapped in a new Exception whose
        /// message holds the token, with the first error kept as the inner exception.
        /// </summary>
        public static Purchase GetTemporaryPurchase(string token)
        {
            try
            {
                var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.Key + "purchase/?k=" + HttpUtility.UrlEncode(HttpUtility.UrlEncode(token))).Result;
                var result = response.Content.ReadAsStringAsync().Result;

                if (response.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<SpecificResponseContainer<Purchase>>(result).results;
                else
                    throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + result);
            }
            catch(Exception ex)
            {
                throw new Exception("Failed retrieving purchase for this token: " + token,ex);
            }

        }

        /// <summary>
        /// Reports success only through the status code. Failures return false and are neither
        /// logged nor thrown.
        /// </summary>
        public static bool RemoveCard(string userGuid, string cardId)
        {
            var response = GetClient().DeleteAsync(ServiceUrls.ServiceBase + ServiceUrls.Card + userGuid + "/" + cardId).Result;
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sends the cookie value as a JSON string and gets back the user id. Any failure, whether
        /// a bad status, an unparsable body or a value that is not a GUID, returns an empty string.
        /// </summary>
        public static string GetUserGuidFromCookie(string cookieValue)
        {
            try
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(cookieValue), Encoding.UTF8, "application/json");

                var response = GetClient().PostAsync(ServiceUrls.ServiceBase + ServiceUrls.Key + "usercookie", content).Result;
                var result = response.Content.ReadAsStringAsync().Result;


                if (response.IsSuccessStatusCode)
                {
                    var userGuidString = JsonConvert.DeserializeObject<SpecificResponseContainer<String>>(result).results;
                    // Parsing then formatting normalizes the form: a GUID given in braces or
                    // without hyphens comes back as the lowercase hyphenated form.
                    var userGuid = Guid.Parse(userGuidString);
                    return userGuid.ToString().ToLower();
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Never throws: a non-success status or any exception returns a blank PerksResponse, so
        /// callers cannot tell "no perks" from a failed call.
        /// </summary>
        public static PerksResponse GetFuelPerks(string userGuid)
        {
            try
            {
                var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + "perks/" + userGuid).Result;
                var result = response.Content.ReadAsStringAsync().Result;

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<SpecificResponseContainer<PerksResponse>>(result).results;
                }
                else
                {
                    return new PerksResponse();
                }
            }
            catch (Exception)
            {
                return new PerksResponse();
            }
        }

        /// <summary>
        /// Returns the raw response body, quotes included, once ProcessResponse has confirmed
        /// success.
        /// </summary>
        public static string CreatePayPalPayment(string referenceId)
        {
            var response = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.PayPal + "/create/" + referenceId, "").Result;
            ProcessResponse(response);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The nonce and reference id are joined into the path without encoding. The successful
        /// body is parsed as a flat string map.
        /// </summary>
        public static Dictionary<string, string> CreateBraintreeTransaction(string nonce, string referenceId)
        {
            var response = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.PayPal + "/transaction/" + nonce + "/" + referenceId, "").Result;
            ProcessResponse(response);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Returns the raw body of the token route after throwing on any non-success status.
        /// </summary>
        public static string GetPayPalToken()
        {
            var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.PayPal + "/token").Result;
            ProcessResponse(response);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The configured domain name is appended to the "Session/" route. The body must be a JSON
        /// object, or JObject.Parse throws.
        /// </summary>
        public static JObject ApplePaySession()
        {
            var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.ApplePay + "Session/" + ServiceUrls.DomainForApplePay).Result;
            ProcessResponse(response);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// A failed inquiry does not throw. It is logged with the purchase reference and returns a
        /// response whose ResponseCode is "-1", so callers test that code instead of catching.
        /// </summary>
        public static EBTBalanceCheckResponse EBTBalanceInquiry(EBTBalanceCheck balanceCheck)
        {
            EBTBalanceCheckResponse balanceCheckResponse = null;
            
            var response = GetClient().PostAsJsonAsync(ServiceUrls.ServiceBase + ServiceUrls.Payment + ServiceUrls.EBTBalanceInquiry, balanceCheck).Result;
            var result = response.Content.ReadAsStringAsync().Result;
            
            if (!response.IsSuccessStatusCode)
            {                
                _log.Error($"[{balanceCheck.PurchaseReferenceId}]Failed EBTBalanceInquiry: {response.StatusCode} : {response.ReasonPhrase} --- {result}");

                balanceCheckResponse = new EBTBalanceCheckResponse() { ResponseCode = "-1" };
            }
            else
               balanceCheckResponse = JsonConvert.DeserializeObject<SpecificResponseContainer<EBTBalanceCheckResponse>>(result).results;

            return balanceCheckResponse;
        }

        /// <summary>
        /// Fetches order details by id. A non-success status logs and returns an empty
        /// OrderAdapterResponse, while exceptions are logged and rethrown.
        /// </summary>
        public static OrderAdapterResponse OrderAdapterGetOrderInfo(string orderId)
        {
            try
            {
                // Uses its own client over the shared handler, with the gateway subscription-key
                // header instead of the Basic credential, and disposes the client after the call.
                using (var client = new HttpClient(_handler, false))
                {
                    // The order id is appended to the base URL, and new Uri throws if the result
                    // is not an absolute URI.
                    var uri = new Uri(ServiceUrls.OrderAdapterUrl + orderId);

                    var request = new HttpRequestMessage(HttpMethod.Get, uri);

                    request.Headers.Add("Ocp-Apim-Subscription-Key", Settings.OrderAdapterSubscriptionKey);

                    var response = client.SendAsync(request).Result;

                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<OrderAdapterResponse>(response.Content.ReadAsStringAsync().Result);
                    }
                    else
                    {
                        _log.Error($"Failed to get order info from OrderAdapter, OrderId: {orderId}, StatusCode: {response.StatusCode}, ReasonPhrase: {response.ReasonPhrase}");
                        return new OrderAdapterResponse();
                    }
                }
            }
            catch(Exception ex)
            {
                _log.Error($"Failed to get order info from OrderAdapter, OrderId: {orderId}", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Calls the resubmit test route with the key. A non-success status logs and returns false,
        /// while transport exceptions are logged and rethrown.
        /// </summary>
        public static bool PaymentResubmitTest(string key)
        {
            try
            {
                var response = GetClient().GetAsync(ServiceUrls.ServiceBase + ServiceUrls.Purchase + "/resubmitTest/" + key).Result;
                if(!response.IsSuccessStatusCode)
                {
                    _log.Error($"Failed to resubmit purchase, Key: {key}, StatusCode: {response.StatusCode}, ReasonPhrase: {response.ReasonPhrase}");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update PaymentResubmitTest. Key " + key + ". Exception: ", ex);

                throw ex;
            }
        }

        /// <summary>
        /// The shared success check for most update calls: it reads the body first, so the thrown
        /// message can hold the service's reply, such as "NotFound: Not Found --- {…}". On a
        /// success status it does nothing.
        /// </summary>
        private static void ProcessResponse(HttpResponseMessage response)
        {
            var responseBody = response.Content.ReadAsStringAsync().Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(response.StatusCode.ToString() + ": " + response.ReasonPhrase + " --- " + responseBody);
            }
        }
    }
}
