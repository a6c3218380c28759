/*
 * Lists who the hold-funds payment authorisation is enabled for.
 */
namespace CydaVio.Applications.Payment.Web.Models
{
    public enum EnablePaymentAuthHoldFunds
    {
        OnForEveryone = 1,
        OffForEveryone = 2,
        OnForTeamMembersOnly = 3,
    }
}
