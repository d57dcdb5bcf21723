/*
 * LicenseReminderPolicy.Evaluate takes a license snapshot, the reminder state left by the previous
 * evaluation and the current time. It returns whether to show a reminder, the threshold in days
 * that applies, and the state to pass to the next call. The rows expect threshold 14 for Expiring
 * at 10 days left, and no reminder for Expiring at 45 days or Active at 5. Expired and Unlicensed
 * get threshold 0.
 */
using ElnoRa.Core;

namespace ElnoRa.Tests.Desktop;

/// <summary>The license reminder the desktop shows when its main window opens.</summary>
public sealed class LicenseReminderPolicyTests
{
    /// <summary>
    /// A fixed clock makes the expiry in Snapshot exactly Now plus the given days.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(ServiceCenterLicenseStatus.Expiring, 10, true, 14)]
    [InlineData(ServiceCenterLicenseStatus.Expiring, 45, false, null)]
    [InlineData(ServiceCenterLicenseStatus.Expired, 0, true, 0)]
    [InlineData(ServiceCenterLicenseStatus.Unlicensed, 0, true, 0)]
    [InlineData(ServiceCenterLicenseStatus.Active, 5, false, null)]
    public void ReminderFollowsStatusAndRemainingDays(ServiceCenterLicenseStatus status, int days, bool shown, int? threshold)
    {
        var decision = LicenseReminderPolicy.Evaluate(Snapshot(status, days), new LicenseReminderState(), Now);

        Assert.Equal(shown, decision.ShouldShow);
        Assert.Equal(threshold, decision.ThresholdDays);
    }

    [Fact]
    public void ThresholdIsShownOnceAndAgainAfterTheLicenseChanges()
    {
        var first = LicenseReminderPolicy.Evaluate(Snapshot(ServiceCenterLicenseStatus.Expiring, 6), new LicenseReminderState(), Now);
        // Passing first.NextState back in suppresses the reminder for the same snapshot and
        // threshold.
        var repeated = LicenseReminderPolicy.Evaluate(Snapshot(ServiceCenterLicenseStatus.Expiring, 6), first.NextState, Now);
        // Only the plan name differs from the previous snapshot, yet the reminder shows again, so
        // the stored state depends on more than the threshold.
        var renewedPlan = LicenseReminderPolicy.Evaluate(Snapshot(ServiceCenterLicenseStatus.Expiring, 6, "Enterprise"), repeated.NextState, Now);

        Assert.True(first.ShouldShow);
        Assert.False(repeated.ShouldShow);
        Assert.True(renewedPlan.ShouldShow);
    }

    /// <summary>
    /// Uses the status's enum name as its display text and Now plus days as the expiry; every other
    /// argument is fixed.
    /// </summary>
    private static LicenseSnapshot Snapshot(ServiceCenterLicenseStatus status, int days, string plan = "Standard") =>
        LicenseSnapshotFactory.Create("2.1.1", "LIC-123456789", plan, status, status.ToString(), Now, Now.AddDays(days), ["excel"], null, null);
}
