/*
 * Bundles two purchase form models and saves them together. Save converts Purchase1 and Purchase2,
 * in that order, into payment Purchase objects through Populate, sends the pair in one call to
 * ServiceHelper.SaveMultiplePurchase, and returns its Key. Populate copies the amounts,
 * descriptive fields and client ids, fills defaults for payment date and audit fields, and keeps a
 * shipping address only when it holds something.
 */
using CydaVio.Applications.Payment.Web.Shared;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using PaymentModels = CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;

namespace CydaVio.Applications.Payment.Web.Models
{
    /// <summary>
    /// multiple purchases model
    /// </summary>
    public class MultiplePurchaseViewModel
    {
        public MultiplePurchaseViewModel() { }

        /// <summary>
        /// gets or sets first purchase model
        /// </summary>
        public PurchaseViewModel Purchase1 { get; set; }

        /// <summary>
        /// gets or sets second purchase model
        /// </summary>
        public PurchaseViewModel Purchase2 { get; set; }
        
        /// <summary>
        /// Sends multiple purchases to purchase service for save
        /// </summary>
        /// <returns>key</returns>
        public Key Save()
        {
            // Both models must be set; a null one makes Populate throw before anything is sent.
            return ServiceHelper.SaveMultiplePurchase(new List<Purchase>() { Populate(Purchase1), Populate(Purchase2) });
        }
        private PaymentModels.Purchase Populate(PurchaseViewModel viewModel)
        {
            PaymentModels.Purchase purchase = new PaymentModels.Purchase();
            //set properties    
            purchase.BannerCode = viewModel.BannerCode;
            purchase.Gratuity = viewModel.Gratuity;

            purchase.StoreNumber = viewModel.StoreNumber;
            purchase.OriginatingSite = viewModel.OriginatingSite;
            purchase.TotalAmount = viewModel.TotalAmount;
            purchase.SalesTax = viewModel.SalesTax;

            purchase.Fees = viewModel.Fees;
            purchase.Shipping = viewModel.Shipping;
            purchase.Savings = viewModel.Savings;
            purchase.ItemsDescription = viewModel.ItemsDescription;
            purchase.DestinationUrl = viewModel.DestinationUrl;
            // A missing payment date becomes the current local time.
            purchase.PaymentDate = viewModel.PaymentDate.HasValue ? viewModel.PaymentDate.Value : DateTime.Now;

            if (viewModel.ShippingAddress != null)
            {
                // LineTwo alone does not count, so an address with only a second line is sent as
                // null.
                if (!String.IsNullOrEmpty(viewModel.ShippingAddress.LineOne)
                    || !String.IsNullOrEmpty(viewModel.ShippingAddress.City)
                    || !String.IsNullOrEmpty(viewModel.ShippingAddress.State)
                    || !String.IsNullOrEmpty(viewModel.ShippingAddress.ZipCode)
                    )
                {
                    // Only the street, city, state and zip are copied; names and phone are not
                    // carried into this address.
                    purchase.ShippingAddress = new PaymentAddress
                    {
                        LineOne = viewModel.ShippingAddress != null ? viewModel.ShippingAddress.LineOne : "",
                        LineTwo = viewModel.ShippingAddress != null ? viewModel.ShippingAddress.LineTwo : "",
                        City = viewModel.ShippingAddress != null ? viewModel.ShippingAddress.City : "",
                        State = viewModel.ShippingAddress != null ? viewModel.ShippingAddress.State : "",
                        ZipCode = viewModel.ShippingAddress != null ? viewModel.ShippingAddress.ZipCode : ""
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

            // Audit fields are stamped with a fixed "System" user and the time of conversion, not
            // anything from the form.
            purchase.UpdatedBy = "System";
            purchase.UpdatedDate = DateTime.Now;
            purchase.CreatedBy = "System";
            purchase.CreatedDate = DateTime.Now;
            purchase.UserGuid = viewModel.UserGuid;

            //set client bindings that are used
            purchase.CustomerEmail = viewModel.CustomerEmail;
            purchase.CustomerReferenceId = viewModel.CustomerReferenceId;

            //set our fields that are passed to us
            purchase.OriginatingSiteOrderId = viewModel.OriginatingSiteOrderId;
            // PurchaseItems is passed through as given, with no parsing here.
            purchase.PurchaseItems = viewModel.PurchaseItems;

            purchase.IsRedFraudChecked = viewModel.IsRedFraudChecked;

            purchase.UseFuelPerks = viewModel.UseFuelPerks;
            // Delivery flags, delivery address, time slot and customer IP are not set by this
            // method, unlike PurchaseViewModel.Save.
            return purchase;
        }
    }
}
