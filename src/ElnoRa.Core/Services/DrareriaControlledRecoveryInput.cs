/*
 * Two immutable records carry the facts needed to judge a controlled recovery action: one holds
 * the configured switches and per-run limits, the other bundles those settings with the action,
 * its risk level, the engines involved and many boolean checks about the run. All properties are
 * init-only, so values are set in object initializers and changed only through `with` copies.
 */
namespace ElnoRa.Core;

public sealed record DrareriaControlledRecoverySettings
{
    public DrareriaControlMode Mode { get; init; }

    public bool KillSwitchEngaged { get; init; }

    public bool SameRouteRecoveryEnabled { get; init; }

    public bool FileIsolationEnabled { get; init; }

    public bool SameEngineVersionFallbackEnabled { get; init; }

    /// <summary>
    /// Both limits default to zero when not set in an initializer.
    /// </summary>
    public int MaximumActionsPerRun { get; init; }

    public int ConsecutiveFailureThreshold { get; init; }
}

public sealed record DrareriaControlledRecoveryInput
{
    /// <summary>
    /// Defaults to a fresh settings record whose flags are all false and limits zero, so input
    /// built without settings has every switch off.
    /// </summary>
    public DrareriaControlledRecoverySettings Settings { get; init; } = new();

    public DrareriaControlledRecoveryAction Action { get; init; }

    /// <summary>
    /// An unset risk level becomes R4, not the enum's default value.
    /// </summary>
    public DrareriaRiskLevel RiskLevel { get; init; } = DrareriaRiskLevel.R4;

    public AutomationTaskKind TaskKind { get; init; }

    public MacroRuntimeType MacroRuntime { get; init; }

    /// <summary>
    /// Engine names default to empty strings rather than null.
    /// </summary>
    public string CurrentEngine { get; init; } = "";

    public string TargetEngine { get; init; } = "";

    /// <summary>
    /// This is the only flag defaulting to true; every other boolean here starts false.
    /// </summary>
    public bool AutomaticExecutionRequested { get; init; } = true;

    public bool ManualApprovalGranted { get; init; }

    public bool ApprovedControlledUnit { get; init; }

    public bool ReliabilityContractPresent { get; init; }

    public bool ContractAllowsAction { get; init; }

    public bool ReadOnlyOperation { get; init; }

    public bool CreatesNewArtifactsOnly { get; init; }

    public bool UsesIsolatedWorkspace { get; init; }

    public bool ExternalSideEffectsAbsent { get; init; }

    public bool IdempotencyProven { get; init; }

    public bool ProcessOwnershipVerified { get; init; }

    public bool DedicatedInstance { get; init; }

    public bool TrustedCheckpointAvailable { get; init; }

    public bool CurrentInputPresent { get; init; }

    public bool CurrentInputIsolationSupported { get; init; }

    public bool SourceInputRemainsUntouched { get; init; }

    public bool CertifiedStableVersion { get; init; }

    public bool ImplementationIntegrityVerified { get; init; }

    /// <summary>
    /// Both counters default to zero.
    /// </summary>
    public int ActionsAlreadyConsumed { get; init; }

    public int ConsecutiveRecoveryFailures { get; init; }

    public bool CircuitOpen { get; init; }
}
