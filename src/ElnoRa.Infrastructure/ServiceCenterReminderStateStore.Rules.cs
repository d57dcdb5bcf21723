using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ServiceCenterReminderStateStore
{
    /// <summary>
    /// Accepts only schema 1, a fingerprint that is empty or exactly 64 hex digits, and thresholds
    /// taken from the policy list, no more of them than the list holds.
    /// </summary>
    private static bool IsValid(LicenseReminderState state) =>
        state.SchemaVersion == 1 &&
        (state.LastLicenseFingerprint.Length == 0 ||
            (state.LastLicenseFingerprint.Length == 64 && state.LastLicenseFingerprint.All(Uri.IsHexDigit))) &&
        state.ShownThresholds.Count <= LicenseReminderPolicy.Thresholds.Count &&
        state.ShownThresholds.All(LicenseReminderPolicy.Thresholds.Contains);

    /// <summary>
    /// Uppercases the fingerprint and keeps unique thresholds in descending order, so the stored
    /// form does not depend on input order or repeats.
    /// </summary>
    private static LicenseReminderState Normalize(LicenseReminderState state) =>
        state with
        {
            LastLicenseFingerprint = state.LastLicenseFingerprint.ToUpperInvariant(),
            ShownThresholds = state.ShownThresholds.Distinct().OrderDescending().ToArray()
        };
}
