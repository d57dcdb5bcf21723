/*
 * Controls recovery commands and supervises running Worker processes for queued Task Runs.
 * Recovery commands are read from the repository by run id and attempt number, then checked,
 * denied or completed by fenced transitions, and each outcome is recorded as a task event.
 * MonitorWorkerAsync polls a live Worker: on each pass it handles a containment request file, runs
 * an optimistic result-IO repair, then waits up to five seconds for the Worker to exit.
 * Containment requests are checked against the ledger, live settings, the ownership file, the
 * bound snapshot and the recovery policy. A "requested" ledger record is written before any
 * process is killed and an "outcome" record after, so a restart can tell a finished request from
 * an interrupted one.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using ElnoRa.Agent;
using ElnoRa.Core;
using ElnoRa.Contracts;
using ElnoRa.Engines;
using ElnoRa.Infrastructure;

namespace ElnoRa.Agent;

/// <summary>
/// Runs queued Task Runs through Worker Processes. No Office COM object is
/// created in this process.
/// </summary>
public sealed partial class AgentService : IAsyncDisposable
{
    /// <summary>
    /// Returns false and changes nothing unless the command for the run's current attempt number is
    /// Claimed and the latest stored attempt is not its target. Otherwise it marks the run
    /// NeedsReview and returns what MarkNeedsReview returns. For example, a claim that targets
    /// attempt 3 while the latest attempt is 2 is held; if attempt 3 exists, the claim did produce
    /// its attempt and nothing is held.
    /// </summary>
    private bool HoldAmbiguousClaimedRecovery(
        TaskRunRecord run,
        string detail)
    {
        var command = _repository.GetDrareriaRecoveryCommand(
            run.Id,
            run.AttemptNumber);
        var target = _repository.GetLatestAttempt(run.Id);
        // When no attempt is stored, target?.AttemptNumber is null, which never equals an int
        // target, so a Claimed command is still held.
        if (command is not { State: DrareriaRecoveryCommandState.Claimed }
            || target?.AttemptNumber == command.TargetAttemptNumber)
        {
            return false;
        }

        // The detail is redacted before it is stored. The event is tied to the command's source
        // attempt because no target attempt exists to attach it to.
        return _repository.MarkNeedsReview(
            run.Id,
            "DRARERIA recovery target attempt was not durably recorded: "
                + SecretRedactor.Redact(detail),
            new TaskEventRecord
            {
                Level = EventLevel.Error,
                EventCode = "TASK_NEEDS_REVIEW",
                WorkflowRunId = run.WorkflowRunId,
                AttemptId = command.SourceAttemptId,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                ErrorCode = "OF-OUTCOME-001",
                ErrorMessage = "Recovery claim outcome is ambiguous; "
                    + "automatic replay is forbidden.",
                DrareriaDecisionId = command.DecisionId,
                DrareriaReasonCodes = ["recovery.claimed-target-attempt-missing"],
                Action = "drareria-command=" + command.CommandId
                    + "; state=Claimed"
            });
    }

    /// <summary>
    /// Counts the recovery budget already spent on a run. Ledger actions count when they were
    /// executed automatically and not denied, deduplicated by decision and action. For example, the
    /// "requested" and "outcome" records of one containment share DecisionId and Action, so they
    /// count once. Commands add one each while Completed, Claimed or Launched, except the one whose
    /// id matches excludedCommandId.
    /// </summary>
    private int ConsumedRecoveryActions(
        Guid taskRunId,
        string excludedCommandId = "")
        => _repository.ListDrareriaRecoveryActions(taskRunId)
            .Where(item => item.AutomaticExecution
                && item.Status != DrareriaRecoveryActionStatus.Denied)
            .Select(item => $"{item.DecisionId}|{item.Action}")
            .Distinct(StringComparer.Ordinal)
            .Count()
        + _repository.ListDrareriaRecoveryCommands(taskRunId)
            .Count(item =>
                !item.CommandId.Equals(excludedCommandId, StringComparison.Ordinal)
                && item.State is DrareriaRecoveryCommandState.Completed
                    or DrareriaRecoveryCommandState.Claimed
                    or DrareriaRecoveryCommandState.Launched);

    /// <summary>
    /// Re-runs dispatch validation with freshly read settings at the given boundary and returns
    /// true only when no reason is produced. On any other result it tries to hold the run and
    /// returns false. The hold's own result is discarded, so the hold takes effect only under the
    /// conditions HoldAmbiguousClaimedRecovery checks.
    /// </summary>
    private bool ValidateClaimedRecoveryAtLaunch(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        DrareriaRecoveryCommand claimed,
        string boundary)
    {
        IReadOnlyList<string> reasons;
        try
        {
            reasons = ValidateRecoveryCommandForDispatch(
                run,
                snapshot,
                _repository.GetSettings(),
                claimed);
        }
        catch (Exception error)
        {
            // A validation exception blocks the launch instead of letting it through. It becomes
            // one reason of the form "dispatch.<boundary>.state-unverifiable".
            _log.Write(
                EventLevel.Error,
                "DRARERIA_CONTROLLED_ACTION_BLOCKED",
                "DRARERIA " + boundary + " validation failed closed: "
                    + SecretRedactor.Redact(error.Message));
            reasons = ["dispatch." + boundary + ".state-unverifiable"];
        }

        if (reasons.Count == 0)
        {
            return true;
        }

        HoldAmbiguousClaimedRecovery(
            run,
            "DRARERIA recovery launch was blocked at "
                + boundary + ": "
                + string.Join(", ", reasons));
        return false;
    }

    /// <summary>
    /// Denies the command in the ledger and blocks the run in one repository call. It passes both
    /// the stored command and its denied form, so the repository can check the stored state it is
    /// replacing.
    /// </summary>
    private void DenyRecoveryCommand(
        TaskRunRecord run,
        DrareriaRecoveryCommand command,
        IReadOnlyList<string> reasons)
    {
        // An already denied command is passed through unchanged, so it keeps its recorded denial
        // instead of gaining a second one with new reasons and a new timestamp.
        var denied = command.State == DrareriaRecoveryCommandState.Denied
            ? command
            : DrareriaControlLedger.Deny(command, reasons, DateTimeOffset.UtcNow);
        _repository.DenyDrareriaRecoveryAndBlock(
            run.Id,
            command,
            denied,
            new TaskEventRecord
            {
                Level = EventLevel.Error,
                EventCode = "DRARERIA_CONTROLLED_ACTION_BLOCKED",
                WorkflowRunId = run.WorkflowRunId,
                AttemptId = command.SourceAttemptId,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                DrareriaDecisionId = command.DecisionId,
                DrareriaReasonCodes = reasons,
                Action = "drareria-command=" + command.CommandId
                    + "; state=Denied"
            },
            string.Join(", ", reasons));
    }

    /// <summary>
    /// Marks the Claimed command for the run's current attempt number as Completed once a new
    /// attempt has started. Commands in any other state, or no command at all, are left alone.
    /// </summary>
    private void CompleteClaimedRecoveryCommand(
        TaskRunRecord run,
        TaskAttemptRecord attempt)
    {
        var command = _repository.GetDrareriaRecoveryCommand(
            run.Id,
            run.AttemptNumber);
        if (command is not { State: DrareriaRecoveryCommandState.Claimed })
        {
            return;
        }

        var completed = DrareriaControlLedger.Complete(
            command,
            ["execution.new-attempt-started"],
            DateTimeOffset.UtcNow);
        // The transition is given the command it expects to replace, and the event is written only
        // when the transition reports success. A repeated or racing call therefore adds no second
        // started event.
        if (_repository.TryTransitionDrareriaRecoveryCommand(command, completed))
        {
            _repository.AddEvent(new TaskEventRecord
            {
                EventCode = "DRARERIA_CONTROLLED_ACTION_STARTED",
                TaskRunId = run.Id,
                AttemptId = attempt.Id,
                DrareriaDecisionId = completed.DecisionId,
                DrareriaReasonCodes = completed.ReasonCodes,
                Action = "drareria-command=" + completed.CommandId
                    + "; state=Completed; "
                    + $"recovery={completed.Action}"
            });
        }
    }

    /// <summary>
    /// Gives the recovery label recorded for an attempt. Only a Launched command maps to a label;
    /// no command, any other state, or an action not listed here all give "none".
    /// </summary>
    private string RecoveryActionForAttempt(
        Guid taskRunId,
        int attemptNumber)
    {
        var command = _repository.GetDrareriaRecoveryCommand(
            taskRunId,
            attemptNumber);
        return command is { State: DrareriaRecoveryCommandState.Launched }
            ? command.Action switch
            {
                DrareriaControlledRecoveryAction.RetrySameRouteDelayed
                    => "drareria.retry.same-route-delayed",
                DrareriaControlledRecoveryAction.RetryCleanOwnedInstance
                    => "drareria.retry.clean-owned-instance",
                DrareriaControlledRecoveryAction.ResumeTrustedCheckpoint
                    => "drareria.resume.trusted-checkpoint",
                DrareriaControlledRecoveryAction.IsolateCurrentInput
                    => "drareria.isolate-current-input",
                _ => "none"
            }
            : "none";
    }

    /// <summary>
    /// Polls the Worker until it exits, containment is handled, a review hold is placed, or the
    /// fence is found lost. Each pass runs in order: exit check, containment request, optimistic
    /// result-IO repair, then a bounded wait. Cancellation is not caught here: the wait throws and
    /// the exception reaches the caller.
    /// </summary>
    private async Task MonitorWorkerAsync(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        RuntimeContext context,
        ProcessIdentity workerIdentity,
        Process worker,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            if (worker.HasExited)
            {
                return;
            }

            var ownershipPath = Path.Combine(context.RuntimeDirectory, "ownership.json");
            // A containment request is looked for before the repair and the wait on every pass.
            // Once it is handled, monitoring stops whatever the outcome.
            if (TryProcessDrareriaTerminationRequest(
                run,
                snapshot,
                attempt,
                context,
                workerIdentity,
                ownershipPath))
            {
                return;
            }

            // The optimistic repair runs only after the adapter has written its ownership record,
            // only for engines other than SpreadsheetEngineKind.Excel, and only when result IO is
            // available.
            if (File.Exists(ownershipPath)
                && run.Engine != SpreadsheetEngineKind.Excel
                && TryGetResultIo() is { } optimisticIo)
            {
                var optimisticRepair = optimisticIo.Repair(
                    new ResultIoContext(
                        run.Id,
                        run.AttemptNumber,
                        attempt.FenceToken,
                        context.RuntimeDirectory,
                        DateTimeOffset.UtcNow),
                    AgentProcessCapability());
                // Only HoldForReview stops monitoring; any other repair action falls through to
                // the normal wait. The folder cancel and the fenced review transition come before
                // the kill, so the hold is durable even if killing fails.
                if (optimisticRepair.Action == ResultIoRepairAction.HoldForReview)
                {
                    _runtimeFolders.RequestCancel(context);
                    _repository.MarkNeedsReviewForAttempt(
                        run.Id,
                        attempt.Id,
                        attempt.FenceToken,
                        optimisticRepair.SafeDetail,
                        new TaskEventRecord
                        {
                            Level = EventLevel.Error,
                            EventCode = "RESULT_IO_REVIEW_REQUIRED",
                            WorkflowRunId = run.WorkflowRunId,
                            AttemptId = attempt.Id,
                            TaskName = run.TaskName,
                            Engine = run.Engine.ToString(),
                            WorkerPid = workerIdentity.ProcessId,
                            ResultIoState = ResultIoState.NeedsReview.ToString(),
                            ResultIoResultCode = optimisticRepair.ResultCode
                        });
                    try
                    {
                        worker.Kill(entireProcessTree: true);
                        await worker.WaitForExitAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                        // The attempt is already held by its fenced database transition.
                    }
                    return;
                }
            }

            try
            {
                // The five-second limit makes the loop re-check the request file and repair state
                // while the Worker keeps running; a normal exit ends monitoring.
                await worker.WaitForExitAsync(cancellationToken)
                    .WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            catch (TimeoutException)
            {
                // Once the ownership record exists, the Worker's identity is not re-verified here;
                // the loop simply polls again.
                if (File.Exists(ownershipPath))
                {
                    continue;
                }

                // A live skeleton cannot expire merely because the Office adapter
                // has not created its private ownership record yet. Keep the
                // fenced attempt running while the fresh Worker is still authentic.
                if (!VerifyWorkerIdentity(workerIdentity, context))
                {
                    ContainLostAttemptFence(
                        run,
                        snapshot,
                        attempt,
                        context,
                        workerIdentity);
                    return;
                }

                continue;
            }
        }
    }

    /// <summary>
    /// Stops an attempt whose fence is lost and records that its result is not authoritative.
    /// Reading the ownership file is not wrapped in a try block, so a read failure reaches the
    /// caller before anything is terminated or recorded.
    /// </summary>
    private void ContainLostAttemptFence(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        RuntimeContext context,
        ProcessIdentity workerIdentity)
    {
        // The runtime folder cancel is requested first, so cooperative shutdown starts before any
        // process is terminated.
        _runtimeFolders.RequestCancel(context);

        var ownershipPath = Path.Combine(context.RuntimeDirectory, "ownership.json");
        TerminationResult verified;
        if (File.Exists(ownershipPath))
        {
            var ownership = AtomicJsonFile.Read<AttemptOwnership>(ownershipPath);
            // Only an ownership record naming the same Worker is used for termination.
            // ExecutablePlugin tasks stop just the Worker tree; other tasks go through
            // TerminateOwned with the whole record. A mismatch produces a failed OF-PROCESS-002
            // result and kills nothing.
            verified = ownership.Worker == workerIdentity
                ? snapshot.Task.TaskKind == AutomationTaskKind.ExecutablePlugin
                    ? _terminator.TerminateWorkerTree(ownership.Worker)
                    : _terminator.TerminateOwned(ownership)
                : new TerminationResult(
                    false,
                    false,
                    false,
                    "OF-PROCESS-002",
                    "The ownership record does not match the fenced Worker.");
        }
        else
        {
            verified = _terminator.TerminateWorkerTree(workerIdentity);
        }

        var current = _repository.GetRun(run.Id);
        var recoveryEvent = new TaskEventRecord
        {
            Level = EventLevel.Error,
            EventCode = "TASK_RESULT_REJECTED",
            WorkflowRunId = run.WorkflowRunId,
            AttemptId = attempt.Id,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            WorkerPid = workerIdentity.ProcessId,
            ErrorCode = "OF-RESULT-001",
            ErrorMessage = "The attempt lost its resource fence; execution was contained "
                + "and its result is not authoritative.",
            Action = $"termination={verified.Code}; succeeded={verified.Succeeded}",
            RecoveryPath = context.RecoveryDirectory
        };
        // The run is re-read, so the decision uses its current status rather than the one captured
        // at launch. A fenced NeedsReview transition is made only when the run is not terminal and
        // the move is allowed.
        if (current is not null
            && !TaskStateMachine.IsTerminal(current.Status)
            && TaskStateMachine.CanTransition(
                current.Status,
                TaskRunStatus.NeedsReview))
        {
            _repository.MarkNeedsReviewForAttempt(
                run.Id,
                attempt.Id,
                attempt.FenceToken,
                "The attempt lost its resource fence; execution was contained "
                    + "and its result is not authoritative.",
                recoveryEvent);
            return;
        }

        // Otherwise only the event is appended. The with-expression adds TaskRunId, which the
        // event was built without because MarkNeedsReviewForAttempt takes the run id separately.
        _repository.AddEvent(recoveryEvent with { TaskRunId = run.Id });
    }

    /// <summary>
    /// Returns false only when the request file or the ownership file is missing. Every other path
    /// returns true, including denial and failure, so the monitor stops after any request it sees.
    /// Read errors do not abort processing: they add a reason, and the later checks then fail
    /// against null values.
    /// </summary>
    private bool TryProcessDrareriaTerminationRequest(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        RuntimeContext context,
        ProcessIdentity workerIdentity,
        string ownershipPath)
    {
        var requestPath = Path.Combine(
            context.RuntimeDirectory,
            "drareria-termination-request.json");
        if (!File.Exists(requestPath) || !File.Exists(ownershipPath))
        {
            return false;
        }

        var reasons = new List<string>();
        DrareriaOwnedProcessTerminationRequest? request = null;
        AttemptOwnership? ownership = null;
        try
        {
            request = AtomicJsonFile.Read<DrareriaOwnedProcessTerminationRequest>(requestPath);
            ownership = AtomicJsonFile.Read<AttemptOwnership>(ownershipPath);
        }
        catch (Exception)
        {
            reasons.Add("execution.containment-request-unreadable");
        }

        // Checks the ledger first so that replaying the same request after a restart does not act
        // twice. A matching outcome record means the request was already handled.
        if (request is not null)
        {
            var requestedActionId = $"{request.DecisionId}:IsolateCurrentInput:requested";
            var outcomeActionId = $"{request.DecisionId}:IsolateCurrentInput:outcome";
            var recordedOutcome = _repository.GetDrareriaRecoveryAction(outcomeActionId);
            var recordedRequest = _repository.GetDrareriaRecoveryAction(requestedActionId);
            if (recordedOutcome is not null
                && recordedOutcome.TaskRunId == run.Id
                && recordedOutcome.AttemptId == attempt.Id
                && recordedOutcome.DecisionId == request.DecisionId
                && recordedOutcome.Action
                    == DrareriaControlledRecoveryAction.IsolateCurrentInput)
            {
                return true;
            }

            // A requested record without an outcome means the Agent stopped partway through. A
            // binding mismatch becomes a reason. A matching record that was not automatic, or was
            // denied, shows nothing was executed, so processing stops. A matching automatic record
            // may have had its effect with no receipt, so the run goes to review instead of
            // repeating the kill.
            if (recordedRequest is not null)
            {
                if (recordedRequest.TaskRunId != run.Id
                    || recordedRequest.AttemptId != attempt.Id
                    || recordedRequest.DecisionId != request.DecisionId
                    || recordedRequest.Action
                        != DrareriaControlledRecoveryAction.IsolateCurrentInput)
                {
                    reasons.Add("execution.containment-ledger-binding-conflict");
                }
                else
                {
                    if (!recordedRequest.AutomaticExecution
                        || recordedRequest.Status == DrareriaRecoveryActionStatus.Denied)
                    {
                        return true;
                    }

                    _repository.MarkNeedsReview(
                        run.Id,
                        "DRARERIA containment was authorized before Agent interruption, "
                            + "but its external effect has no durable outcome receipt.",
                        new TaskEventRecord
                        {
                            Level = EventLevel.Error,
                            EventCode = "TASK_NEEDS_REVIEW",
                            WorkflowRunId = run.WorkflowRunId,
                            AttemptId = attempt.Id,
                            TaskName = run.TaskName,
                            Engine = run.Engine.ToString(),
                            ErrorCode = "OF-OUTCOME-001",
                            ErrorMessage = "DRARERIA containment was authorized before Agent interruption, "
                                + "but its external effect has no durable outcome receipt.",
                            DrareriaDecisionId = request.DecisionId,
                            DrareriaReasonCodes = ["recovery.containment-outcome-ambiguous"],
                            Action = "request=terminate-owned-office-and-isolate-input; "
                                + "state=NeedsReview"
                        });
                    return true;
                }
            }
        }

        // Every check below adds reasons instead of returning early, so a denial lists all the
        // failures found, not just the first.
        var settings = _repository.GetSettings();
        var bound = _repository.GetDrareriaBoundSnapshot(run.Id, attempt.Id);
        var runIntent = _repository.GetDrareriaRunIntent(run.Id);
        var circuit = _repository.GetDrareriaCircuit(DrareriaCircuitKey(snapshot));
        var consumedActions = ConsumedRecoveryActions(run.Id);
        if (settings.DrareriaKillSwitchEngaged)
        {
            reasons.Add("execution.kill-switch-engaged-before-containment");
        }

        if (settings.DrareriaUiErrorControlMode
                is not (DrareriaControlMode.Controlled
                    or DrareriaControlMode.Automatic)
            || !settings.DrareriaFileIsolationEnabled)
        {
            reasons.Add("execution.ui-containment-authority-disabled");
        }

        if (request is null
            || request.SchemaVersion != 1
            || request.TaskRunId != run.Id
            || request.AttemptId != attempt.Id
            || request.RequestedAction
                != DrareriaControlledRecoveryAction.IsolateCurrentInput
            || string.IsNullOrWhiteSpace(request.DecisionId))
        {
            reasons.Add("execution.containment-request-binding-invalid");
        }

        // The Worker, run, attempt and Office process in the ownership record must all match. With
        // no request, request?.Office is null while ownership.Office is non-null at that point, so
        // the check fails.
        if (ownership is null
            || ownership.TaskRunId != run.Id
            || ownership.AttemptId != attempt.Id
            || ownership.Worker != workerIdentity
            || ownership.Office is null
            || request?.Office != ownership.Office)
        {
            reasons.Add("execution.containment-ownership-invalid");
        }

        // The bound snapshot must verify, and the request's snapshot hash, engine and
        // implementation digest must all match it. Engine and snapshot hash are compared exactly;
        // the digest comparison ignores case.
        if (bound is null
            || !DrareriaExecutionContractBuilder.Verify(bound)
            || request is null
            || !request.BoundSnapshotHash.Equals(bound.ContentHash, StringComparison.Ordinal)
            || !request.Engine.Equals(bound.Engine, StringComparison.Ordinal)
            || !request.ImplementationDigest.Equals(
                bound.AssetHash,
                StringComparison.OrdinalIgnoreCase)
            || !DrareriaReliabilityContractValidator.AllowsBoundedInputIsolation(
                bound.ReliabilityContract,
                bound.Engine,
                bound.AssetHash))
        {
            reasons.Add("execution.containment-contract-invalid");
        }

        // This is recomputed on its own so the policy receives the contract's answer even when
        // another clause above has already failed.
        var reliabilityAllows = bound is not null
            && DrareriaReliabilityContractValidator.AllowsBoundedInputIsolation(
                bound.ReliabilityContract,
                bound.Engine,
                bound.AssetHash);
        // Policy inputs are derived conservatively. A missing or undefined risk level becomes R4.
        // Only Controlled mode counts as an approved controlled unit. DedicatedInstance needs
        // OfficeWasPreexisting to be exactly false, not null. ReadOnlyOperation needs a
        // side-effect level of 0, so a missing snapshot makes it false.
        var decision = DrareriaControlledRecoveryPolicy.Evaluate(new DrareriaControlledRecoveryInput
        {
            Settings = new DrareriaControlledRecoverySettings
            {
                Mode = settings.DrareriaUiErrorControlMode,
                KillSwitchEngaged = settings.DrareriaKillSwitchEngaged,
                SameRouteRecoveryEnabled = settings.DrareriaSameEngineRecoveryEnabled,
                FileIsolationEnabled = settings.DrareriaFileIsolationEnabled,
                SameEngineVersionFallbackEnabled =
                    settings.DrareriaSameEngineVersionFallbackEnabled,
                MaximumActionsPerRun = settings.DrareriaMaximumActionsPerRun,
                ConsecutiveFailureThreshold =
                    settings.DrareriaConsecutiveFailureThreshold
            },
            Action = DrareriaControlledRecoveryAction.IsolateCurrentInput,
            RiskLevel = runIntent is not null
                && Enum.IsDefined(typeof(DrareriaRiskLevel), runIntent.RiskLevel)
                    ? (DrareriaRiskLevel)runIntent.RiskLevel
                    : DrareriaRiskLevel.R4,
            TaskKind = snapshot.Task.TaskKind,
            MacroRuntime = snapshot.Task.MacroRuntime,
            CurrentEngine = bound?.Engine ?? "",
            TargetEngine = bound?.Engine ?? "",
            AutomaticExecutionRequested = true,
            ApprovedControlledUnit = settings.DrareriaUiErrorControlMode
                is DrareriaControlMode.Controlled,
            ReliabilityContractPresent = bound is not null,
            ContractAllowsAction = reliabilityAllows,
            ReadOnlyOperation = bound?.ReliabilityContract.SideEffectLevel
                == 0,
            CreatesNewArtifactsOnly =
                snapshot.Task.BackupPolicy == BackupPolicy.CopyToWorkspace,
            UsesIsolatedWorkspace =
                snapshot.Task.BackupPolicy == BackupPolicy.CopyToWorkspace,
            ExternalSideEffectsAbsent = true,
            IdempotencyProven = bound?.ReliabilityContract.Idempotent ?? false,
            ProcessOwnershipVerified = ownership?.OfficeOwnershipVerified ?? false,
            DedicatedInstance = ownership?.OfficeWasPreexisting is false,
            CurrentInputPresent = !string.IsNullOrWhiteSpace(request?.CurrentFile),
            CurrentInputIsolationSupported = true,
            SourceInputRemainsUntouched =
                snapshot.Task.BackupPolicy == BackupPolicy.CopyToWorkspace,
            ActionsAlreadyConsumed = consumedActions,
            ConsecutiveRecoveryFailures = circuit?.ConsecutiveFailures ?? 0,
            CircuitOpen = circuit?.State == DrareriaCircuitState.Open
        });
        // Policy reason codes are prefixed with a colon, unlike the dotted local codes; a policy
        // code "x" becomes "execution:x".
        if (!decision.Allowed)
        {
            reasons.AddRange(
                decision.ReasonCodes.Select(item => "execution:" + item));
        }

        // Both ledger records share the request's creation time, or the current time when there is
        // no request.
        var createdAt = request?.CreatedAtUtc ?? DateTimeOffset.UtcNow;
        // The requested record is written before any effect, which creates the interrupted-request
        // state checked above. ActionOrdinal is the budget already consumed plus one.
        // AutomaticExecution is false whenever a reason exists, which a replay reads as "nothing
        // executed".
        if (request is not null)
        {
            _repository.AddDrareriaRecoveryAction(
                DrareriaControlLedger.Seal(new DrareriaRecoveryActionRecord
            {
                ActionId = $"{request.DecisionId}:IsolateCurrentInput:requested",
                TaskRunId = run.Id,
                AttemptId = attempt.Id,
                DecisionId = request.DecisionId,
                Action = DrareriaControlledRecoveryAction.IsolateCurrentInput,
                Status = DrareriaRecoveryActionStatus.Planned,
                ActionOrdinal = consumedActions + 1,
                AutomaticExecution = reasons.Count == 0,
                InputDigest = request.BoundSnapshotHash,
                ReasonCodes = reasons.Count == 0
                    ? ["execution.agent-containment-authorized"]
                    : reasons,
                ResultCode = "DRARERIA_OWNED_OFFICE_CONTAINMENT_REQUESTED",
                CreatedAtUtc = createdAt
            }));
        }

        TerminationResult termination;
        // With reasons present, a failed OF-RETRY-001 result is built and no process is touched.
        // Otherwise the kill switch is read again right before the effect; a read failure counts
        // as engaged. ownership is non-null on the final branch, because a null ownership would
        // have added a reason.
        if (reasons.Count > 0)
        {
            termination = new TerminationResult(
                false,
                false,
                false,
                "OF-RETRY-001",
                string.Join(", ", reasons));
        }
        else if (DrareriaKillSwitchEngagedFailClosed())
        {
            reasons.Add("execution.kill-switch-engaged-at-effect-boundary");
            termination = new TerminationResult(
                false,
                false,
                false,
                "OF-RETRY-001",
                "execution.kill-switch-engaged-at-effect-boundary");
        }
        else
        {
            termination = _terminator.TerminateOwnedOffice(ownership!);
        }
        var isolationReason = "execution.isolation-not-attempted";
        // Input isolation is attempted only after a successful termination. If it is skipped,
        // isolationReason keeps its "not-attempted" value.
        var isolated = termination.Succeeded
                && request is not null
                && TryIsolateCurrentInput(
                    attempt,
                    request.CurrentFile,
                    out isolationReason);
        var resultReasons = reasons.Count == 0
            ? new List<string> { "execution.agent-containment-authorized", isolationReason }
            : reasons;
        // The outcome is Succeeded only when both termination and isolation succeeded. It is
        // Denied when any reason was raised, including a kill switch found engaged at the effect
        // boundary. It is Failed when an authorized action did not complete.
        if (request is not null)
        {
            _repository.AddDrareriaRecoveryAction(DrareriaControlLedger.Seal(new DrareriaRecoveryActionRecord
            {
                ActionId = $"{request.DecisionId}:IsolateCurrentInput:outcome",
                TaskRunId = run.Id,
                AttemptId = attempt.Id,
                DecisionId = request.DecisionId,
                Action = DrareriaControlledRecoveryAction.IsolateCurrentInput,
                Status = termination.Succeeded && isolated
                    ? DrareriaRecoveryActionStatus.Succeeded
                    : reasons.Count > 0
                        ? DrareriaRecoveryActionStatus.Denied
                        : DrareriaRecoveryActionStatus.Failed,
                ActionOrdinal = consumedActions + 1,
                AutomaticExecution = reasons.Count == 0,
                InputDigest = request.BoundSnapshotHash,
                ResultCode = termination.Code,
                ReasonCodes = resultReasons,
                CreatedAtUtc = createdAt,
                CompletedAtUtc = DateTimeOffset.UtcNow
            }));
        }
        // The event is written even when no request could be read and no ledger record exists, so
        // every handled request leaves a trace.
        _repository.AddEvent(new TaskEventRecord
        {
            Level = termination.Succeeded
                ? EventLevel.Info
                : EventLevel.Error,
            EventCode = termination.Succeeded
                ? "PROCESS_TERMINATED"
                : "DRARERIA_CONTROLLED_ACTION_BLOCKED",
            WorkflowRunId = run.WorkflowRunId,
            TaskRunId = run.Id,
            AttemptId = attempt.Id,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            WorkerPid = workerIdentity.ProcessId,
            OfficePid = ownership?.Office?.ProcessId,
            ErrorCode = termination.Code,
            ErrorMessage = termination.Detail,
            DrareriaDecisionId = request?.DecisionId ?? "",
            DrareriaReasonCodes = resultReasons,
            Action = "request=terminate-owned-office-and-isolate-input; "
                + "authority=agent; "
                + $"isolated={isolated}"
        });
        return true;
    }

    /// <summary>
    /// Reads the live kill switch. Any exception while reading settings is logged and treated as
    /// engaged, so the effect is blocked.
    /// </summary>
    private bool DrareriaKillSwitchEngagedFailClosed()
    {
        try
        {
            return _repository.GetSettings().DrareriaKillSwitchEngaged;
        }
        catch (Exception error)
        {
            _log.Write(
                EventLevel.Error,
                "DRARERIA_CONTROLLED_ACTION_BLOCKED",
                "DRARERIA live settings could not be read; treating kill switch as engaged: "
                    + SecretRedactor.Redact(error.Message));
            return true;
        }
    }
}
