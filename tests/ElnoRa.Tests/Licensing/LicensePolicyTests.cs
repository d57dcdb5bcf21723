/*
 * Drives LicensePolicy.Evaluate with tokens from LicenseTestIssuer and checks the resulting
 * status, the denial reason and whether the task may run. It then checks EnforceTask for features
 * and concurrency. Each refusal case changes one input: the device, the expiry, the trusted time,
 * the product or the key set.
 */
using ElnoRa.Licensing;

namespace ElnoRa.Tests.Licensing;

public sealed class LicensePolicyTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Theory]
    [InlineData("TRIAL", 60, LicenseStatus.Trial)]
    [InlineData("ANNUAL", 10, LicenseStatus.ExpiringSoon)]
    public void ValidLicenseIsAccepted(string type, int daysLeft, LicenseStatus expected)
    {
        using var issuer = new LicenseTestIssuer();
        var (license, assertion) = issuer.Issue("dev", Now, type, Now.AddDays(daysLeft));

        var decision = LicensePolicy.Evaluate(license, assertion, issuer.Keys, LicenseTestIssuer.Issuer,
            LicenseProductConstants.Audience, "dev", LicenseTestIssuer.Time(Now, Now));

        Assert.Equal(expected, decision.Status);
        Assert.True(decision.CanExecuteRequestedTask);
        Assert.True(LicensePolicy.EnforceTask(decision, ["excel"], 0).CanExecuteRequestedTask);
    }

    [Theory]
    [InlineData("device", LicenseStatus.DeviceMismatch, LicenseDenialReason.DeviceMismatch)]
    [InlineData("expired", LicenseStatus.Expired, LicenseDenialReason.Expired)]
    [InlineData("rollback", LicenseStatus.OnlineValidationRequired, LicenseDenialReason.ClockRollbackDetected)]
    [InlineData("product", LicenseStatus.TamperDetected, LicenseDenialReason.TamperDetected)]
    [InlineData("foreignKey", LicenseStatus.TamperDetected, LicenseDenialReason.TamperDetected)]
    public void InvalidLicenseIsRefused(string fault, LicenseStatus status, LicenseDenialReason reason)
    {
        using var issuer = new LicenseTestIssuer();
        using var other = new LicenseTestIssuer();
        // Only the expired case gets an expiry one hour in the past, and only the product case
        // names another product. Every other case has 90 days left.
        var (license, assertion) = issuer.Issue("dev", Now, "ANNUAL", fault == "expired" ? Now.AddHours(-1) : Now.AddDays(90),
            fault == "product" ? "OtherProduct" : "ElnoRaDesktop");

        var decision = LicensePolicy.Evaluate(license, assertion, fault == "foreignKey" ? other.Keys : issuer.Keys,
            LicenseTestIssuer.Issuer, LicenseProductConstants.Audience, fault == "device" ? "other-device" : "dev",
            LicenseTestIssuer.Time(Now, fault == "rollback" ? Now.AddHours(1) : Now));

        Assert.Equal((status, reason), (decision.Status, decision.Reason));
        Assert.False(decision.CanExecuteRequestedTask);
    }

    [Fact]
    public void TaskNeedingAFeatureTheLicenseLacksIsNotEntitled()
    {
        using var issuer = new LicenseTestIssuer();
        var (license, assertion) = issuer.Issue("dev", Now, features: ["excel"]);
        var decision = LicensePolicy.Evaluate(license, assertion, issuer.Keys, LicenseTestIssuer.Issuer,
            LicenseProductConstants.Audience, "dev", LicenseTestIssuer.Time(Now, Now));

        var guarded = LicensePolicy.EnforceTask(decision, ["remote_worker"], 0);

        Assert.Equal(LicenseDenialReason.FeatureNotGranted, guarded.Reason);
        Assert.False(guarded.CanExecuteRequestedTask);
        // Passing 1 where the other calls pass 0 yields ConcurrencyLimitReached, and the issued
        // license sets MaxConcurrentTasks to 1.
        Assert.Equal(LicenseDenialReason.ConcurrencyLimitReached, LicensePolicy.EnforceTask(decision, ["excel"], 1).Reason);
    }
}
