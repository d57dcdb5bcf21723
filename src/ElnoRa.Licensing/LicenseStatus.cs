namespace ElnoRa.Licensing;

public enum LicenseStatus
{
    Unknown = 0,
    Trial,
    Active,
    ExpiringSoon,
    OfflineGrace,
    OnlineValidationRequired,
    Expired,
    Revoked,
    Suspended,
    TamperDetected,
    DeviceMismatch
}
