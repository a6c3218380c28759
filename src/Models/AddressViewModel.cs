/*
 * Carries a postal address between a web form and the payment layer's PaymentAddress. The data
 * annotations validate and label the form input. The constructor copies an existing PaymentAddress
 * in, and the PaymentAddress property builds a new one from the current values.
 */
using System.ComponentModel;
using CydaVio.Business.DigitalCommerce.PaymentModels.Models.Purchases;
using System.ComponentModel.DataAnnotations;

namespace CydaVio.Applications.Payment.Web.Models
{
    public class AddressViewModel
    {
        public int AddressId { get; set; }

        [Required(ErrorMessage = "* required")]
        [MaxLength(128, ErrorMessage = "Too many characters")]
        [DisplayName("Street Address")]
        public string LineOne { get; set; }

        [MaxLength(128, ErrorMessage = "Too many characters")]
        [DisplayName(" ")]
        public string LineTwo { get; set; }

        [MaxLength(64, ErrorMessage = "Too many characters")]
        [Required(ErrorMessage = "* required")]
        public string City { get; set; }

        [Required(ErrorMessage = "* required")]
        public string State { get; set; }

        /// <summary>
        /// Accepts five digits, optionally followed by a hyphen or whitespace and four more digits.
        /// For example, "12345" and "12345-6789" pass, but "1234" fails.
        /// </summary>
        [RegularExpression("^\\d{5}(?:[-\\s]\\d{4})?$", ErrorMessage = "Invalid zip code")]
        [Required(ErrorMessage = "* required")]
        [DisplayName("Zip Code")]
        public string ZipCode { get; set; }

        /// <summary>
        /// Builds a new PaymentAddress on every read, so edits to the returned object don't flow
        /// back into this view model.
        /// </summary>
        public PaymentAddress PaymentAddress
        {
            get
            {
                PaymentAddress p = new PaymentAddress();
                p.Id = AddressId;
                p.LineOne = LineOne;
                p.LineTwo = LineTwo;
                p.City = City;
                p.State = State;
                p.ZipCode = ZipCode;
                return p;
            }
        }

        /// <summary>
        /// A null model leaves every property at its default, the same as the parameterless
        /// constructor.
        /// </summary>
        public AddressViewModel(PaymentAddress addressModel)
        {
            if (addressModel != null)
            {
                AddressId = addressModel.Id;
                LineOne = addressModel.LineOne;
                LineTwo = addressModel.LineTwo;
                City = addressModel.City;
                State = addressModel.State;
                ZipCode = addressModel.ZipCode;
            }
        }

        public AddressViewModel()
        {
            
        }
    }
}
