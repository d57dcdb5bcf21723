using System.Diagnostics;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Agent;

public sealed partial class AgentService : IAsyncDisposable
{
    /// <summary>
    /// Imports the Worker's external-action evidence (or, without a result, marks the actions it
    /// never started as not executed) and reports whether any action may have taken an effect
    /// that cannot be replayed safely.
    /// </summary>
    private bool TryReconcileExternalActions(
        TaskRunRecord run,
        TaskAttemptRecord attempt,
        RuntimeContext context,
        ResultDocument? result,
        out bool hasUnsafeOutcome,
        out string? error)
    {
        // Both outputs are set before the try, so every return leaves them defined; on any failure
        // hasUnsafeOutcome stays false and the caller relies on the false return instead.
        hasUnsafeOutcome = false;
        error = null;
        try
        {
            // With no result, only the actions registered before launch are closed as not
            // executed. A result reporting no actions imports nothing and still counts as
            // reconciled. Every call carries the attempt's fence token.
            var reconciled = result is null
                ? _repository.MarkPreparedExternalActionsNotExecuted(run.Id, attempt.Id, attempt.FenceToken, "WORKER_STOPPED_BEFORE_ACTION")
                : result.ExternalActions.Count == 0
                    || _repository.ReconcileExternalActionEvidence(run.Id, attempt.Id, attempt.FenceToken, result.ExternalActions);
            if (!reconciled)
            {
                error = "The external-action evidence of this attempt was rejected or the attempt no longer owns its fence.";
                return false;
            }
            // ToDictionary throws ArgumentException on a duplicate ActionId, and the catch below
            // turns that into a reconciliation error.
            var plans = context.ExternalActions.ToDictionary(item => item.ActionId, StringComparer.Ordinal);
            // Only actions that may have had an effect are judged. Such an action is unsafe when
            // the context has no plan for its id or its plan does not allow a replay.
            hasUnsafeOutcome = _repository.ListExternalActionAttempts(run.Id, attempt.Id).Any(item =>
                ExternalActionExecutionStates.MayHaveExternalEffect(item.Status)
                && (!plans.TryGetValue(item.ActionId, out var plan) || !HasReplaySafeExternalOutcome(item, plan)));
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            // Only these three exception types become an error here; any other exception reaches
            // the caller.
            error = "External-action evidence could not be reconciled: " + SecretRedactor.Redact(exception.Message);
            return false;
        }
    }

    /// <summary>An action may be replayed when it had no effect, or its plan declares a safe retry.</summary>
    private static bool HasReplaySafeExternalOutcome(ExternalActionAttemptRecord attempt, ExternalActionPlanDocument plan) =>
        !ExternalActionExecutionStates.MayHaveExternalEffect(attempt.Status)
        || (plan.SafeToRetry && (plan.OperationType == PluginOperationType.ReadOnly || plan.SupportsIdempotencyKey));

    /// <summary>
    /// Retry budget and retry safety after a failed attempt: DRARERIA same-route recovery when its
    /// control mode is on, else the diagnostic and task retry policies and a delayed retry.
    /// </summary>
    private void ApplyRetryOrFailurePolicy(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        TaskRunStatus failureStatus,
        FailureDiagnosticDocument? failureDiagnostic = null)
    {
        // The stored run is re-read. Nothing happens if its status has moved past failureStatus or
        // the budget is spent. With RetryCount 2, attempts 1 and 2 may retry and attempt 3 stops,
        // so at most three attempts run.
        var current = _repository.GetRun(run.Id);
        if (current is null || current.Status != failureStatus || current.AttemptNumber > snapshot.Task.RetryCount)
        {
            return;
        }
        // This comes after the budget check, so a run whose budget is spent adds no blocked event.
        if (failureStatus is not (TaskRunStatus.Failed or TaskRunStatus.TimedOut))
        {
            BlockRetry(run, "The attempt needs review; only a failed or timed-out run is retried automatically.",
                ["retry.needs-review"]);
            return;
        }
        var settings = _repository.GetSettings();
        // When DRARERIA recovery control is on, the delayed retry below is never scheduled;
        // same-route recovery replaces it.
        if (settings.DrareriaRecoveryControlMode is DrareriaControlMode.Controlled or DrareriaControlMode.Automatic)
        {
            ScheduleDrareriaSameRouteRecovery(run, snapshot, current, failureStatus, failureDiagnostic, settings);
            return;
        }
        // The task-level safety policy runs only when there is no diagnostic and the DRARERIA
        // policy allowed the retry. With a diagnostic, the DRARERIA decision stands alone.
        var decision = DrareriaAutomaticRetryPolicy.Evaluate(failureDiagnostic, snapshot);
        if (decision.Allowed && failureDiagnostic is null)
        {
            decision = AutomaticRetrySafetyPolicy.Evaluate(snapshot);
        }
        if (!decision.Allowed)
        {
            BlockRetry(run, decision.Reason, ["retry.not-proven-safe"]);
            return;
        }
        // The retry becomes due RetryDelaySeconds from now; 30 makes the run eligible 30 seconds
        // later. The event names the next attempt number, one above the current one.
        _repository.ScheduleRetryWithEvent(run.Id, failureStatus,
            DateTimeOffset.UtcNow.AddSeconds(snapshot.Task.RetryDelaySeconds),
            new TaskEventRecord
            {
                Level = EventLevel.Warn,
                EventCode = "TASK_RETRYING",
                WorkflowRunId = run.WorkflowRunId,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                Action = $"attempt={current.AttemptNumber + 1}; reason={decision.Reason}"
            });
    }

    /// <summary>
    /// Only an event is written; the run keeps the failure status it already has.
    /// </summary>
    private void BlockRetry(TaskRunRecord run, string reason, IReadOnlyList<string> reasonCodes) =>
        _repository.AddEvent(new TaskEventRecord
        {
            Level = EventLevel.Warn,
            EventCode = "TASK_RETRY_BLOCKED",
            WorkflowRunId = run.WorkflowRunId,
            TaskRunId = run.Id,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            ErrorCode = "OF-RETRY-001",
            ErrorMessage = reason,
            DrareriaReasonCodes = reasonCodes
        });

    /// <summary>A result from an attempt that lost its fence is kept on disk but never committed.</summary>
    private void RecordStaleAttemptResult(TaskRunRecord run, TaskAttemptRecord attempt, string resultPath)
    {
        // The event names the result's folder as the recovery path. The run itself is left
        // unchanged.
        _repository.AddEvent(new TaskEventRecord
        {
            Level = EventLevel.Warn,
            EventCode = "TASK_RESULT_REJECTED",
            WorkflowRunId = run.WorkflowRunId,
            TaskRunId = run.Id,
            AttemptId = attempt.Id,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            ErrorCode = "OF-RESULT-001",
            ErrorMessage = "The attempt no longer owns its resource fence; its result was preserved and not committed.",
            RecoveryPath = Path.GetDirectoryName(resultPath) ?? ""
        });
        _log.Write(EventLevel.Warn, "TASK_RESULT_REJECTED", $"run={run.Id:D}; attempt={attempt.Id:D}; stale fence");
    }

    /// <summary>A result that cannot be trusted or committed leaves the run for review.</summary>
    private void RejectResult(TaskRunRecord run, TaskRunSnapshot snapshot, TaskAttemptRecord attempt, string message, string code)
    {
        // The message is redacted once, and the same text goes to the run, the event and the log.
        var safe = SecretRedactor.Redact(message);
        // The review mark carries the attempt id and fence token, binding it to this attempt.
        _repository.MarkNeedsReviewForAttempt(run.Id, attempt.Id, attempt.FenceToken, safe, new TaskEventRecord
        {
            Level = EventLevel.Error,
            EventCode = "TASK_RESULT_REJECTED",
            WorkflowRunId = run.WorkflowRunId,
            AttemptId = attempt.Id,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            ErrorCode = code,
            ErrorMessage = safe,
            RecoveryPath = attempt.RuntimeDirectory
        });
        _log.Write(EventLevel.Error, "TASK_RESULT_REJECTED", $"run={run.Id:D}; attempt={attempt.Id:D}; code={code}; {safe}");
    }

    /// <summary>An authorised containment without its outcome receipt forbids completing the attempt.</summary>
    private bool HoldAmbiguousDrareriaContainment(TaskRunRecord run, TaskAttemptRecord attempt)
    {
        // Requests are found by ActionId suffix, but outcomes only by the exact
        // "{DecisionId}:IsolateCurrentInput:outcome" id. A denied or non-automatic request never
        // holds the attempt.
        var actions = _repository.ListDrareriaRecoveryActions(run.Id, attempt.Id);
        var pending = actions.FirstOrDefault(item =>
            item.ActionId.EndsWith(":IsolateCurrentInput:requested", StringComparison.Ordinal)
            && item.AutomaticExecution
            && item.Status != DrareriaRecoveryActionStatus.Denied
            && !actions.Any(outcome => outcome.ActionId == $"{item.DecisionId}:IsolateCurrentInput:outcome"));
        if (pending is null)
        {
            return false;
        }
        const string message = "DRARERIA containment was authorized, but its external effect has no durable outcome receipt.";
        // Only the first pending containment is named in the event, even if several lack a
        // receipt.
        _repository.MarkNeedsReview(run.Id, message, new TaskEventRecord
        {
            Level = EventLevel.Error,
            EventCode = "TASK_NEEDS_REVIEW",
            WorkflowRunId = run.WorkflowRunId,
            AttemptId = attempt.Id,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            ErrorCode = "OF-OUTCOME-001",
            ErrorMessage = message,
            DrareriaDecisionId = pending.DecisionId,
            DrareriaReasonCodes = ["recovery.containment-outcome-ambiguous"]
        });
        return true;
    }

    /// <summary>Appends the recovery the Worker's DRARERIA diagnostic selected to the sealed action ledger.</summary>
    private void RecordDrareriaControlledAction(TaskAttemptRecord attempt, FailureDiagnosticDocument? diagnostic)
    {
        // Returns quietly if there is no diagnostic or no decision id, or if the selected recovery
        // does not parse. Enum.TryParse here is case-sensitive and also accepts numeric text.
        if (diagnostic is null
            || string.IsNullOrWhiteSpace(diagnostic.DrareriaDecisionId)
            || !Enum.TryParse<DrareriaControlledRecoveryAction>(diagnostic.DrareriaSelectedRecovery, out var action))
        {
            return;
        }
        // The id depends only on the decision id and the action name, so a repeated diagnostic
        // finds its earlier entry and adds nothing.
        var actionId = $"{diagnostic.DrareriaDecisionId}:{action}:diagnosed";
        if (_repository.GetDrareriaRecoveryAction(actionId) is not null)
        {
            return;
        }
        // The entry is sealed before it is stored, as Planned and not automatic. Its ordinal
        // follows the consumed count: 2 consumed gives ordinal 3. A default DetectedAtUtc falls
        // back to the current time.
        _repository.AddDrareriaRecoveryAction(DrareriaControlLedger.Seal(new DrareriaRecoveryActionRecord
        {
            ActionId = actionId,
            TaskRunId = attempt.TaskRunId,
            AttemptId = attempt.Id,
            DecisionId = diagnostic.DrareriaDecisionId,
            Action = action,
            Status = DrareriaRecoveryActionStatus.Planned,
            ActionOrdinal = ConsumedRecoveryActions(attempt.TaskRunId) + 1,
            AutomaticExecution = false,
            InputDigest = diagnostic.Fingerprint,
            ResultCode = diagnostic.ErrorCode,
            ReasonCodes = diagnostic.DrareriaReasonCodes,
            CreatedAtUtc = diagnostic.DetectedAtUtc == default ? DateTimeOffset.UtcNow : diagnostic.DetectedAtUtc
        }));
    }

    /// <summary>Publication journals live outside the attempt folder so a restart can finish or roll them back.</summary>
    private string? PublicationJournalDirectory() =>
        Path.Combine(_paths.RecoveryRoot, "publication-journals");

    private IReadOnlyList<string> PublicationAllowedRoots(TaskRunSnapshot snapshot)
    {
        // The task's OutputPath wins, and a workflow run falls back to its artifact folder. A
        // standalone run without an output path gets an empty list. A relative root is resolved
        // against the current directory.
        var root = !string.IsNullOrWhiteSpace(snapshot.Task.OutputPath)
            ? snapshot.Task.OutputPath
            : snapshot.WorkflowRunId is Guid workflowRunId
                ? _paths.WorkflowArtifactDirectory(workflowRunId, snapshot.TaskRunId)
                : "";
        return string.IsNullOrWhiteSpace(root) ? [] : [Path.GetFullPath(root)];
    }

    /// <summary>Reason codes that forbid dispatching a DRARERIA recovery command; empty means allowed.</summary>
    private IReadOnlyList<string> ValidateRecoveryCommandForDispatch(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        AppSettings settings,
        DrareriaRecoveryCommand command)
    {
        // Every failing check is collected rather than stopping at the first one, so the caller
        // gets all the reasons at once.
        var reasons = new List<string>();
        if (!DrareriaControlLedger.Verify(command) || command.TaskRunId != run.Id)
        {
            reasons.Add("dispatch.command-binding-invalid");
        }
        if (settings.DrareriaKillSwitchEngaged)
        {
            reasons.Add("dispatch.kill-switch-engaged");
        }
        if (settings.DrareriaRecoveryControlMode is not (DrareriaControlMode.Controlled or DrareriaControlMode.Automatic))
        {
            reasons.Add("dispatch.recovery-authority-disabled");
        }
        // Before the claim, the run still stands on the source attempt; after it, the run stands
        // on the target. The target must always be source + 1, for example 2 then 3.
        var expectedAttempt = command.State == DrareriaRecoveryCommandState.Claimed
            ? command.TargetAttemptNumber
            : command.SourceAttemptNumber;
        if (run.AttemptNumber != expectedAttempt || command.TargetAttemptNumber != command.SourceAttemptNumber + 1)
        {
            reasons.Add("dispatch.attempt-number-mismatch");
        }
        if (!string.Equals(command.Engine, DrareriaRunBindingService.EngineId(snapshot.Task), StringComparison.Ordinal))
        {
            reasons.Add("dispatch.engine-mismatch");
        }
        if (!string.Equals(command.ImplementationDigest, DrareriaEvidenceBinding.ImplementationDigest(snapshot), StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add("dispatch.implementation-drift");
        }
        if (_repository.GetDrareriaRunIntent(run.Id)?.ContentHash != command.IntentSnapshotHash)
        {
            reasons.Add("dispatch.intent-drift");
        }
        var source = _repository.GetLatestAttempt(run.Id);
        // This is checked only when the command requires the prior Worker to have exited. A live
        // process with the recorded PID and start time blocks dispatch, and its handle is only a
        // probe.
        if (command.RequiresPriorWorkerExit && source is { WorkerPid: > 0 }
            && OpenWorker(new ProcessIdentity { ProcessId = source.WorkerPid, StartTimeUtcTicks = source.WorkerStartTimeUtcTicks }) is { } alive)
        {
            alive.Dispose();
            reasons.Add("dispatch.prior-worker-still-running");
        }
        if (_repository.GetDrareriaCircuit(DrareriaCircuitKey(snapshot))?.State == DrareriaCircuitState.Open)
        {
            reasons.Add("dispatch.circuit-open");
        }
        // Dispatch is blocked at or above the maximum: with a maximum of 3, three consumed actions
        // stop the fourth.
        if (ConsumedRecoveryActions(run.Id, command.CommandId) >= settings.DrareriaMaximumActionsPerRun)
        {
            reasons.Add("dispatch.action-budget-exhausted");
        }
        return reasons;
    }

    /// <summary>The attempt's recorded Worker is still the same live process (PID and creation time).</summary>
    private static bool VerifyWorkerIdentity(ProcessIdentity identity, RuntimeContext context)
    {
        // An empty AttemptId fails the check without probing any process. The opened handle is
        // disposed on return.
        using var worker = context.AttemptId == Guid.Empty ? null : OpenWorker(identity);
        return worker is not null;
    }

    /// <summary>Moves the attempt's current (workspace) input into its recovery folder.</summary>
    private static bool TryIsolateCurrentInput(TaskAttemptRecord attempt, string currentFile, out string reason)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(currentFile) || !File.Exists(currentFile))
            {
                reason = "execution.current-input-missing";
                return false;
            }
            // The trailing separator keeps a sibling folder such as "workspace2" from passing the
            // prefix test. A reparse point is refused even inside the workspace.
            var workspace = Path.GetFullPath(Path.Combine(attempt.RuntimeDirectory, "workspace")) + Path.DirectorySeparatorChar;
            var source = Path.GetFullPath(currentFile);
            if (!source.StartsWith(workspace, StringComparison.OrdinalIgnoreCase)
                || (File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            {
                reason = "execution.current-input-outside-workspace";
                return false;
            }
            var quarantine = Path.Combine(attempt.RuntimeDirectory, "recovery", "isolated-inputs");
            Directory.CreateDirectory(quarantine);
            // The millisecond timestamp keeps repeated isolations of one file name apart. If a
            // name still collides, File.Move throws IOException, which is reported as
            // isolation-failed.
            File.Move(source, Path.Combine(quarantine, $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Path.GetFileName(source)}"));
            reason = "execution.current-input-isolated";
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            reason = "execution.current-input-isolation-failed";
            return false;
        }
    }

    /// <summary>DRARERIA failure circuits are kept per task definition and engine route.</summary>
    private static string DrareriaCircuitKey(TaskRunSnapshot snapshot) =>
        $"{snapshot.TaskDefinitionId:D}:{DrareriaRunBindingService.EngineId(snapshot.Task)}";

    private ResultIoRepairService? TryGetResultIo() => _resultIo;

    private static ResultIoCapability AgentProcessCapability() => new();
}
