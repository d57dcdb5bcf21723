/*
 * Decides whether one automatic recovery action may run. Four gate checks each add failure codes
 * to one shared list, and the decision is allowed only when that list ends empty. Apart from the
 * manual-review shortcut, every gate runs, so a denial reports all failing codes at once rather
 * than just the first. Build then derives the manual-review flag, the effective mode and the
 * remaining budget from the same input and settings.
 */
namespace ElnoRa.Core;

public sealed record DrareriaControlledRecoveryDecision
{
    public bool Allowed { get; init; }
    public bool RequiresManualReview { get; init; }
    public DrareriaControlMode EffectiveMode { get; init; }
    public DrareriaControlledRecoveryAction Action { get; init; }
    /// <summary>
    /// Clamped at zero by Build, so an overspent run reports 0 rather than a negative number.
    /// </summary>
    public int RemainingActionBudget { get; init; }
    /// <summary>
    /// Holds either the single pass code or every failure code, in the order the gates added them.
    /// </summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
    public string Reason { get; init; } = "";
}

/// <summary>
/// Fail-closed policy for automatic recovery. DRARERIA never chooses a different supported
/// engine: unstable-version recovery is only a same-engine stable-version fallback and
/// otherwise requires human review.
/// </summary>
public static class DrareriaControlledRecoveryPolicy
{
    public const int PolicyVersion = 1;

    public static DrareriaControlledRecoveryDecision Evaluate(DrareriaControlledRecoveryInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A null Settings is replaced by a freshly constructed instance, so the gates read its
        // defaults instead of throwing.
        var settings = input.Settings ?? new DrareriaControlledRecoverySettings();
        var failures = new List<string>();

        // Manual review skips every gate, including kill switch, mode and budget, and is always
        // returned as allowed.
        if (input.Action == DrareriaControlledRecoveryAction.ManualReview)
            return Build(input, settings, true, ["recovery.manual-review"],
                "Manual review remains available without automatic recovery authority.");

        // The call order fixes the order of codes in the denial reason; each gate appends and none
        // clears or returns early.
        ValidateConfiguration(input, settings, failures);
        ValidateMode(input, settings, failures);
        ValidateRiskAndContract(input, failures);
        ValidateAction(input, settings, failures);

        bool passed = failures.Count == 0;
        return Build(input, settings, passed,
            passed ? ["recovery.all-hard-gates-passed"] : failures,
            passed ? "DRARERIA same-engine controlled recovery passed all hard gates."
            : "DRARERIA controlled recovery was denied: " + string.Join(", ", failures));
    }

    private static void ValidateConfiguration(
        DrareriaControlledRecoveryInput input,
        DrareriaControlledRecoverySettings s,
        ICollection<string> failures)
    {
        if (s.KillSwitchEngaged) failures.Add("gate.kill-switch-engaged");
        if (s.Mode == DrareriaControlMode.Off) failures.Add("gate.mode-off");
        // With MaximumActionsPerRun 3, consumed 2 passes and consumed 3 is exhausted; a maximum
        // below 1 exhausts the budget regardless of consumption.
        if (s.MaximumActionsPerRun < 1 ||
            input.ActionsAlreadyConsumed >= s.MaximumActionsPerRun)
            failures.Add("gate.action-budget-exhausted");
        // A negative count passes the budget check above (-1 >= 3 is false), so this separate code
        // is what flags it.
        if (input.ActionsAlreadyConsumed < 0) failures.Add("gate.action-budget-invalid");
        if (s.ConsecutiveFailureThreshold < 1) failures.Add("gate.circuit-threshold-invalid");
        // The circuit counts as open when flagged explicitly or once failures reach the threshold,
        // e.g. threshold 2 with 2 failures; a threshold of 0 adds both this code and the
        // invalid-threshold code, since 0 >= 0.
        if (input.CircuitOpen || input.ConsecutiveRecoveryFailures >=
            s.ConsecutiveFailureThreshold)
            failures.Add("gate.circuit-open");
        if (input.ConsecutiveRecoveryFailures < 0) failures.Add("gate.circuit-state-invalid");
    }

    private static void ValidateMode(
        DrareriaControlledRecoveryInput input,
        DrareriaControlledRecoverySettings s,
        ICollection<string> failures)
    {
        // Off adds nothing here because ValidateConfiguration already recorded gate.mode-off.
        // Automatic adds nothing here either, leaving the decision to the other gates.
        switch (s.Mode)
        {
            case DrareriaControlMode.Observe:
            case DrareriaControlMode.Shadow:
                failures.Add("gate.mode-has-no-action-authority");
                break;
            case DrareriaControlMode.Advisory:
                // Advisory passes only with manual approval granted and no automatic execution
                // requested; either condition failing adds the code.
                if (!input.AutomaticExecutionRequested && input.ManualApprovalGranted) break;
                failures.Add("gate.advisory-approval-required");
                break;
            case DrareriaControlMode.Controlled:
                if (input.ApprovedControlledUnit) break;
                failures.Add("gate.controlled-unit-not-approved");
                break;
            case DrareriaControlMode.Off:
                break;
            case DrareriaControlMode.Automatic:
                break;
            default:
                failures.Add("gate.mode-invalid");
                break;
        }
    }

    private static void ValidateRiskAndContract(
        DrareriaControlledRecoveryInput input,
        ICollection<string> failures)
    {
        // Only R0 and R1 pass; the level-specific boundary checks below apply just to those two.
        if (input.RiskLevel is not (DrareriaRiskLevel.R0 or DrareriaRiskLevel.R1))
            failures.Add("gate.risk-outside-r0-r1");
        if (!input.ReliabilityContractPresent)
            failures.Add("gate.reliability-contract-missing");
        if (!input.ContractAllowsAction)
            failures.Add("gate.action-outside-contract");

        // R0 must be read-only, while R1 must prove all three boundary flags together; one failed
        // flag yields a single R1 code.
        if (input.RiskLevel == DrareriaRiskLevel.R0 && !input.ReadOnlyOperation)
            failures.Add("gate.r0-not-read-only");
        if (input.RiskLevel == DrareriaRiskLevel.R1 && (
            !input.CreatesNewArtifactsOnly || !input.UsesIsolatedWorkspace ||
            !input.SourceInputRemainsUntouched))
            failures.Add("gate.r1-boundary-unproven");
        if (!input.ExternalSideEffectsAbsent)
            failures.Add("gate.external-side-effects-unbounded");

        // A VBA spreadsheet task may only use input isolation; any other action adds this code.
        if (input.TaskKind == AutomationTaskKind.SpreadsheetAutomation &&
            input.MacroRuntime == MacroRuntimeType.Vba &&
            input.Action != DrareriaControlledRecoveryAction.IsolateCurrentInput)
            failures.Add("gate.vba-automatic-recovery-fail-closed");

        // The engine is never decided by DRARERIA: nothing authorizes switching it.
        if (string.IsNullOrWhiteSpace(input.CurrentEngine) ||
            string.IsNullOrWhiteSpace(input.TargetEngine) ||
            !input.CurrentEngine.Equals(input.TargetEngine, StringComparison.OrdinalIgnoreCase))
            failures.Add("gate.cross-engine-recovery-forbidden");
    }

    private static void ValidateAction(
        DrareriaControlledRecoveryInput input,
        DrareriaControlledRecoverySettings s,
        ICollection<string> failures)
    {
        switch (input.Action)
        {
            case DrareriaControlledRecoveryAction.RetrySameRouteDelayed:
                // Delayed retry needs same-route recovery enabled plus idempotency proof.
                if (!s.SameRouteRecoveryEnabled) failures.Add("gate.same-route-recovery-disabled");
                RequireIdempotency(input, failures);
                break;
            case DrareriaControlledRecoveryAction.RetryCleanOwnedInstance:
                if (!s.SameRouteRecoveryEnabled) failures.Add("gate.same-route-recovery-disabled");
                RequireIdempotency(input, failures);
                // A clean-instance retry additionally needs verified ownership of a dedicated
                // process.
                RequireOwnedInstance(input, failures);
                break;
            case DrareriaControlledRecoveryAction.ResumeTrustedCheckpoint:
                if (!s.SameRouteRecoveryEnabled) failures.Add("gate.same-route-recovery-disabled");
                if (!input.TrustedCheckpointAvailable)
                    failures.Add("gate.trusted-checkpoint-missing");
                break;
            // SourceInputRemainsUntouched is read here and by the R1 boundary check, so a false
            // value can add codes from both gates.
            case DrareriaControlledRecoveryAction.IsolateCurrentInput:
                if (!s.FileIsolationEnabled) failures.Add("gate.file-isolation-disabled");
                if (!input.CurrentInputPresent || !input.CurrentInputIsolationSupported ||
                    !input.SourceInputRemainsUntouched)
                    failures.Add("gate.file-isolation-boundary-unproven");
                break;
            case DrareriaControlledRecoveryAction.RebindCertifiedSameEngineVersion:
                // This action rebinds to another certified version of the SAME engine,
                // never to another engine. Stable-version fallback policy applies.
                if (!s.SameEngineVersionFallbackEnabled)
                    failures.Add("gate.same-engine-version-fallback-disabled");
                // Certification and integrity verification are both required and share a single
                // failure code.
                if (!input.CertifiedStableVersion || !input.ImplementationIntegrityVerified)
                    failures.Add("gate.certified-stable-version-missing");
                RequireIdempotency(input, failures);
                break;
            case DrareriaControlledRecoveryAction.ManualReview:
                break;
            default:
                // An action value outside the enum's named members is denied.
                failures.Add("gate.recovery-action-invalid");
                break;
        }
    }

    private static void RequireIdempotency(
        DrareriaControlledRecoveryInput input,
        ICollection<string> failures)
    {
        if (!input.IdempotencyProven)
            failures.Add("gate.idempotency-unproven");
    }

    private static void RequireOwnedInstance(
        DrareriaControlledRecoveryInput input,
        ICollection<string> failures)
    {
        // Ownership and dedication are both required; one code covers either missing.
        if (!input.ProcessOwnershipVerified || !input.DedicatedInstance)
            failures.Add("gate.dedicated-instance-ownership-unproven");
    }

    private static DrareriaControlledRecoveryDecision Build(
        DrareriaControlledRecoveryInput input,
        DrareriaControlledRecoverySettings settings,
        bool allowed,
        IReadOnlyList<string> reasons,
        string reason) =>
        new()
        {
            Allowed = allowed,
            RequiresManualReview = !allowed || input.Action == DrareriaControlledRecoveryAction.ManualReview,
            EffectiveMode = settings.KillSwitchEngaged ? DrareriaControlMode.Off : settings.Mode,
            Action = input.Action,
            RemainingActionBudget = Math.Max(0, settings.MaximumActionsPerRun - input.ActionsAlreadyConsumed),
            ReasonCodes = [.. reasons],
            Reason = reason
        };
}
