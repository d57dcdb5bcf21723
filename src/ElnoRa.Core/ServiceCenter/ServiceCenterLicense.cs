/*
 * Implicitly numbered 0 to 6; inserting a member renumbers every member after it.
 */
namespace ElnoRa.Core;

public enum ServiceCenterLicenseStatus
{
    Unlicensed,
    Trial,
    Active,
    Expiring,
    Expired,
    Disabled,
    ValidationError
}
