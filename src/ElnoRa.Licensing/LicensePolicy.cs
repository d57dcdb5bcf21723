/*
 * Turns a signed license and a signed validation assertion into one LicensePolicyDecision.
 * Evaluate verifies both tokens against the server keys, cross-checks the claims they share, binds
 * the license to the device thumbprint, checks protocol minimums and then judges status against
 * trusted time. The first failing check decides the result. EnforceTask then narrows a finished
 * decision for a single task.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElnoRa.Licensing;

public static class LicensePolicy
{
    /// <summary>
    /// Decisions returned before the clock check come from Denied, with no features and zero task
    /// slots. Later ones come from the local Result, which also carries the expiry, the offline
    /// deadline and the granted features.
    /// </summary>
    public static LicensePolicyDecision Evaluate(
        string licenseJws,
        string validationAssertionJws,
        Es256KeySet serverKeys,
        string expectedIssuer,
        string expectedAudience,
        string expectedDeviceThumbprint,
        TrustedTimeResult trustedTime)
    {
        // Both artifacts must verify independently before exact-equality cross-binding is considered.
        ServerLicenseClaims license;
        ValidationAssertionClaims assertion;
        try
        {
            license = StrictJws.Verify<ServerLicenseClaims>(licenseJws, "OFD-LICENSE+jws", serverKeys);
            assertion = StrictJws.Verify<ValidationAssertionClaims>(validationAssertionJws, "OFD-VALIDATION+jws", serverKeys);
        }
        catch (LicenseTokenException)
        {
            return Denied(LicenseStatus.TamperDetected, LicenseDenialReason.TamperDetected, trustedTime.EffectiveNowUtc);
        }

        // Exact treats two nulls as equal, so an optional claim missing from both tokens still
        // matches. Any other difference between the tokens, or from the expected issuer, audience
        // or product, counts as tampering.
        var signedValuesMatch = Exact(license.Issuer, expectedIssuer)
            && Exact(license.Audience, expectedAudience)
            && Exact(assertion.Issuer, expectedIssuer)
            && Exact(assertion.Audience, expectedAudience)
            && Exact(license.LicenseId, assertion.LicenseId)
            && Exact(license.DeviceId, assertion.DeviceId)
            && license.EntitlementRevision == assertion.EntitlementRevision
            && Exact(license.Product, "ElnoRaDesktop")
            && Exact(license.MinimumClientVersion, assertion.MinimumClientVersion)
            && license.MinimumIntegrityProtocol == assertion.MinimumIntegrityProtocol
            && license.SecurityEpoch == assertion.SecurityEpoch;
        if (!signedValuesMatch)
        {
            return Denied(LicenseStatus.TamperDetected, LicenseDenialReason.TamperDetected, trustedTime.EffectiveNowUtc);
        }

        if (!Exact(license.Confirmation.JwkThumbprint, expectedDeviceThumbprint))
        {
            return Denied(LicenseStatus.DeviceMismatch, LicenseDenialReason.DeviceMismatch, trustedTime.EffectiveNowUtc);
        }

        // Missing minimums default to the weakest requirement. Signed values outside these ranges
        // count as tampering, not as a version gap.
        var minimumClientVersion = license.MinimumClientVersion ?? "0.0.0";
        var minimumProtocol = license.MinimumIntegrityProtocol ?? 1;
        var minimumEpoch = license.SecurityEpoch ?? 0;
        if (!SecurityProtocol.IsValidReleaseVersion(minimumClientVersion)
            || minimumProtocol < 1
            || minimumProtocol > 1000
            || minimumEpoch < 0
            || minimumEpoch > 1000000)
        {
            return Denied(LicenseStatus.TamperDetected, LicenseDenialReason.TamperDetected, trustedTime.EffectiveNowUtc);
        }
        // With current protocol 2 and epoch 1, a license that demands protocol 3, epoch 2 or a
        // newer client version asks for online validation rather than tampering.
        if (!SecurityProtocol.IsVersionAtLeast(SecurityProtocol.CurrentClientVersion, minimumClientVersion)
            || SecurityProtocol.CurrentIntegrityProtocol < minimumProtocol
            || SecurityProtocol.CurrentSecurityEpoch < minimumEpoch)
        {
            return Denied(LicenseStatus.OnlineValidationRequired, LicenseDenialReason.ProtocolMismatch, trustedTime.EffectiveNowUtc);
        }

        var now = trustedTime.EffectiveNowUtc;
        var notBefore = DateTimeOffset.FromUnixTimeSeconds(license.NotBefore);
        DateTimeOffset? expiresAt = license.ExpiresAt is { } expiresAtUnix ? DateTimeOffset.FromUnixTimeSeconds(expiresAtUnix) : null;
        var offlineUntil = DateTimeOffset.FromUnixTimeSeconds(assertion.OfflineValidUntil);
        var assertionIssuedAt = DateTimeOffset.FromUnixTimeSeconds(assertion.IssuedAt);
        var assertionExpiresAt = DateTimeOffset.FromUnixTimeSeconds(assertion.ExpiresAt);
        // Falls back to an empty array when Features is null so this line cannot throw. The
        // semantic check below rejects the null case.
        var features = new HashSet<string>(license.Features ?? [], StringComparer.OrdinalIgnoreCase);
        // This runs before the semantic checks, so a rolled-back clock yields
        // OnlineValidationRequired even when the license is malformed.
        if (trustedTime.ClockRollbackDetected)
        {
            return Result(LicenseStatus.OnlineValidationRequired, LicenseDenialReason.ClockRollbackDetected);
        }

        // The last term keeps PERPETUAL and an expiry exclusive. A PERPETUAL license with exp
        // gives true != true, and any other type without exp gives false != false, so both fail.
        // An assertion may be issued at most five minutes ahead of now.
        var semanticsValid = license.LicenseVersion == 1
            && license.MaxConcurrentTasks >= 1
            && license.OfflineGraceDays is >= 0 and <= 30
            && license.Features is not null
            && license.Features.Length <= 200
            && !license.Features.Any(string.IsNullOrWhiteSpace)
            && assertionIssuedAt <= now.Add(TimeSpan.FromMinutes(5))
            && assertionExpiresAt > assertionIssuedAt
            && offlineUntil <= assertionExpiresAt
            && string.Equals(license.LicenseType, "PERPETUAL", StringComparison.Ordinal) != expiresAt.HasValue;
        if (!semanticsValid)
        {
            return Result(LicenseStatus.TamperDetected, LicenseDenialReason.TamperDetected);
        }

        // A lawful signed NotBefore timestamp cannot be outside the current authoritative time range.
        if (now < notBefore)
        {
            return Result(LicenseStatus.OnlineValidationRequired, LicenseDenialReason.TamperDetected);
        }
        if (now > assertionExpiresAt)
        {
            return Result(LicenseStatus.OnlineValidationRequired, LicenseDenialReason.OfflineGraceExpired);
        }

        // Only the assertion status is upper-cased, so the license status must already match
        // exactly. Revoked is checked before Suspended and therefore wins when both appear.
        var assertionStatus = assertion.Status.ToUpperInvariant();
        if (assertionStatus == "REVOKED" || license.Status == "REVOKED")
        {
            return Result(LicenseStatus.Revoked, LicenseDenialReason.Revoked);
        }
        if (assertionStatus == "SUSPENDED" || license.Status == "SUSPENDED")
        {
            return Result(LicenseStatus.Suspended, LicenseDenialReason.Suspended);
        }

        // Independent long-term expiry outranks even an otherwise unexpired offline assertion.
        if (expiresAt is not null && now >= expiresAt.Value)
        {
            // Reached when now equals or passes expiresAt, so the expiry instant itself already
            // counts as expired.
            return Result(LicenseStatus.Expired, LicenseDenialReason.Expired);
        }
        if (now > offlineUntil)
        {
            return Result(LicenseStatus.Expired, LicenseDenialReason.OfflineGraceExpired);
        }
        var nextValidationAt = DateTimeOffset.FromUnixTimeSeconds(assertion.NextValidationAt);
        if (now > nextValidationAt)
        {
            return Result(LicenseStatus.OfflineGrace, LicenseDenialReason.None);
        }
        // Example: an expiry exactly 30 days ahead still gives ExpiringSoon, while one 31 days
        // ahead falls through to Trial or Active.
        if (expiresAt is not null && expiresAt - now <= TimeSpan.FromDays(30))
        {
            return Result(LicenseStatus.ExpiringSoon, LicenseDenialReason.None);
        }
        return Result(string.Equals(license.LicenseType, "TRIAL", StringComparison.Ordinal) ? LicenseStatus.Trial : LicenseStatus.Active, LicenseDenialReason.None);

        // Captures now, expiresAt, offlineUntil, features and license from Evaluate. A negative
        // MaxConcurrentTasks is clamped to zero.
        LicensePolicyDecision Result(
            LicenseStatus status,
            LicenseDenialReason reason = LicenseDenialReason.None) => new()
            {
                Status = status,
                Reason = reason,
                EffectiveNowUtc = now,
                ExpiresAtUtc = expiresAt,
                OfflineValidUntilUtc = offlineUntil,
                Features = features,
                MaxConcurrentTasks = Math.Max(0, license.MaxConcurrentTasks)
            };
    }

    /// <summary>
    /// Returns the decision unchanged when it cannot already start a task. Otherwise only Reason
    /// may change and Status is kept. An empty requiredFeatures list passes the feature check.
    /// </summary>
    public static LicensePolicyDecision EnforceTask(
        LicensePolicyDecision decision,
        IEnumerable<string> requiredFeatures,
        int activeProtectedAttempts)
    {
        if (!decision.CanStartNewTask)
        {
            return decision;
        }
        // Contains uses the set's own comparer, which is case-insensitive for the sets built in
        // this class.
        if (requiredFeatures.Any(feature => !decision.Features.Contains(feature)))
        {
            return decision with { Reason = LicenseDenialReason.FeatureNotGranted };
        }
        // Example: with MaxConcurrentTasks 2, two active attempts already reach the limit, and a
        // zero limit refuses every task.
        if (activeProtectedAttempts >= decision.MaxConcurrentTasks)
        {
            return decision with { Reason = LicenseDenialReason.ConcurrencyLimitReached };
        }
        return decision;
    }

    static bool Exact(string left, string right) => string.Equals(left, right, StringComparison.Ordinal);

    /// <summary>
    /// Sets no expiry or offline deadline, gives an empty case-insensitive feature set and allows
    /// zero task slots.
    /// </summary>
    static LicensePolicyDecision Denied(LicenseStatus status, LicenseDenialReason reason, DateTimeOffset now) => new()
    {
        Status = status,
        Reason = reason,
        EffectiveNowUtc = now,
        Features = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        MaxConcurrentTasks = 0
    };
}
