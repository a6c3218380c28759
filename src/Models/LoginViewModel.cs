/*
 * Login form model that can pre-fill the user name for a key.
 */
using CydaVio.Applications.Payment.Web.Configuration;
using CydaVio.Applications.Payment.Web.Shared;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Web;

namespace CydaVio.Applications.Payment.Web.Models
{
    public class LoginViewModel : StyledViewModel
    {
        public string Key { get; set; }

        [Required]
        public string UserName { get; set; }

        [Required]
        public string Password { get; set; }

        public string BannerCode { get; set; }

        public LoginViewModel() { }
        public LoginViewModel(string key)
        {
            Key = key;
            // Any failure of the email lookup leaves UserName empty instead of stopping the page,
            // so the user can still type a name.
            try
            {
                UserName = ServiceHelper.GetUserEmail(key);
            }
            catch (Exception)
            {
                UserName = "";
            }
        }
    }
}
