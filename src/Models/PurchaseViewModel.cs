/*
 * Purchase form model that is itself a Purchase and can save itself. The parameterless constructor
 * fills every field with fixed values. Save copies the fields into a new payment Purchase, decides
 * delivery, builds the shipping and delivery addresses, and submits the purchase alone through
 * ServiceHelper.SaveMultipleExternalPurchase. The returned purchase key and first reference id
 * become the Key handed back to the caller.
 */
using CydaVio.Applications.Payment.Web.Configuration;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using PaymentModels = CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

namespace CydaVio.Applications.Payment.Web.Models
{
    /// <summary>
    /// Model for saving the purchase
    /// </summary>
    public class PurchaseViewModel : Purchase
    {
        /// <summary>
        /// Fields, dates and addresses are set in order, and later lines replace earlier ones, so
        /// the ShippingAddress and UserGuid that remain are the ones assigned last.
        /// </summary>
        public PurchaseViewModel()
        {
            _baseUri = ServiceUrls.ServiceBase;
            _purchaseUri = ServiceUrls.Purchase;
            _paymentUri = ServiceUrls.Payment;

            PaymentDate = DateTime.Now; 
            UserGuid = Guid.NewGuid().ToString();
            UpdatedDate = DateTime.Now;
            CreatedDate = DateTime.Now;
            var paymentAddress = new PaymentModels.PaymentAddress();
            paymentAddress.UpdatedDate = DateTime.Now;
            paymentAddress.CreatedDate = DateTime.Now;

            ShippingAddress = paymentAddress;
            CustomerIPAddress = "203.0.113.12";
            CustomerReferenceId = "757563";
            DestinationUrl = "https://grocery-staging.example/";
            IsDelivery = false;
            ItemsDescription = "None";
            OriginatingSite = "https://grocery-staging.example/";
            SalesTax = 1.06M;
            TotalAmount = 47.88M;

            // This address carries names and a phone number, which Save copies into both the
            // shipping and the delivery address.
            ShippingAddress = new PaymentModels.PaymentAddress { FirstName = "Test", LastName = "Customer", City = "Cincinnati", LineOne = "123 Main St", State = "OH", IsDeleted = false, ZipCode = "45209", Phone = "555-555-0100" };
            StoreNumber = "6515";
            UserGuid = "f3486273-8c13-40de-bd81-7a5f33c7d62e";
            BannerCode = "CS";
            PurchaseItems = "[{\"SKU\":\"00074534901645\",\"Name\":\"Store Brand TEST ITEM\",\"Quantity\":1,\"Weight\":null,\"Price\":\"2.99\",\"SubTotal\":\"2.\"},{\"SKU\":\"00236047000004\",\"Name\":\"Dietz \\u0026 Watson Ham Off The Bone\",\"Quantity\":1,\"Weight\":1.0,\"Price\":\"9.99\",\"SubTotal\":\"9.99\"},{\"SKU\":\"00030034935054\",\"Name\":\"Store Brand Vanilla Almond Granola\",\"Quantity\":2,\"Weight\":null,\"Price\":\"3.49\",\"SubTotal\":\"6.98\"},{\"SKU\":\"00030034931216\",\"Name\":\"Store Brand Soft Bath Tissue 12 Double Rolls\",\"Quantity\":2,\"Weight\":null,\"Price\":\"4.49\",\"SubTotal\":\"8.98\"},{\"SKU\":\"00030034053277\",\"Name\":\"Organic Pantry Organic Unsweetened Applesauce\",\"Quantity\":2,\"Weight\":null,\"Price\":\"2.99\",\"SubTotal\":\"5.98\"},{\"SKU\":\"00030034064778\",\"Name\":\"Organic Pantry Free Range Chicken Organic Broth\",\"Quantity\":3,\"Weight\":null,\"Price\":\"2.99\",\"SubTotal\":\"8.97\"}]";
        }

        /// <summary>
        /// These initializers and the constructor assign the same ServiceUrls values; as readonly
        /// fields they cannot change after construction.
        /// </summary>
        protected readonly string _baseUri = ServiceUrls.ServiceBase;
        protected readonly string _purchaseUri = ServiceUrls.Purchase;
        protected readonly string _paymentUri = ServiceUrls.Payment;
        public bool? IsResubmit { get; set; }
        /// <summary>
        /// When set, IsDeliveryOption overrides the inherited IsDelivery in Save; when left null,
        /// IsDelivery is used.
        /// </summary>
        public bool? IsDeliveryOption { get; set; }

        public PurchaseViewModel(PaymentModels.Purchase purchase)
        {

        }

        public Key Save()
        {
            // A fresh Purchase is built, so only the fields assigned here travel to the service; a
            // null PaymentDate becomes the current time.
            PaymentModels.Purchase purchase = new PaymentModels.Purchase
            {
                //set properties
                BannerCode = BannerCode,
                Gratuity = Gratuity,
                StoreNumber = StoreNumber,
                OriginatingSite = OriginatingSite,
                TotalAmount = TotalAmount,
                SalesTax = SalesTax,
                Fees = Fees,
                Shipping = Shipping,
                Savings = Savings,
                ItemsDescription = ItemsDescription,
                DestinationUrl = DestinationUrl,
                PaymentDate = PaymentDate ?? DateTime.Now,

                PurchaseItems = PurchaseItems,
                CustomerIPAddress = CustomerIPAddress
            };

            if (ShippingAddress != null)
            {
                // At least one of street, city, state or zip must be non-empty for a shipping
                // address to be sent; an all-empty address becomes null.
                if (!String.IsNullOrEmpty(ShippingAddress.LineOne)
                    || !String.IsNullOrEmpty(ShippingAddress.City)
                    || !String.IsNullOrEmpty(ShippingAddress.State)
                    || !String.IsNullOrEmpty(ShippingAddress.ZipCode)
                )
                    {
                        purchase.ShippingAddress = new PaymentAddress
                        {
                            FirstName = ShippingAddress != null ? ShippingAddress.FirstName : "",
                            LastName = ShippingAddress != null ? ShippingAddress.LastName : "",
                            LineOne = ShippingAddress != null ? ShippingAddress.LineOne : "",
                            LineTwo = ShippingAddress != null ? ShippingAddress.LineTwo : "",
                            City = ShippingAddress != null ? ShippingAddress.City : "",
                            State = ShippingAddress != null ? ShippingAddress.State : "",
                            ZipCode = ShippingAddress != null ? ShippingAddress.ZipCode : "",
                            Phone = ShippingAddress != null ? ShippingAddress.Phone : "",
                        };
                    }
                    else
                {
                    purchase.ShippingAddress = null;
                }
            }
            else
            {
                purchase.ShippingAddress = null;
            }

            // Example: IsDeliveryOption false with IsDelivery true gives a pickup, because the
            // option wins whenever it has a value.
            purchase.IsDelivery = IsDeliveryOption.HasValue ? IsDeliveryOption.Value : IsDelivery;

            if (purchase.IsDelivery)
            {
                // The delivery address is a copy of the form's shipping address; if
                // ShippingAddress is null every part is an empty string, so a delivery purchase
                // always carries a non-null DeliveryAddress.
                purchase.DeliveryAddress = new PaymentAddress
                {
                    FirstName = ShippingAddress != null ? ShippingAddress.FirstName : "",
                    LastName = ShippingAddress != null ? ShippingAddress.LastName : "",
                    LineOne = ShippingAddress != null ? ShippingAddress.LineOne : "",
                    LineTwo = ShippingAddress != null ? ShippingAddress.LineTwo : "",
                    City = ShippingAddress != null ? ShippingAddress.City : "",
                    State = ShippingAddress != null ? ShippingAddress.State : "",
                    ZipCode = ShippingAddress != null ? ShippingAddress.ZipCode : "",
                    Phone = ShippingAddress != null ? ShippingAddress.Phone : "",
                };
            }

            // Audit fields use the fixed "System" user and the save time.
            purchase.UpdatedBy = "System";
            purchase.UpdatedDate = DateTime.Now;
            purchase.CreatedBy = "System";
            purchase.CreatedDate = DateTime.Now;
            purchase.UserGuid = UserGuid;

            //set client bindings that are used
            purchase.CustomerEmail = CustomerEmail;
            purchase.CustomerReferenceId = CustomerReferenceId;

            //set our fields that are passed to us
            purchase.OriginatingSiteOrderId = OriginatingSiteOrderId;

            purchase.IsRedFraudChecked = IsRedFraudChecked;


            purchase.CustomerIPAddress = CustomerIPAddress;

            purchase.UseFuelPerks = UseFuelPerks;

            purchase.PreviousPurchaseReferenceId = PreviousPurchaseReferenceId;

            purchase.TimeSlot = TimeSlot;

            // The purchase is sent as a one-item list to the multiple-purchase endpoint.
            var purchaseKey = CydaVio.Applications.Payment.Web.Shared.ServiceHelper.SaveMultipleExternalPurchase(new List<Purchase>() { purchase });

            // First throws if the service returns no reference ids, and Guid.Parse throws
            // FormatException if the first one is not a GUID.
            return new Key
            {
                Value = purchaseKey.PurchaseKey,
                ReferenceId = Guid.Parse(purchaseKey.PurchaseReferenceIds.First())
            };            
        }
    }
}
