/*
 * Compares an earlier and a later health summary for the same model against a drift policy, and
 * returns an assessment that has been passed through DrareriaModelGovernanceLedger.Seal. Assess
 * first checks that both summaries verify, describe the same model and hash, and are in time
 * order. It then validates the policy and stops early if there is too little evidence. Otherwise
 * it runs four threshold checks, and any failing check both flags drift and requires rollback. The
 * timestamp comes from current.CreatedAtUtc, not the clock, so the same inputs give the same
 * record.
 */
using System.Collections.Immutable;
namespace ElnoRa.Core;

public sealed record DrareriaModelDriftAssessment
{
    public int SchemaVersion { get; init; } = 1;
    public string AssessmentId { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public string BaselineSummaryHash { get; init; } = "";
    public string CurrentSummaryHash { get; init; } = "";
    public string PolicyDigest { get; init; } = "";
    public bool DriftDetected { get; init; }
    public bool RollbackRequired { get; init; }
    public string Code { get; init; } = "";
    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
    public DateTimeOffset AssessedAtUtc { get; init; }
}

public static class DrareriaModelDriftAssessor
{
    public static DrareriaModelDriftAssessment Assess(
        DrareriaModelHealthSummary baseline,
        DrareriaModelHealthSummary current,
        DrareriaModelDriftPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);
        // A null policy is replaced by a default-constructed one, whose digest is still recorded
        // in PolicyDigest.
        policy ??= new DrareriaModelDriftPolicy();
        // Equal evidence cutoffs are rejected too, because the current cutoff must be strictly
        // later than the baseline's.
        if (!DrareriaModelGovernanceLedger.Verify(baseline) ||
            !DrareriaModelGovernanceLedger.Verify(current) ||
            baseline.ModelId != current.ModelId ||
            baseline.ModelHash != current.ModelHash ||
            current.EvidenceCutoffUtc <= baseline.EvidenceCutoffUtc)
        {
            throw new ArgumentException("Model health summaries are not sealed, linked, or ordered.", nameof(current));
        }
        Validate(policy);
        // This runs before the threshold checks, so an insufficient-evidence result never carries
        // drift reasons; for example, a minimum of 10 with 9 completed returns this result.
        if (current.CompletedEvidenceCount < policy.MinimumEvidenceCount)
        {
            return DrareriaModelGovernanceLedger.Seal(new DrareriaModelDriftAssessment
            {
                BaselineSummaryHash = baseline.ContentHash,
                CurrentSummaryHash = current.ContentHash,
                PolicyDigest = DrareriaCanonicalDigest.Sha256(policy),
                DriftDetected = false,
                RollbackRequired = false,
                Code = "DRARERIA_MODEL_DRIFT_INSUFFICIENT_EVIDENCE",
                ReasonCodes = ["evidence.minimum-not-met"],
                AssessedAtUtc = current.CreatedAtUtc
            });
        }
        var reasons = new List<string>();
        // Only the increase over the baseline counts. Baseline 0.05, current 0.12 and limit 0.05
        // give 0.07 > 0.05, which adds the reason, while any decrease never does.
        if (current.CalibrationError - baseline.CalibrationError >
            policy.MaximumCalibrationErrorIncrease)
        {
            reasons.Add("calibration.error-increased");
        }
        if (current.TimeoutFalseKillRate > policy.MaximumTimeoutFalseKillRate)
        {
            reasons.Add("timeout.false-kill-threshold-exceeded");
        }
        if (current.EvidenceCompleteness < policy.MinimumEvidenceCompleteness)
        {
            reasons.Add("evidence.completeness-below-threshold");
        }
        // A single violation is enough, and no policy value relaxes this check.
        if (current.EnginePolicyViolationCount > 0)
        {
            reasons.Add("engine-policy.violation-observed");
        }
        // Rollback is required exactly when drift is found, and the reason codes keep the order of
        // the checks above.
        var drift = reasons.Count > 0;
        return DrareriaModelGovernanceLedger.Seal(new DrareriaModelDriftAssessment
        {
            BaselineSummaryHash = baseline.ContentHash,
            CurrentSummaryHash = current.ContentHash,
            PolicyDigest = DrareriaCanonicalDigest.Sha256(policy),
            DriftDetected = drift,
            RollbackRequired = drift,
            Code = drift
                ? "DRARERIA_MODEL_DRIFT_ROLLBACK_REQUIRED"
                : "DRARERIA_MODEL_DRIFT_STABLE",
            ReasonCodes = reasons.ToArray(),
            AssessedAtUtc = current.CreatedAtUtc
        });
    }

    private static void Validate(DrareriaModelDriftPolicy value)
    {
        // The count must be at least 1, and each of the three fractional thresholds must lie in
        // [0, 1].
        if (value.MinimumEvidenceCount < 1 ||
            !Unit(value.MaximumCalibrationErrorIncrease) ||
            !Unit(value.MaximumTimeoutFalseKillRate) ||
            !Unit(value.MinimumEvidenceCompleteness))
        {
            throw new ArgumentException("Model drift thresholds are invalid.", nameof(value));
        }
    }

    /// <summary>
    /// double.IsFinite rejects NaN, which would otherwise fail every range test silently, and it
    /// also rejects both infinities.
    /// </summary>
    private static bool Unit(double value) => double.IsFinite(value) &&
        value is >= 0 and <= 1;
}
