/*
 * Fills the resubmit confirmation page from the first saved purchase. The order total and delivery
 * flag come from the purchase, the order reference and phone come from the order adapter lookup,
 * and the pickup or delivery window is built from the purchase time slot. The address shown is the
 * delivery address for deliveries. Otherwise it is the store's address fetched by store number, or
 * blank when no usable store is found.
 */
using CydaVio.Applications.Payment.Web.Shared;
using CydaVio.Business.DigitalCommerce.Common.Models.Locations;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using PaymentModels = CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

namespace CydaVio.Applications.Payment.Web.Models
{
    public class ResubmitSuccessModel : StyledViewModel
    {
        public bool IsResubmit { get; set; }

        public bool ResubIsDelivery { get; set; }

        public string ResubOrderID { get; set; }

        public string ResubPhoneNumber { get; set; }

        public string ResubAddressLocationName { get; set; }

        public string ResubAddressLineOne { get; set; }

        public string ResubAddressLineTwo { get; set; }

        public string ResubAddressCity { get; set; }

        public string ResubAddressState { get; set; }

        public string ResubAddressZipCode { get; set; }

        public string ResubPickupOrDeliveryDate { get; set; }

        public string ResubPickupOrDeliveryTime { get; set; }

        public decimal ResubOrderTotal { get; set; }

        public virtual void PopulateResubFields(List<Purchase> purchases)
        {
            // Only the first purchase is used; an empty list makes First throw.
            var purchase = purchases.First();

            ResubIsDelivery = purchase.IsDelivery;

            // Replaced below by the adapter's orderRefId once the lookup returns.
            ResubOrderID = purchase.OriginatingSiteOrderId;

            ResubOrderTotal = purchase.TotalAmount;

            var OrderAdapterResponse = ServiceHelper.OrderAdapterGetOrderInfo(purchase.OriginatingSiteOrderId);

            // A ten-character phone such as "5555550100" is shown as "(555) 555-0100"; any other
            // length is shown unchanged, and a null phone throws.
            if (OrderAdapterResponse.phone.Length == 10)
            {
                ResubPhoneNumber = "(" + OrderAdapterResponse.phone.Substring(0, 3) + ") " + OrderAdapterResponse.phone.Substring(3, 3) + "-" + OrderAdapterResponse.phone.Substring(6, 4);
            }
            else
            {
                ResubPhoneNumber = OrderAdapterResponse.phone;
            }
            ResubOrderID = OrderAdapterResponse.orderRefId;

            // The window reads as abbreviated weekday, month, day and year, followed by short
            // start and end times in the current culture; StartDate and EndDate must parse as
            // dates or DateTimeOffset.Parse throws.
            var date = string.Format("{0:ddd, MMM d, yyyy}", DateTimeOffset.Parse(purchase.TimeSlot.StartDate));
            var starttime = string.Format("{0:t}", DateTimeOffset.Parse(purchase.TimeSlot.StartDate));
            var endtime = string.Format("{0:t}", DateTimeOffset.Parse(purchase.TimeSlot.EndDate));

            ResubPickupOrDeliveryDate = date + ", " + starttime + " - " + endtime;

            if (purchase.IsDelivery)
            {
                ResubAddressLocationName = "";
                ResubAddressLineOne = purchase.DeliveryAddress.LineOne != null ? purchase.DeliveryAddress.LineOne : "";
                // Hyphens are stripped from the second address line, here and for store addresses.
                ResubAddressLineTwo = purchase.DeliveryAddress.LineTwo != null ? purchase.DeliveryAddress.LineTwo.Replace("-", "") : "";
                ResubAddressCity = purchase.DeliveryAddress.City != null ? purchase.DeliveryAddress.City : "";
                ResubAddressState = purchase.DeliveryAddress.State != null ? purchase.DeliveryAddress.State : "";
                ResubAddressZipCode = purchase.DeliveryAddress.ZipCode != null ? purchase.DeliveryAddress.ZipCode : "";
            }
            else
            {
                int? storeNumber = null;
                int parseStoreNumber;
                // A store number that does not parse as an integer leaves storeNumber null, which
                // falls through to blank address fields.
                if (Int32.TryParse(purchase.StoreNumber, out parseStoreNumber))
                {
                    storeNumber = parseStoreNumber;
                }

                // The MFCLocation store number is treated like no store: no lookup is made and the
                // address stays blank.
                if (storeNumber != null && storeNumber != Configuration.Settings.MFCLocation)
                {
                    // One store service call per populate, made only for pickups at an ordinary
                    // store.
                    LocationModel storeLocation = ServiceHelper.GetStoreInfo(storeNumber.Value);

                    ResubAddressLocationName = storeLocation.Name != null ? storeLocation.Name.ToString() : "";

                    ResubAddressLineOne = storeLocation.Address.lineOne != null ? storeLocation.Address.lineOne : "";
                    ResubAddressLineTwo = storeLocation.Address.lineTwo != null ? storeLocation.Address.lineTwo.Replace("-", "") : "";
                    ResubAddressCity = storeLocation.Address.City != null ? storeLocation.Address.City : "";
                    ResubAddressState = storeLocation.Address.State.Abbreviation != null ? storeLocation.Address.State.Abbreviation : "";
                    ResubAddressZipCode = storeLocation.Address.Zip != null ? storeLocation.Address.Zip : "";
                }
                else
                {
                    ResubAddressLocationName = "";
                    ResubAddressLineOne = "";
                    ResubAddressLineTwo = "";
                    ResubAddressCity = "";
                    ResubAddressState = "";
                    ResubAddressZipCode = "";
                }
            }
        }
    }
}
