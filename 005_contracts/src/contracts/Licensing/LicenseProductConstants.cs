namespace ElnoRa.Licensing;

public static class LicenseProductConstants
{
    /// <summary>Product id that signed licences must carry.</summary>
    public const string ProductId = "ElnoRaDesktop";

    /// <summary>Audience of licences and validation assertions issued to the desktop client.</summary>
    public const string Audience = "elnora-desktop";
}
