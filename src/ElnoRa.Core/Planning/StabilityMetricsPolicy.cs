/*
 * Projects a window of terminal run, external action and termination facts into a sealed metrics
 * snapshot whose identifier and content hash come from its own normalized content. Calculate
 * validates the input, counts runs overall and per environment, and passes the draft to Seal,
 * which normalizes text, times and environment order, checks the snapshot's consistency rules and
 * hashes it. Verify reseals a snapshot with blanked identity fields and compares the result with
 * the stored values. The route optimization check adds sample-size and invariant thresholds on top
 * of Verify, and Rate turns counters into rounded ratios.
 */
using System.Collections.Immutable;

namespace ElnoRa.Core;

/// <summary>
/// Deterministic projector that turns terminal execution evidence into auditable stability metrics.
/// </summary>
public static class StabilityMetricsPolicy
{
    /// <summary>
    /// Fewest terminal runs a verified snapshot needs before HasRouteOptimizationEvidence accepts
    /// it.
    /// </summary>
    public const int MinimumRouteOptimizationSamples = 20;

    public static StabilityMetricsSnapshot Calculate(StabilityMetricsInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Validation runs first because the counts below assume unique run and action ids and
        // finish times inside the window.
        ValidateInput(input);

        var runs = input.Runs.ToArray();
        var actions = input.ExternalActions.ToArray();
        // A run counts as recovered when it succeeded after more than one attempt; for
        // Succeeded/3, Succeeded/1 and Failed/2 (status/attempts) this gives one recovered run,
        // while RetriedRuns counts two and RecoveryFailedRuns one.
        var requiredRetries = runs.Count(static item => item.Status == TaskRunStatus.Succeeded && item.AttemptCount > 1);
        // Adds the start-to-finish time of each recovered run in whole milliseconds, clamping a
        // negative span to zero so the total never drops below zero, which ValidateSnapshot would
        // reject.
        var totalRecoveryDuration = runs
            .Where(static item => item.Status == TaskRunStatus.Succeeded && item.AttemptCount > 1)
            .Sum(static item => Math.Max(0L, (long)(item.FinishedAtUtc - item.StartedAtUtc!.Value).TotalMilliseconds));
        // Runs with a missing or whitespace fingerprint share the env-unbound bucket, the rest
        // group by trimmed id with ordinal comparison, so ids that differ only in case stay
        // separate. Each run lands in exactly one group, and committed and failed split on the
        // same status test, so the per-environment sums match what ValidateSnapshot checks.
        var environments = runs
            .GroupBy(static item => NormalizeEnvironment(item.EnvironmentFingerprintId), StringComparer.Ordinal)
            .Select(static group => new StabilityEnvironmentMetrics
            {
                EnvironmentFingerprintId = group.Key,
                TerminalRuns = group.Count(),
                CommittedRuns = group.Count(static item => item.Status == TaskRunStatus.Succeeded),
                ZeroTouchCommittedRuns = group.Count(static item =>
                    item.Status == TaskRunStatus.Succeeded && !item.HumanReviewRecorded),
                RecoveredRuns = group.Count(static item =>
                    item.Status == TaskRunStatus.Succeeded && item.AttemptCount > 1),
                FailedRuns = group.Count(static item => item.Status != TaskRunStatus.Succeeded)
            })
            .OrderBy(static item => item.EnvironmentFingerprintId, StringComparer.Ordinal)
            .ToArray();

        // Seal trims, converts to UTC and sorts environments again, so these steps here only shape
        // the draft to match what Seal would produce.
        return Seal(new StabilityMetricsSnapshot
        {
            ScopeKey = input.ScopeKey.Trim(),
            WindowStartUtc = input.WindowStartUtc.ToUniversalTime(),
            WindowEndUtc = input.WindowEndUtc.ToUniversalTime(),
            GeneratedAtUtc = input.GeneratedAtUtc.ToUniversalTime(),
            TotalTerminalRuns = runs.Length,
            CommittedRuns = runs.Count(static item => item.Status == TaskRunStatus.Succeeded),
            ZeroTouchCommittedRuns = runs.Count(static item => item.Status == TaskRunStatus.Succeeded && !item.HumanReviewRecorded),
            RetriedRuns = runs.Count(static item => item.AttemptCount > 1),
            RecoveredRuns = requiredRetries,
            RecoveryFailedRuns = runs.Count(static item => item.AttemptCount > 1 && item.Status != TaskRunStatus.Succeeded),
            TotalRecoveryDurationMilliseconds = totalRecoveryDuration,
            ExternalActionCount = actions.Length,
            ExternalActionSucceededCount = actions.Count(static item => item.Status == ExternalActionExecutionStatus.Succeeded),
            ExternalActionOutcomeUnknownCount = actions.Count(static item => item.Status == ExternalActionExecutionStatus.OutcomeUnknown),
            DuplicateSucceededReceiptActions = actions.Count(static item => item.SucceededReceiptCount > 1),
            FalseSuccessInvariantViolations = runs.Count(static item =>
                item.Status == TaskRunStatus.Succeeded && item.HasExternalActions && !item.AllExternalActionsSucceeded),
            TerminationObservationCount = input.Terminations.Count,
            TerminationFailureCount = input.Terminations.Count(static item => !item.Succeeded),
            Environments = environments
        });
    }

    /// <summary>
    /// Blanks SnapshotId and ContentHash before hashing so the digest covers content only and an
    /// already sealed snapshot reseals to the same values. Normalizing first means drafts that
    /// differ only in scope-key whitespace, time offsets or environment order hash alike. A null
    /// scope key or environment list becomes empty, and an empty scope then fails validation with
    /// ArgumentException.
    /// </summary>
    public static StabilityMetricsSnapshot Seal(StabilityMetricsSnapshot draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var normalized = draft with { SnapshotId = "", ContentHash = "" };
        normalized = normalized with
        {
            ScopeKey = (draft.ScopeKey ?? "").Trim(),
            WindowStartUtc = draft.WindowStartUtc.ToUniversalTime(),
            WindowEndUtc = draft.WindowEndUtc.ToUniversalTime(),
            GeneratedAtUtc = draft.GeneratedAtUtc.ToUniversalTime(),
            Environments = (draft.Environments ?? Array.Empty<StabilityEnvironmentMetrics>())
                .OrderBy(static item => item.EnvironmentFingerprintId, StringComparer.Ordinal)
                .ToArray()
        };
        ValidateSnapshot(normalized);
        var hash = DrareriaCanonicalDigest.Sha256(normalized);
        // The identifier takes the 16 characters at positions 7 through 22 of the hash string, so
        // its value follows directly from the content hash.
        return normalized with { SnapshotId = $"metrics-{hash[7..23]}", ContentHash = hash };
    }

    public static bool Verify(StabilityMetricsSnapshot value)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            // Any field changed after sealing changes the recomputed hash, so the comparison
            // fails; a snapshot that no longer passes validation yields false here instead of an
            // exception.
            var recomputed = Seal(value with { SnapshotId = "", ContentHash = "" });
            return string.Equals(value.SnapshotId, recomputed.SnapshotId, StringComparison.Ordinal) &&
                string.Equals(value.ContentHash, recomputed.ContentHash, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns zero for a zero or negative denominator instead of dividing, otherwise rounds to six
    /// decimals with midpoints away from zero; Rate(2, 3) gives 0.666667 and Rate(1, 0) gives 0.
    /// </summary>
    public static decimal Rate(int numerator, int denominator)
    {
        return denominator <= 0
            ? 0m
            : Math.Round(numerator / (decimal)denominator, 6, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Verify runs first and short-circuits, so an altered snapshot fails before any threshold; a
    /// verified snapshot with 19 runs is still rejected even when both invariant counters are zero.
    /// </summary>
    public static bool HasRouteOptimizationEvidence(StabilityMetricsSnapshot value) =>
        Verify(value) &&
        value.TotalTerminalRuns >= MinimumRouteOptimizationSamples &&
        value.DuplicateSucceededReceiptActions == 0 &&
        value.FalseSuccessInvariantViolations == 0;

    /// <summary>
    /// The first check covers shape: a non-blank scope key of at most 128 characters, a non-default
    /// start, a window of positive length and a generation time no earlier than the window end.
    /// Duplicate run ids or ordinally equal action ids make the distinct count smaller than the
    /// list count and fail.
    /// </summary>
    private static void ValidateInput(StabilityMetricsInput input)
    {
        if (string.IsNullOrWhiteSpace(input.ScopeKey) ||
            input.ScopeKey.Length > 128 ||
            input.WindowStartUtc == default ||
            input.WindowEndUtc <= input.WindowStartUtc ||
            input.GeneratedAtUtc < input.WindowEndUtc ||
            input.Runs.Select(static item => item.RunId).Distinct().Count() != input.Runs.Count ||
            input.ExternalActions.Select(static item => item.ActionId).Distinct(StringComparer.Ordinal).Count() != input.ExternalActions.Count)
        {
            throw new ArgumentException("Stability metrics input is invalid.");
        }

        // Each run must be terminal and finish inside the half-open window, so a run finishing
        // exactly at the end fails; an action cannot report more succeeded receipts than attempts,
        // so 2 receipts for 1 attempt fails. Terminations only need a non-empty run id and are not
        // matched against the runs.
        if (input.Runs.Any(item =>
                item.RunId == Guid.Empty ||
                !TaskStateMachine.IsTerminal(item.Status) ||
                item.FinishedAtUtc < input.WindowStartUtc ||
                item.FinishedAtUtc >= input.WindowEndUtc ||
                item.AttemptCount < 0) ||
            input.ExternalActions.Any(item =>
                string.IsNullOrWhiteSpace(item.ActionId) ||
                item.AttemptCount < 0 ||
                item.SucceededReceiptCount < 0 ||
                item.SucceededReceiptCount > item.AttemptCount) ||
            input.Terminations.Any(static item => item.RunId == Guid.Empty))
        {
            throw new ArgumentException("Stability metric facts are invalid.");
        }
    }

    /// <summary>
    /// Seal accepts drafts from any caller, so this re-checks the rules Calculate keeps by
    /// construction: counters not negative, committed within total, zero-touch within committed,
    /// recovered within retried, termination failures within observations, and each environment's
    /// committed plus failed equal to its terminal runs.
    /// </summary>
    private static void ValidateSnapshot(StabilityMetricsSnapshot value)
    {
        var counters = new[]
        {
            value.TotalTerminalRuns,
            value.CommittedRuns,
            value.ZeroTouchCommittedRuns,
            value.RetriedRuns,
            value.RecoveredRuns,
            value.RecoveryFailedRuns,
            value.ExternalActionCount,
            value.ExternalActionSucceededCount,
            value.ExternalActionOutcomeUnknownCount,
            value.DuplicateSucceededReceiptActions,
            value.FalseSuccessInvariantViolations,
            value.TerminationObservationCount,
            value.TerminationFailureCount
        };
        // Only schema version 1 passes, and environment ids must be non-blank and distinct under
        // ordinal comparison.
        if (value.SchemaVersion != 1 ||
            string.IsNullOrWhiteSpace(value.ScopeKey) ||
            value.WindowStartUtc == default ||
            value.WindowEndUtc <= value.WindowStartUtc ||
            value.GeneratedAtUtc < value.WindowEndUtc ||
            counters.Any(static item => item < 0) ||
            value.TotalRecoveryDurationMilliseconds < 0 ||
            value.CommittedRuns > value.TotalTerminalRuns ||
            value.ZeroTouchCommittedRuns > value.CommittedRuns ||
            value.RecoveredRuns > value.RetriedRuns ||
            value.TerminationFailureCount > value.TerminationObservationCount ||
            value.Environments.Sum(static item => item.TerminalRuns) != value.TotalTerminalRuns ||
            value.Environments.Any(static item =>
                string.IsNullOrWhiteSpace(item.EnvironmentFingerprintId) ||
                item.TerminalRuns < 0 ||
                item.CommittedRuns < 0 ||
                item.ZeroTouchCommittedRuns < 0 ||
                item.RecoveredRuns < 0 ||
                item.FailedRuns < 0 ||
                item.CommittedRuns + item.FailedRuns != item.TerminalRuns) ||
            value.Environments.Select(static item => item.EnvironmentFingerprintId).Distinct(StringComparer.Ordinal).Count() != value.Environments.Count)
        {
            throw new ArgumentException("Stability metrics snapshot is invalid.");
        }
    }

    /// <summary>
    /// Trimming puts fingerprints that differ only in surrounding whitespace into the same group.
    /// </summary>
    private static string NormalizeEnvironment(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "env-unbound" : value.Trim();
}
