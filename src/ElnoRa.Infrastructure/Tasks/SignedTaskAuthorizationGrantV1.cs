/*
 * Holds two immutable records: a draft binding a package hash to a device, key, local values and
 * approved create slots, and a grant giving a risk ceiling, allowed run modes, a validity window,
 * an optional run cap and a license flag.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Infrastructure;

public sealed record SignedTaskBindingDraftV1
{
    public string PackageHash { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceKeyId { get; init; } = "";
    /// <summary>
    /// Ordinal comparers make keys and slots match case-sensitively.
    /// </summary>
    public IReadOnlyDictionary<string, string> LocalValues { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);
    public IReadOnlySet<string> ApprovedCreateSlots { get; init; }
        = new HashSet<string>(StringComparer.Ordinal);
}

public sealed record SignedTaskAuthorizationGrantV1
{
    public string BindingProfileId { get; init; } = "";
    public string MaximumRiskLevel { get; init; } = "Low";
    /// <summary>
    /// The four mode flags default to false.
    /// </summary>
    public bool ManualAllowed { get; init; }
    public bool ScheduledAllowed { get; init; }
    public bool UnattendedAllowed { get; init; }
    public bool RemoteAllowed { get; init; }
    /// <summary>
    /// Each default reads the clock per instance, so an unset window spans 30 days from creation.
    /// </summary>
    public DateTimeOffset ValidFromUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ValidUntilUtc { get; init; } = DateTimeOffset.UtcNow.AddDays(30);
    public int? MaxRuns { get; init; }
    public string CreatedBy { get; init; } = "DesktopInteractiveUser";
    public bool LicenseAllowsExecution { get; init; }
}
