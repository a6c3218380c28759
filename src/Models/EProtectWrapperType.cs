/*
 * Lists which kind of wrapped value is meant: card number or PIN.
 */
namespace CydaVio.Applications.Payment.Web.Models
{
    public enum EProtectWrapperType
    {
        CardNumber = 0,
        PinNumber = 1,
    }
}
