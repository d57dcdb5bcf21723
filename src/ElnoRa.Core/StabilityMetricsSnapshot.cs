/*
 * Holds one immutable set of run and external-action counters for a time window, as a sealed
 * record whose init-only properties are set once by an object initializer. Record equality
 * compares every property, but it compares Environments by list reference.
 */
namespace ElnoRa.Core;

using System.Text.Json;

public sealed record StabilityMetricsSnapshot
{
    /// <summary>
    /// Defaults to the current schema constant, so a snapshot built without setting it is stamped
    /// with the version the code compiles against.
    /// </summary>
    public int SchemaVersion { get; init; } = StabilityMetricSchema.Version;
    public string SnapshotId { get; init; } = string.Empty;
    public string ContentHash { get; init; } = string.Empty;
    public string ScopeKey { get; init; } = "local";
    public DateTimeOffset WindowStartUtc { get; init; }
    public DateTimeOffset WindowEndUtc { get; init; }
    public DateTimeOffset GeneratedAtUtc { get; init; }
    public int TotalTerminalRuns { get; init; }
    public int CommittedRuns { get; init; }
    public int ZeroTouchCommittedRuns { get; init; }
    public int RetriedRuns { get; init; }
    public int RecoveredRuns { get; init; }
    public int RecoveryFailedRuns { get; init; }
    public long TotalRecoveryDurationMilliseconds { get; init; }
    public int ExternalActionCount { get; init; }
    public int ExternalActionSucceededCount { get; init; }
    public int ExternalActionOutcomeUnknownCount { get; init; }
    public int DuplicateSucceededReceiptActions { get; init; }
    public int FalseSuccessInvariantViolations { get; init; }
    public int TerminationObservationCount { get; init; }
    public int TerminationFailureCount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers can enumerate it without a null check unless it is
    /// explicitly set to null.
    /// </summary>
    public IReadOnlyList<StabilityEnvironmentMetrics> Environments { get; init; } = [];
}
