/*
 * Decides how to respond to one classified Office UI anomaly, with no state kept between calls.
 * The context is turned into a decision input and the rule match into a descriptor, and the shared
 * DRARERIA runtime algorithm produces a trace. Separately, the controlled-recovery policy is asked
 * whether isolating the current input is permitted. Office-specific overlays are then applied to
 * that trace: VBA spreadsheet runs lose automatic recovery, reason codes are extended, and failing
 * the attempt or terminating the process is requested only when quarantine, control mode and
 * controlled recovery all agree.
 */
using ElnoRa.Core;

namespace ElnoRa.Engines;

/// <summary>
/// Versioned contextual wrapper around the platform-neutral DRARERIA UI core.
/// </summary>
public sealed record DrareriaOfficeUiDecision
{
    public string DecisionId { get; init; } = "";
    public string InputDigest { get; init; } = "";
    public int PolicyVersion { get; init; }
    /// <summary>
    /// Decide sets this to Quarantine when the trace quarantines and to Handle otherwise.
    /// </summary>
    public DrareriaUiAnomalyDisposition Disposition { get; init; }
    public string Confidence { get; init; } = "";
    public int Score { get; init; }
    public bool HardGatePassed { get; init; }
    public IReadOnlyList<string> StatePath { get; init; } = [];
    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
    public IReadOnlyList<DrareriaRecoveryCandidate> RecoveryCandidates { get; init; } = [];
    public string SelectedRecovery { get; init; } = "";
    public bool AllowsAutomaticRetry { get; init; }
    public string RecommendedState { get; init; } = "";
    public bool ShouldFailAttempt { get; init; }
    /// <summary>
    /// Decide sets this only when the attempt is also failed and the Office process is both
    /// ownership-verified and a dedicated instance.
    /// </summary>
    public bool ShouldRequestOwnedProcessTermination { get; init; }
    public string RecommendedAction { get; init; } = "";
    /// <summary>
    /// Defaults to a new instance, so a record built without setting it still has a non-null value.
    /// </summary>
    public DrareriaControlledRecoveryDecision ControlledRecovery { get; init; } = new();
}

/// <summary>
/// Stateless runtime decision layer for one classified Office UI anomaly.
/// </summary>
public sealed class DefaultDrareriaOfficeUiDecisionPolicy : IDrareriaOfficeUiDecisionPolicy
{
    /// <summary>
    /// Decide copies the decision record's PolicyVersion from the algorithm trace, not from this
    /// constant.
    /// </summary>
    public const int PolicyVersion = 2;

    public DrareriaOfficeUiDecision Decide(DrareriaOfficeUiDecisionContext context)
    {
        // Match and Evidence are checked here because ToDescriptor dereferences the match and
        // ToInput uses the evidence with a null-forgiving operator.
        ArgumentNullException.ThrowIfNull(context);
        var match = context.Match ?? throw new ArgumentException("The DRARERIA decision is missing an error rule match.", nameof(context));
        if (context.Evidence is null)
        {
            throw new ArgumentException("The DRARERIA decision is missing UI evidence.", nameof(context));
        }

        var trace = DrareriaRuntimeDecisionAlgorithm.Decide(ToInput(context), ToDescriptor(match));
        // Runs whether or not the trace quarantines; the quarantine requirement is applied inside,
        // through the contract-request check.
        var controlledRecovery = EvaluateControlledIsolation(context, trace);
        // Only the combination of spreadsheet automation and the VBA runtime triggers the block;
        // other task kinds or runtimes keep the trace's automatic choices.
        var vbaAutomaticRetryBlocked = context.TaskKind == AutomationTaskKind.SpreadsheetAutomation && context.MacroRuntime == MacroRuntimeType.Vba;
        // Any control mode other than Controlled or Automatic can never abort, so the attempt is
        // only observed.
        var abort = trace.Quarantine
            && context.ControlMode is DrareriaControlMode.Controlled or DrareriaControlMode.Automatic
            && controlledRecovery.Allowed;
        var selectedRecovery = trace.SelectedRecovery;
        // The selection is replaced only when it names an automatic candidate. For example, with A
        // (automatic, selected), B (manual, eligible, score 70) and C (manual, eligible, score
        // 70), B wins the tie by ordinal ActionId. If no eligible manual candidate exists,
        // "manual.review" is used.
        if (vbaAutomaticRetryBlocked
            && trace.RecoveryCandidates.Any(item => item.ActionId == selectedRecovery && item.Automatic))
        {
            selectedRecovery = trace.RecoveryCandidates
                .Where(item => item.Eligible && !item.Automatic)
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.ActionId, StringComparer.Ordinal)
                .Select(item => item.ActionId)
                .FirstOrDefault() ?? "manual.review";
        }

        // Order is kept: the trace codes first, then each controlled-recovery code prefixed with
        // "control:", then exactly one isolation marker last.
        var reasonCodes = trace.ReasonCodes
            .Concat(controlledRecovery.ReasonCodes.Select(item => "control:" + item))
            .Append(abort ? "control.ui-isolation-requested" : "control.ui-isolation-observe-only")
            .ToArray();

        return new DrareriaOfficeUiDecision
        {
            DecisionId = trace.DecisionId,
            InputDigest = trace.InputDigest,
            PolicyVersion = trace.PolicyVersion,
            Disposition = trace.Quarantine
                ? DrareriaUiAnomalyDisposition.Quarantine
                : DrareriaUiAnomalyDisposition.Handle,
            Confidence = trace.Confidence,
            Score = trace.Score,
            HardGatePassed = trace.HardGatePassed,
            StatePath = trace.StatePath,
            ReasonCodes = reasonCodes,
            RecoveryCandidates = trace.RecoveryCandidates
                .Select(item => new DrareriaRecoveryCandidate
                {
                    ActionId = item.ActionId,
                    Eligible = item.Eligible && (!vbaAutomaticRetryBlocked || !item.Automatic),
                    Automatic = item.Automatic && !vbaAutomaticRetryBlocked,
                    Score = item.Score,
                    Reason = vbaAutomaticRetryBlocked && item.Automatic
                        ? "VBA automatic retry remains fail-closed."
                        : item.Reason
                })
                .ToArray(),
            SelectedRecovery = selectedRecovery,
            AllowsAutomaticRetry = trace.AllowsAutomaticRetry && !vbaAutomaticRetryBlocked,
            RecommendedState = trace.RecommendedState,
            ShouldFailAttempt = abort,
            ShouldRequestOwnedProcessTermination = abort
                && context.OfficeOwnershipVerified
                && context.DedicatedOfficeInstance,
            RecommendedAction = trace.RecommendedAction,
            ControlledRecovery = controlledRecovery
        };
    }

    /// <summary>
    /// Always asks about the IsolateCurrentInput action at risk level R1, with the current engine
    /// used as both the source and the target. Several safety facts are passed as fixed true
    /// values.
    /// </summary>
    private static DrareriaControlledRecoveryDecision EvaluateControlledIsolation(
        DrareriaOfficeUiDecisionContext context,
        DrareriaUiDecisionTrace trace)
    {
        // A blank or whitespace-only CurrentFile counts as absent, the same test ToInput uses.
        var inputPresent = !string.IsNullOrWhiteSpace(context.CurrentFile);
        // All six conditions must hold; the contract is treated as requesting isolation only for a
        // quarantined anomaly in a verified, dedicated Office instance with a present, isolatable
        // input in an isolated workspace.
        var contractRequestsAction = trace.Quarantine
            && context.OfficeOwnershipVerified
            && context.DedicatedOfficeInstance
            && context.CanIsolateCurrentInput
            && inputPresent
            && context.UsesIsolatedWorkspace;
        // Trim throws if Engine is null. The trimmed value goes to the validator and the recovery
        // policy, while ToInput passes Engine untrimmed.
        var engine = context.Engine.Trim();
        // A contract counts as present only when both the bound snapshot hash and the contract id
        // are non-blank.
        var contractPresent = !string.IsNullOrWhiteSpace(context.BoundSnapshotHash)
            && !string.IsNullOrWhiteSpace(context.ReliabilityContract.ContractId);
        // Short-circuiting means the validator is called only when a contract is present.
        var exceptionAllowed = contractPresent
            && DrareriaReliabilityContractValidator.AllowsBoundedInputIsolation(
                context.ReliabilityContract,
                engine,
                context.ImplementationDigest);
        // ContractAllowsAction requires both the contract-request conditions and the validator's
        // permission. ApprovedControlledUnit is true only in Controlled mode.
        return DrareriaControlledRecoveryPolicy.Evaluate(new DrareriaControlledRecoveryInput
        {
            Settings = new DrareriaControlledRecoverySettings
            {
                Mode = context.ControlMode,
                KillSwitchEngaged = context.KillSwitchEngaged,
                SameRouteRecoveryEnabled = context.SameEngineRecoveryEnabled,
                FileIsolationEnabled = context.FileIsolationEnabled,
                MaximumActionsPerRun = context.MaximumActionsPerRun,
                ConsecutiveFailureThreshold = context.ConsecutiveFailureThreshold
            },
            Action = DrareriaControlledRecoveryAction.IsolateCurrentInput,
            RiskLevel = DrareriaRiskLevel.R1,
            TaskKind = context.TaskKind,
            MacroRuntime = context.MacroRuntime,
            CurrentEngine = engine,
            TargetEngine = engine,
            AutomaticExecutionRequested = true,
            ApprovedControlledUnit = context.ControlMode == DrareriaControlMode.Controlled,
            ReliabilityContractPresent = contractPresent,
            ContractAllowsAction = contractRequestsAction && exceptionAllowed,
            CreatesNewArtifactsOnly = true,
            UsesIsolatedWorkspace = context.UsesIsolatedWorkspace,
            ExternalSideEffectsAbsent = true,
            ProcessOwnershipVerified = context.OfficeOwnershipVerified,
            DedicatedInstance = context.DedicatedOfficeInstance,
            CurrentInputPresent = inputPresent,
            CurrentInputIsolationSupported = context.CanIsolateCurrentInput,
            SourceInputRemainsUntouched = context.UsesIsolatedWorkspace,
            ActionsAlreadyConsumed = context.RecoveryActionsAlreadyConsumed,
            ConsecutiveRecoveryFailures = context.ConsecutiveRecoveryFailures,
            CircuitOpen = context.RecoveryCircuitOpen
        });
    }

    /// <summary>
    /// Relies on Evidence being non-null. Decide guarantees this, but direct callers of this public
    /// method must ensure it themselves.
    /// </summary>
    public static DrareriaUiDecisionInput ToInput(DrareriaOfficeUiDecisionContext context)
    {
        var evidence = context.Evidence!;
        return new DrareriaUiDecisionInput
        {
            ExpectedProcessId = context.ExpectedProcessId,
            EvidenceProcessId = evidence.ProcessId,
            WindowHandle = evidence.Handle,
            OfficeOwnershipVerified = context.OfficeOwnershipVerified,
            DedicatedOfficeInstance = context.DedicatedOfficeInstance,
            IsVisible = evidence.IsVisible,
            IsModal = evidence.IsModal,
            AppearedAfterMacroStart = evidence.AppearedAfterMacroStart,
            HasEditableValue = evidence.HasEditableValue,
            HasTree = evidence.HasTree,
            HasList = evidence.HasList,
            CurrentFilePresent = !string.IsNullOrWhiteSpace(context.CurrentFile),
            AutomaticRetryConfigured = context.AutomaticRetryConfigured,
            AutomaticRecoverySafe = context.AutomaticRecoverySafe,
            CanIsolateCurrentInput = context.CanIsolateCurrentInput,
            SameEngineRebindAvailable = context.SameEngineRebindAvailable,
            CertifiedCrossEngineRebindAvailable = context.CertifiedCrossEngineRebindAvailable,
            AllowCrossEngineRecovery = context.AllowCrossEngineRecovery,
            ObservedFingerprint = OfficeConfirmationDialogClassifier.Fingerprint(evidence),
            TaskRunId = context.TaskRunId,
            AttemptId = context.AttemptId,
            Engine = context.Engine,
            ImplementationDigest = context.ImplementationDigest,
            RuleCatalogDigest = context.RuleCatalogDigest
        };
    }

    /// <summary>
    /// Copies the match into the platform-neutral descriptor; Category is converted with ToString
    /// and every other field is copied as is.
    /// </summary>
    public static DrareriaUiErrorDescriptor ToDescriptor(OfficeUiErrorMatch match)
    {
        return new DrareriaUiErrorDescriptor
        {
            Category = match.Category.ToString(),
            ErrorCode = match.ErrorCode,
            PatternId = match.PatternId,
            PatternVersion = match.PatternVersion,
            Fingerprint = match.Fingerprint,
            MatchedSignals = match.MatchedSignals,
            RecommendedAction = match.RecommendedAction
        };
    }
}
