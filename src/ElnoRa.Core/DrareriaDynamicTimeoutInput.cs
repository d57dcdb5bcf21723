namespace ElnoRa.Core;

/// <summary>
/// Explicit inputs to the only allowed long-task timeout path. The signed
/// engine/version budget remains the contract minimum, while Drareria permits a
/// stricter future budget based on representative same-class historical p95
/// evidence and forbids a shorter budget without that evidence.
/// </summary>
public sealed record DrareriaDynamicTimeoutInput
{
    /// <summary>Inclusive representative historical successful-run p95, if available.</summary>
    public TimeSpan? HistoricalP95 { get; init; }

    public decimal SafetyFactor { get; init; } = 1.5m;

    public TimeSpan ContractMinimum { get; init; } = TimeSpan.FromMinutes(1);

    public TimeSpan UserMaximum { get; init; } = TimeSpan.FromHours(4);

    public TimeSpan ColdStartFallback { get; init; } = TimeSpan.FromMinutes(30);

    public TimeSpan ElapsedSinceMeaningfulProgress { get; init; }

    public TimeSpan HeartbeatAge { get; init; }

    public TimeSpan HeartbeatFreshnessLimit { get; init; } = TimeSpan.FromMinutes(2);

    public bool StepChanged { get; init; }

    public bool ProgressAdvanced { get; init; }

    public bool FileActivityObserved { get; init; }

    public bool ResourceActivityObserved { get; init; }

    public bool StructuredEventsComplete { get; init; }

    public bool ProcessOwnershipVerified { get; init; }

    public bool DedicatedInstance { get; init; }

    public bool HighConfidenceBlockingUiError { get; init; }

    /// <summary>
    /// An explicit immutable hard budget has expired after a suspicious soft
    /// timeout. Passing true is required for a terminal hard-timeout decision.
    /// </summary>
    public bool HardRuntimeExceeded { get; init; }

    /// <summary>
    /// Counted against RequiredSuspiciousSamples, which defaults to 3.
    /// </summary>
    public int ConsecutiveSuspiciousSamples { get; init; }

    public int RequiredSuspiciousSamples { get; init; } = 3;

    public DrareriaDynamicTimeoutState PreviousState { get; init; } = DrareriaDynamicTimeoutState.Pending;
}

/// <summary>
/// Result of timeout evaluation. It defaults to Pending with no reasons and no permission to cancel
/// or terminate.
/// </summary>
public sealed record DrareriaDynamicTimeoutDecision
{
    public TimeSpan SoftTimeout { get; init; }

    public bool ColdStart { get; init; }

    public bool SoftTimeoutExceeded { get; init; }

    public bool HeartbeatFresh { get; init; }

    public bool MeaningfulProgressObserved { get; init; }

    /// <summary>The final ownership and health gate.</summary>
    public bool OwnershipGatePassed { get; init; }

    public DrareriaDynamicTimeoutState State { get; init; } = DrareriaDynamicTimeoutState.Pending;

    /// <summary>
    /// Graceful cancellation and permission to terminate the owned process are reported as separate
    /// flags.
    /// </summary>
    public bool ShouldRequestGracefulCancellation { get; init; }

    public bool MayTerminateOwnedProcess { get; init; }

    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
}
