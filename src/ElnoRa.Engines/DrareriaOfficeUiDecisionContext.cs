using System;
using ElnoRa.Core;

namespace ElnoRa.Engines;

/// <summary>
/// Bounded decision context required by the ElnoRa Drareria control service.
/// Every automatic switch fails closed by default.
/// </summary>
public sealed record DrareriaOfficeUiDecisionContext
{
    /// <summary>
    /// Both default to new(). Decide rejects null for either.
    /// </summary>
    public OfficeUiErrorMatch Match { get; init; } = new();
    public OfficeConfirmationDialogEvidence Evidence { get; init; } = new();

    /// <summary>PID expected by the host-owned Office instance.</summary>
    public int ExpectedProcessId { get; init; }

    /// <summary>
    /// True only after ElnoRa has attached to, or launched, a known Office
    /// process. An arbitrary foreground Office window is not sufficient.
    /// </summary>
    public bool OfficeOwnershipVerified { get; init; }

    public bool DedicatedOfficeInstance { get; init; }

    /// <summary>Normalized path of the current input document; empty is invalid.</summary>
    public string CurrentFile { get; init; } = "";

    public bool AutomaticRetryConfigured { get; init; }
    public bool AutomaticRecoverySafe { get; init; }

    /// <summary>True when a quarantine workspace can isolate the current file.</summary>
    public bool CanIsolateCurrentInput { get; init; }

    public bool SameEngineRebindAvailable { get; init; }
    public bool CertifiedCrossEngineRebindAvailable { get; init; }

    /// <summary>
    /// Opt-in policy for a certified completed-idempotent handoff to another
    /// engine. Ordinary same-engine ladder automation does not flip this.
    /// </summary>
    public bool AllowCrossEngineRecovery { get; init; }

    /// <summary>
    /// This defaults to Off, and in Off mode Decide never fails the attempt or requests
    /// termination.
    /// </summary>
    public DrareriaControlMode ControlMode { get; init; } = DrareriaControlMode.Off;
    public bool KillSwitchEngaged { get; init; }
    public bool SameEngineRecoveryEnabled { get; init; }
    public bool FileIsolationEnabled { get; init; }
    /// <summary>
    /// By default one recovery action is allowed per run, and three consecutive failures is the
    /// threshold passed to the controlled recovery policy.
    /// </summary>
    public int MaximumActionsPerRun { get; init; } = 1;
    public int ConsecutiveFailureThreshold { get; init; } = 3;
    public int RecoveryActionsAlreadyConsumed { get; init; }
    public int ConsecutiveRecoveryFailures { get; init; }
    public bool RecoveryCircuitOpen { get; init; }

    /// <summary>
    /// Fastener production is not synchronously proved idempotent. Drareria may
    /// control it only when a future acknowledgement-ledger executor supplies
    /// this explicit required capability.
    /// </summary>
    public AutomationTaskKind TaskKind { get; init; } = AutomationTaskKind.ExecutablePlugin;
    /// <summary>
    /// With the defaults (ExecutablePlugin, Vba), the VBA retry block in Decide does not apply,
    /// because it also needs SpreadsheetAutomation.
    /// </summary>
    public MacroRuntimeType MacroRuntime { get; init; } = MacroRuntimeType.Vba;
    /// <summary>
    /// This defaults to true. It also sets SourceInputRemainsUntouched in the controlled recovery
    /// input.
    /// </summary>
    public bool UsesIsolatedWorkspace { get; init; } = true;
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public string Engine { get; init; } = "";
    public string ImplementationDigest { get; init; } = "";
    public string RuleCatalogDigest { get; init; } = "";
    public string BoundSnapshotHash { get; init; } = "";
    public ReliabilityContract ReliabilityContract { get; init; } = new();
}

public sealed record DrareriaRecoveryCandidate
{
    public string ActionId { get; init; } = "";
    public bool Eligible { get; init; }
    public bool Automatic { get; init; }
    /// <summary>
    /// Null means unscored, and it ranks below any score when a replacement recovery is chosen.
    /// </summary>
    public int? Score { get; init; }
    public string Reason { get; init; } = "";
}
