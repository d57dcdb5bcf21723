/*
 * Reports which process-hardening mitigations were applied under a given profile.
 */
namespace ElnoRa.Licensing.Windows;

public sealed record WindowsProcessHardeningResult(
    WindowsProcessHardeningProfile Profile,
    bool DllSearchRestricted,
    bool RemoteImagesBlocked,
    bool LowIntegrityImagesBlocked,
    bool System32Preferred,
    bool LegacyExtensionPointsDisabled)
{
    /// <summary>
    /// The Excel profile requires System32 preference, and every other profile requires it off.
    /// </summary>
    public bool FullyApplied => DllSearchRestricted
        && RemoteImagesBlocked
        && LowIntegrityImagesBlocked
        && (Profile == WindowsProcessHardeningProfile.Excel ? System32Preferred : !System32Preferred)
        && LegacyExtensionPointsDisabled;
}
