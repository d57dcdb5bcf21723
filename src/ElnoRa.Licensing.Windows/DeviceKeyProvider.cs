namespace ElnoRa.Licensing.Windows;

/// <summary>Where the device signing key lives; sent on the wire as TPM_CNG / SOFTWARE_DPAPI.</summary>
public enum DeviceKeyProvider
{
    TpmCng,
    SoftwareDpapi
}
