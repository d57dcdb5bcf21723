/*
 * Builds a LocalLicenseDecisionSource from the runtime configuration. State goes under
 * dataRoot\Licensing, public keys are read from beside the executable, and the user identity comes
 * from Windows. The Load call throws on an invalid configuration file.
 */
using System.Security.Principal;

namespace ElnoRa.Licensing.Windows;

public static class LicenseRuntimeFactory
{
    public static LocalLicenseDecisionSource Create(string dataRoot)
    {
        var configuration = LicenseRuntimeConfiguration.Load(AppContext.BaseDirectory);
        // Prefers the account SID string and falls back to the user name when the identity has no
        // user SID.
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        var licensingDirectory = Path.Combine(dataRoot, "Licensing");
        return new LocalLicenseDecisionSource(
            Path.Combine(licensingDirectory, "license-state.bin"),
            Path.Combine(AppContext.BaseDirectory, "license-public-keys.json"),
            licensingDirectory,
            sid,
            configuration.Issuer,
            configuration.Audience);
    }
}
