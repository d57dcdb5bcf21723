namespace ElnoRa.Core;

/// <summary>Carries one persisted external action with its status, attempt count and succeeded receipt count.</summary>
public sealed record StabilityExternalActionFact
{
    public string ActionId { get; init; } = "";

    public ExternalActionExecutionStatus Status { get; init; }

    public int AttemptCount { get; init; }

    public int SucceededReceiptCount { get; init; }
};

/// <summary>Carries the termination outcome of one run.</summary>
public sealed record StabilityTerminationFact
{
    public Guid RunId { get; init; }

    public bool Succeeded { get; init; }
};

/// <summary>Carries the already-loaded run, external action and termination facts for one metrics window.</summary>
public sealed record StabilityMetricsInput
{
    /// <summary>
    /// Defaults to "local" when no scope is set, so inputs built without one share that key.
    /// </summary>
    public string ScopeKey { get; init; } = "local";

    public DateTimeOffset WindowStartUtc { get; init; }

    public DateTimeOffset WindowEndUtc { get; init; }

    public DateTimeOffset GeneratedAtUtc { get; init; }

    /// <summary>
    /// The three fact lists default to empty rather than null when not initialized, so an input
    /// with no facts describes an empty window.
    /// </summary>
    public IReadOnlyList<StabilityRunFact> Runs { get; init; } = [];

    public IReadOnlyList<StabilityExternalActionFact> ExternalActions { get; init; } = [];

    public IReadOnlyList<StabilityTerminationFact> Terminations { get; init; } = [];
};

/// <summary>Carries raw small-count metrics for one environment.</summary>
public sealed record StabilityEnvironmentMetrics
{
    public string EnvironmentFingerprintId { get; init; } = "";

    /// <summary>
    /// These are raw counts; no ratios are derived here.
    /// </summary>
    public int TerminalRuns { get; init; }

    public int CommittedRuns { get; init; }

    public int ZeroTouchCommittedRuns { get; init; }

    public int RecoveredRuns { get; init; }

    public int FailedRuns { get; init; }
}
