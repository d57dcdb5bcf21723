/*
 * Turns the local license decision state into a LicenseSnapshot for the Service Center and into
 * display text. Capture reads the status details and looks up the online license id, then passes
 * both to the static Project. Project picks a reason code and maps the status through MapStatus.
 * StatusText reads a snapshot back, letting certain reason codes take precedence over the mapped
 * status.
 */
using ElnoRa.Core;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Desktop.ServiceCenter;

/// <summary>Projects <see cref="LocalLicenseDecisionSource"/> state to a <see cref="LicenseSnapshot"/>.</summary>
public sealed class LicenseSnapshotAdapter
{
    private readonly LocalLicenseDecisionSource _license;
    private readonly string _clientVersion;

    public LicenseSnapshotAdapter(LocalLicenseDecisionSource license, string clientVersion)
    {
        _license = license;
        _clientVersion = clientVersion;
    }

    public LicenseSnapshot Capture()
    {
        var details = _license.GetStatusDetails();
        string? licenseId = null;
        // An Unknown status skips the online lookup and leaves the license id null. The three
        // listed exception types are swallowed and also leave it null; any other exception
        // propagates.
        if (details.Decision.Status != LicenseStatus.Unknown)
        {
            try { licenseId = _license.GetOnlineLicenseSnapshot().LicenseId; }
            catch (Exception ex) when (ex is InvalidOperationException or ProtectedStateException or LicenseTokenException) { }
        }
        return Project(details, licenseId, _clientVersion);
    }

    public static LicenseSnapshot Project(LocalLicenseStatusDetails details, string? licenseId, string clientVersion)
    {
        ArgumentNullException.ThrowIfNull(details);
        var d = details.Decision;
        // A decision with no denial reason that is not Active uses its status name as the reason,
        // so OfflineGrace with reason None gives "OfflineGrace". An Active decision with no reason
        // gives "None".
        var reason = d.Reason == LicenseDenialReason.None && d.Status != LicenseStatus.Active
            ? d.Status.ToString()
            : d.Reason.ToString();
        return LicenseSnapshotFactory.Create(clientVersion, licenseId, details.Edition, MapStatus(d.Status), reason,
            d.EffectiveNowUtc, d.ExpiresAtUtc, d.Features, details.LastSuccessfulValidationUtc, details.NextValidationAtUtc);
    }

    /// <summary>
    /// OfflineGrace, OnlineValidationRequired and any other unlisted status fall to
    /// ValidationError.
    /// </summary>
    public static ServiceCenterLicenseStatus MapStatus(LicenseStatus status) => status switch
    {
        LicenseStatus.Unknown => ServiceCenterLicenseStatus.Unlicensed,
        LicenseStatus.Trial => ServiceCenterLicenseStatus.Trial,
        LicenseStatus.Active => ServiceCenterLicenseStatus.Active,
        LicenseStatus.ExpiringSoon => ServiceCenterLicenseStatus.Expiring,
        LicenseStatus.Expired => ServiceCenterLicenseStatus.Expired,
        LicenseStatus.Suspended or LicenseStatus.Revoked => ServiceCenterLicenseStatus.Disabled,
        _ => ServiceCenterLicenseStatus.ValidationError,
    };

    /// <summary>
    /// Reason codes are matched by the enum names that Project writes, and they take precedence
    /// over the status. An OfflineGrace decision maps to ValidationError yet shows "Offline grace
    /// period".
    /// </summary>
    public static string StatusText(LicenseSnapshot snapshot) => snapshot.ReasonCode switch
    {
        nameof(LicenseStatus.OfflineGrace) => "Offline grace period",
        nameof(LicenseStatus.OnlineValidationRequired) => "Online validation required",
        nameof(LicenseDenialReason.TamperDetected) => "Integrity anomaly detected",
        nameof(LicenseDenialReason.DeviceMismatch) => "Device mismatch",
        _ => snapshot.Status switch
        {
            ServiceCenterLicenseStatus.Unlicensed => "Not activated",
            ServiceCenterLicenseStatus.Trial => "Trial",
            ServiceCenterLicenseStatus.Active => "Active",
            ServiceCenterLicenseStatus.Expiring => "Expiring",
            ServiceCenterLicenseStatus.Expired => "Expired",
            ServiceCenterLicenseStatus.Disabled => "Disabled",
            _ => "Validation error"
        }
    };
}
