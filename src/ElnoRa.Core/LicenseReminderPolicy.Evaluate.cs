/*
 * Decides from a license snapshot and the stored reminder state whether a reminder is due now, and
 * returns the next state for the caller to keep. A changed license fingerprint resets that state;
 * an ineligible or snoozed license, a remaining-day count above every threshold, or a threshold
 * already shown all yield no reminder.
 */
namespace ElnoRa.Core;

public static partial class LicenseReminderPolicy
{
    /// <summary>
    /// Decides whether the license reminder is shown now: once per threshold of remaining days (30, 14, 7, 3, 1, 0)
    /// while the license is expiring or no longer usable, starting over when the license changes.
    /// </summary>
    public static LicenseReminderDecision Evaluate(LicenseSnapshot snapshot, LicenseReminderState state, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(state);
        var fingerprint = CreateFingerprint(snapshot);
        var changed = !string.Equals(state.LastLicenseFingerprint, fingerprint, StringComparison.Ordinal);
        // A different fingerprint starts from a fresh state, so thresholds already shown for the
        // previous license can fire again.
        var current = changed ? new LicenseReminderState { LastLicenseFingerprint = fingerprint } : state;
        if (!IsEligible(snapshot) || current.SnoozedUntilUtc > nowUtc) return NoReminder(current, changed);
        // A missing remaining-day count counts as 0, and negative counts are clamped to 0.
        var remainingDays = Math.Max(0, snapshot.RemainingDays ?? 0);
        if (!Thresholds.Any(item => remainingDays <= item)) return NoReminder(current, changed);
        // Picks the tightest threshold reached, e.g. 10 remaining days with thresholds 30, 14 and
        // 7 gives 14.
        var threshold = Thresholds.Where(item => remainingDays <= item).Min();
        if (current.ShownThresholds.Contains(threshold)) return NoReminder(current, changed);
        // The next state records the threshold and the time, so the same threshold stays silent on
        // later calls.
        return new LicenseReminderDecision
        {
            ShouldShow = true,
            ThresholdDays = threshold,
            Message = snapshot.Status == ServiceCenterLicenseStatus.Expiring
                ? $"Your ElnoRa license ({snapshot.PlanName}) expires in {remainingDays} day(s). Renew it on the License page so new tasks can keep starting."
                : $"Your ElnoRa license ({snapshot.PlanName}) is {snapshot.Status}. New tasks cannot start until it is renewed or validated on the License page; running tasks, logs and configuration stay available.",
            NextState = current with { ShownThresholds = [.. current.ShownThresholds, threshold], LastShownAtUtc = nowUtc },
            StateChanged = true
        };
    }
}
