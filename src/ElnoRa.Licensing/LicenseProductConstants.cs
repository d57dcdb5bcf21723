namespace ElnoRa.Licensing;

public static class LicenseProductConstants
{
    /// <summary>Audience of licenses and validation assertions issued to the desktop client.</summary>
    public const string Audience = "elnora-desktop";
}
