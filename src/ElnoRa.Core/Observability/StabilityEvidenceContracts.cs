/*
 * Describes the facts a stability metrics calculation reads: an input with a scope key, a time
 * window, a generation time and three fact lists for runs, external actions and terminations, plus
 * a separate record for one compatibility case result. The fact lists default to empty immutable
 * arrays, so an input that sets none still enumerates and counts as zero. A termination fact
 * derives its success from five flags instead of storing it.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

/// <summary>
/// String tags for two kinds of stability evidence reference, kept as constants so every use spells
/// them the same way.
/// </summary>
public static class StabilityEvidenceReferenceKinds
{
    public const string HumanReview = "human-review";
    public const string EnvironmentFingerprint = "environment-fingerprint";
}

/// <summary>
/// Explicit numbers keep each source's numeric value fixed even if members are reordered or new
/// ones are added.
/// </summary>
public enum StabilityTerminationObservationSource
{
    Native = 0,
    Configured = 1,
    Inferred = 2,
    Unknown = 3,
    NotProvided = 4
}

public sealed record StabilityMetricsInput
{
    public required string ScopeKey { get; init; }
    public required DateTimeOffset WindowStartUtc { get; init; }
    public required DateTimeOffset WindowEndUtc { get; init; }
    public required DateTimeOffset GeneratedAtUtc { get; init; }
    /// <summary>
    /// Defaulting to an empty immutable array lets the metrics code count and enumerate without a
    /// null check when the caller omits runs.
    /// </summary>
    public IReadOnlyList<StabilityRunFact> Runs { get; init; } = ImmutableArray<StabilityRunFact>.Empty;
    public IReadOnlyList<StabilityExternalActionFact> ExternalActions { get; init; } = ImmutableArray<StabilityExternalActionFact>.Empty;
    public IReadOnlyList<StabilityTerminationFact> Terminations { get; init; } = ImmutableArray<StabilityTerminationFact>.Empty;
}

public sealed record StabilityRunFact
{
    public required Guid RunId { get; init; }
    public required TaskRunStatus Status { get; init; }
    public required DateTimeOffset FinishedAtUtc { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public int AttemptCount { get; init; }
    public string? EnvironmentFingerprintId { get; init; }
    public bool HumanReviewRecorded { get; init; }
    public bool HasExternalActions { get; init; }
    public bool AllExternalActionsSucceeded { get; init; }
}

public sealed record StabilityExternalActionFact
{
    public required string ActionId { get; init; }
    public required ExternalActionExecutionStatus Status { get; init; }
    public int AttemptCount { get; init; }
    public int SucceededReceiptCount { get; init; }
}

public sealed record StabilityTerminationFact
{
    public required Guid RunId { get; init; }
    public required StabilityTerminationObservationSource Source { get; init; }
    public required bool UnexpectedTermination { get; init; }
    public required bool RecoveryCompleted { get; init; }
    public required bool PendingExternalActionsResolved { get; init; }
    public required bool ToolOwnershipRetained { get; init; }
    public required bool Quarantined { get; init; }
    public required bool OperatorReporting { get; init; }

    /// <summary>
    /// Computed on every read and left out of JSON, so serialized output carries only the five
    /// flags; a termination counts as succeeded only when recovery completed, pending external
    /// actions were resolved, tool ownership was retained, it was not quarantined and operator
    /// reporting happened.
    /// </summary>
    [JsonIgnore]
    public bool Succeeded =>
        RecoveryCompleted &&
        PendingExternalActionsResolved &&
        ToolOwnershipRetained &&
        !Quarantined &&
        OperatorReporting;
}

/// <summary>
/// Empty-string defaults keep each text field non-null when a JSON payload omits it.
/// </summary>
public sealed record CompatibilityCaseAttestation
{
    public string CaseId { get; init; } = "";
    public string Engine { get; init; } = "";
    public string ExpectedStatus { get; init; } = "";
    public string ActualStatus { get; init; } = "";
    public string ErrorCode { get; init; } = "";
    public string EvidenceHash { get; init; } = "";
    public bool Passed { get; init; }
}
