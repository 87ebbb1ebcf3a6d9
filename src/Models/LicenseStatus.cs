/*
 * Possible outcomes of a licence check, with Valid as 0 and therefore the default.
 */
namespace JalroLor.Models
{
    public enum LicenseStatus
    {
        Valid,
        ConnectionError,
        NoLicenseFound,
        Expired,
        DeviceNotRegistered
    }
}
