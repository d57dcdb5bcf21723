/*
 * Keeps per-license reminder state and the decision records a reminder check returns, plus private
 * helpers for that check. A snapshot qualifies for reminders by status alone. Its plan, status and
 * expiry are hashed into a fingerprint that changes whenever any of the three changes. A
 * no-reminder decision passes the given state through unchanged as the next state.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Core;

public sealed record LicenseReminderState
{
    public int SchemaVersion { get; init; } = 1;
    public string LastLicenseFingerprint { get; init; } = "";
    public IReadOnlyList<int> ShownThresholds { get; init; } = [];
    public DateTimeOffset? SnoozedUntilUtc { get; init; }
    public DateTimeOffset? LastShownAtUtc { get; init; }
}

public sealed record LicenseReminderDecision
{
    public required bool ShouldShow { get; init; }
    public int? ThresholdDays { get; init; }
    public string Message { get; init; } = "";
    public required LicenseReminderState NextState { get; init; }
    public required bool StateChanged { get; init; }
}

public static partial class LicenseReminderPolicy
{
    /// <summary>
    /// Day counts in descending order, from 30 down to 0.
    /// </summary>
    public static readonly IReadOnlyList<int> Thresholds = [30, 14, 7, 3, 1, 0];

    /// <summary>
    /// Five statuses qualify, and any other status, including a plain valid one, gets no reminder.
    /// </summary>
    private static bool IsEligible(LicenseSnapshot snapshot) =>
        snapshot.Status is ServiceCenterLicenseStatus.Expiring
            or ServiceCenterLicenseStatus.Expired
            or ServiceCenterLicenseStatus.Disabled
            or ServiceCenterLicenseStatus.Unlicensed
            or ServiceCenterLicenseStatus.ValidationError;

    /// <summary>
    /// Parts are joined with '|', with expiry as a round-trip UTC timestamp or "none" when absent.
    /// The SHA-256 digest comes back as uppercase hex, so a renewal that only moves the expiry
    /// still gives a new fingerprint.
    /// </summary>
    private static string CreateFingerprint(LicenseSnapshot snapshot)
    {
        var value = string.Join("|",
            snapshot.PlanId,
            snapshot.Status,
            snapshot.ExpiresAtUtc?.UtcDateTime.ToString("O") ?? "none");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// The caller reports through stateChanged whether the passed state differs from what it
    /// started with.
    /// </summary>
    private static LicenseReminderDecision NoReminder(LicenseReminderState state, bool stateChanged) =>
        new() { ShouldShow = false, NextState = state, StateChanged = stateChanged };
}
