/*
 * Ends a task attempt in the agent. It cancels a running worker, monitors a worker reattached by
 * PID, restores or renews the attempt's resource lease and Excel engine slot, and commits the
 * worker's result.json into the repository. Cancellation marks the run Cancelling and signals the
 * worker through its runtime folder. It then waits a grace period for a result, terminates by
 * ownership record, and reconciles external actions before settling on Cancelled or NeedsReview. A
 * result is validated and reconciled, and a success is written to disk before a fenced database
 * commit, with the disk writes undone when that commit does not happen. Every repository write
 * carries the attempt id and fence token, so an attempt that lost its lease cannot change the run.
 */
namespace ElnoRa.Agent;

using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Engines;
using ElnoRa.Infrastructure;

public sealed partial class AgentService : IAsyncDisposable
{
    /// <summary>
    /// Stops a live attempt in a fixed order: record the request, move to Cancelling, signal the
    /// worker, wait for a result, terminate, reconcile, and only then settle the final status.
    /// </summary>
    private async Task CancelRequestedAsync(TaskRunRecord run, TaskRunSnapshot snapshot, TaskAttemptRecord attempt, RuntimeContext context, ProcessIdentity workerIdentity, Process worker, CancellationToken cancellationToken)
    {
        // Records a request only when none exists, so a cancel file seen again does not add a
        // second request.
        if (!_repository.IsTaskCancellationRequested(run.Id))
        {
            _repository.RequestTaskCancellation(run.Id, "RUNTIME_CANCEL_FILE");
        }
        // Rereads the run because its status may have moved since `run` was loaded; a missing or
        // terminal run needs no cancellation.
        var current = _repository.GetRun(run.Id);
        if (current is null || TaskStateMachine.IsTerminal(current.Status)) return;
        // Ready and Running move to Cancelling, a run already Cancelling goes on to the stop
        // sequence, and any other non-terminal status returns untouched.
        if (current.Status is TaskRunStatus.Ready or TaskRunStatus.Running)
        {
            _repository.TransitionAttemptWithEvents(
                run.Id,
                attempt.Id,
                attempt.FenceToken,
                current.Status,
                TaskRunStatus.Cancelling,
                [new TaskEventRecord
                {
                    Level = EventLevel.Warn,
                    EventCode = "TASK_CANCELLING",
                    WorkflowRunId = run.WorkflowRunId,
                    AttemptId = attempt.Id,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    WorkerPid = worker.Id
                }]);
        }
        else if (current.Status != TaskRunStatus.Cancelling) return;

        // Signals the worker through its runtime folder before waiting, so it can stop cleanly and
        // write its own result.
        _runtimeFolders.RequestCancel(context);
        var resultPath = Path.Combine(context.RuntimeDirectory, "result.json");
        // The grace window comes from GracefulCancelSeconds; for example, 10 seconds allows about
        // 40 polls 250 ms apart while the worker stays alive.
        var gracefulDeadline = DateTimeOffset.UtcNow.AddSeconds(snapshot.Task.GracefulCancelSeconds);
        while (DateTimeOffset.UtcNow < gracefulDeadline && !worker.HasExited)
        {
            // A result written during the grace period goes through the normal result commit,
            // which maps a Cancelling run to Cancelled or NeedsReview.
            if (File.Exists(resultPath))
            {
                CompleteFromResultFile(run, attempt, resultPath);
                return;
            }
            // The delay observes the token, so an agent shutdown ends the wait with an exception
            // instead of terminating the worker.
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }

        // Checked once more after the loop because the worker may have written its result just
        // before it exited or the deadline passed.
        if (File.Exists(resultPath))
        {
            CompleteFromResultFile(run, attempt, resultPath);
            return;
        }

        var ownershipPath = Path.Combine(context.RuntimeDirectory, "ownership.json");
        TerminationResult terminated;
        if (File.Exists(ownershipPath))
        {
            var ownership = AtomicJsonFile.Read<AttemptOwnership>(ownershipPath);
            // Terminates only when the ownership record names the same worker identity this
            // attempt holds. Plugin tasks kill the worker's process tree, other tasks terminate
            // through the full ownership record, and a mismatch terminates nothing.
            terminated = ownership.Worker == workerIdentity
                ? (snapshot.Task.TaskKind == AutomationTaskKind.ExecutablePlugin
                    ? _terminator.TerminateWorkerTree(ownership.Worker)
                    : _terminator.TerminateOwned(ownership))
                : new TerminationResult(false, false, false, "OF-PROCESS-002", "The Worker ownership record does not match.");
        }
        else if (worker.HasExited)
        {
            // With no ownership record, a worker that has already exited counts as a successful
            // stop without killing anything.
            terminated = new TerminationResult(true, false, false, "SUCCESS", "The Worker exited on its own.");
        }
        else
        {
            // With no record and a live worker, nothing is killed and the result is marked as not
            // succeeded, so the final event reports preserved recovery files.
            terminated = new TerminationResult(false, false, false, "OF-PROCESS-002", "The Office HWND/PID ownership record is missing, no process was terminated.");
        }

        // Reconciles external-action evidence with no result document; rejected evidence marks the
        // attempt NeedsReview instead of Cancelled.
        if (!TryReconcileExternalActions(run, attempt, context, null, out var hasUnsafeOutcome, out var reconciliationError))
        {
            _repository.MarkNeedsReviewForAttempt(
                run.Id,
                attempt.Id,
                attempt.FenceToken,
                reconciliationError,
                new TaskEventRecord
                {
                    Level = EventLevel.Error,
                    EventCode = "EXTERNAL_ACTION_EVIDENCE_REJECTED",
                    WorkflowRunId = run.WorkflowRunId,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    ErrorCode = "OF-EXTERNAL-001",
                    ErrorMessage = reconciliationError,
                    RecoveryPath = context.RecoveryDirectory
                });
            // Returns without reaching Cancelled, so the run stays under review.
            return;
        }

        // An external action that may already have taken effect also blocks Cancelled, because a
        // cancel cannot show that the action did not happen.
        if (_repository.ListExternalActionAttempts(run.Id, attempt.Id)
            .Any(item => ExternalActionExecutionStates.MayHaveExternalEffect(item.Status)))
        {
            _repository.MarkNeedsReviewForAttempt(
                run.Id,
                attempt.Id,
                attempt.FenceToken,
                "Cancellation completed without a final receipt for an external action that may already have taken effect.",
                new TaskEventRecord
                {
                    Level = EventLevel.Error,
                    EventCode = "TASK_NEEDS_REVIEW",
                    WorkflowRunId = run.WorkflowRunId,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    ErrorCode = "OF-EXTERNAL-002",
                    ErrorMessage = "Cancellation completed without a final receipt for an external action that may already have taken effect.",
                    RecoveryPath = context.RecoveryDirectory
                });
            return;
        }
        // Reached only when reconciliation passed and no action may have had effect; the move is
        // from Cancelling, so it fails if the status changed meanwhile.
        _repository.TransitionAttemptWithEvents(
            run.Id,
            attempt.Id,
            attempt.FenceToken,
            TaskRunStatus.Cancelling,
            TaskRunStatus.Cancelled,
            [new TaskEventRecord
            {
                // Level and code follow the termination outcome, while the termination code and
                // detail are stored on the run in both cases.
                Level = terminated.Succeeded ? EventLevel.Info : EventLevel.Warn,
                EventCode = terminated.Succeeded ? "PROCESS_TERMINATED" : "RECOVERY_FILES_PRESERVED",
                WorkflowRunId = run.WorkflowRunId,
                AttemptId = attempt.Id,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                WorkerPid = workerIdentity.ProcessId,
                ErrorCode = terminated.Code,
                ErrorMessage = terminated.Detail,
                RecoveryPath = context.RecoveryDirectory
            }],
            terminated.Code,
            terminated.Detail);
    }

    /// <summary>
    /// Reattaches to an already running worker by its recorded PID and monitors it with the runtime
    /// context read back from the attempt's context.json.
    /// </summary>
    private async Task MonitorRecoveredAsync(TaskRunRecord run, TaskAttemptRecord attempt, ProcessIdentity workerIdentity, CancellationToken cancellationToken)
    {
        var snapshot = _repository.GetSnapshot(run.Id);
        var context = AtomicJsonFile.Read<RuntimeContext>(Path.Combine(attempt.RuntimeDirectory, "context.json"));
        try
        {
            // GetProcessById throws when no process has that id; the finally block still redacts
            // and releases.
            using var worker = Process.GetProcessById(workerIdentity.ProcessId);
            await MonitorWorkerAsync(run, snapshot, attempt, context, workerIdentity, worker, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Redaction runs whether monitoring finished or threw, so inline source is not kept in
            // the context or the completed run record.
            RuntimePrivacyService.RedactInlineSource(context);
            _repository.RedactInlineSourceFromCompletedRun(run.Id);
            // When the token was cancelled, the lease stays held, so a shutdown does not free
            // resources of a worker that may still be running.
            if (!cancellationToken.IsCancellationRequested)
            {
                _repository.ReleaseResources(run.Id, attempt.Id, attempt.FenceToken);
            }
        }
    }

    /// <summary>
    /// Reacquires the Windows resource lease and, for Excel runs, an engine slot. It returns true
    /// only when both are held.
    /// </summary>
    private bool TryRestoreAttemptLease(TaskRunRecord run, TaskRunSnapshot snapshot, TaskAttemptRecord attempt)
    {
        if (!_repository.TryAcquireResources(run.Id, attempt.Id, attempt.FenceToken, WindowsResourceKey.For(snapshot.Task), AttemptLeaseDuration, out _))
        {
            return false;
        }

        // Only Excel runs draw from the "excel_vba" pool; an empty pool name means no slot is
        // needed.
        var pool = run.Engine == SpreadsheetEngineKind.Excel ? "excel_vba" : "";
        if (pool.Length == 0)
        {
            return true;
        }
        // ExcelMaxConcurrency caps slot holders; with a setting of 2 and two slots taken, a third
        // Excel attempt fails here.
        var maximum = _repository.GetSettings().ExcelMaxConcurrency;
        if (_repository.TryAcquireEngineSlot(run.Id, attempt.Id, attempt.FenceToken, pool, maximum, AttemptLeaseDuration))
        {
            return true;
        }
        // Frees the resource lease taken above, so a failed slot does not leave half a lease held.
        _repository.ReleaseResources(run.Id, attempt.Id, attempt.FenceToken);
        return false;
    }

    /// <summary>
    /// Extends the resource lease by `lease` as of timestampUtc. For Excel it only confirms that
    /// the engine slot is still owned rather than acquiring a new one.
    /// </summary>
    private bool RenewAttemptLease(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        TimeSpan lease,
        DateTimeOffset timestampUtc)
    {
        if (!_repository.RenewAttemptLease(
                run.Id,
                attempt.Id,
                attempt.FenceToken,
                WindowsResourceKey.For(snapshot.Task),
                lease,
                timestampUtc))
        {
            return false;
        }

        var pool = run.Engine == SpreadsheetEngineKind.Excel ? "excel_vba" : "";
        if (pool.Length == 0)
        {
            return true;
        }
        var maximum = _repository.GetSettings().ExcelMaxConcurrency;
        return _repository.OwnsEngineSlot(
            run.Id,
            attempt.Id,
            attempt.FenceToken,
            pool,
            maximum,
            timestampUtc);
    }

    /// <summary>
    /// Entry point for a result.json found on disk. It checks ownership, validates the file, reads
    /// the context, reconciles external actions, and then hands off to CompleteFromResult.
    /// </summary>
    private void CompleteFromResultFile(TaskRunRecord original, TaskAttemptRecord attempt, string resultPath)
    {
        var snapshot = _repository.GetSnapshot(original.Id);
        // When this fence token no longer owns the attempt's resources, the result is recorded as
        // stale instead of being applied.
        if (!_repository.OwnsAttemptResources(
                original.Id,
                attempt.Id,
                attempt.FenceToken,
                WindowsResourceKey.For(snapshot.Task),
                DateTimeOffset.UtcNow))
        {
            RecordStaleAttemptResult(original, attempt, resultPath);
            return;
        }
        ResultDocument result;
        try
        {
            // The listed exception types become an OF-RESULT-001 rejection; any other exception
            // propagates to the caller.
            result = ResultCommitService.ReadAndValidate(snapshot, attempt, resultPath);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OverflowException or JsonException)
        {
            RejectResult(original, snapshot, attempt, exception.Message, "OF-RESULT-001");
            return;
        }

        RuntimeContext externalContext;
        try
        {
            externalContext = AtomicJsonFile.Read<RuntimeContext>(Path.Combine(attempt.RuntimeDirectory, "context.json"));
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            // The exception message is redacted before it is stored, because it may carry path or
            // content detail.
            RejectResult(original, snapshot, attempt, $"External-action context could not be validated: {SecretRedactor.Redact(exception.Message)}", "OF-EXTERNAL-001");
            return;
        }
        // Reconciliation gets the result here, so reported external actions can be checked against
        // the recorded ones.
        if (!TryReconcileExternalActions(original, attempt, externalContext, result, out var hasUnsafeOutcome, out var reconciliationError))
        {
            RejectResult(original, snapshot, attempt, reconciliationError, "OF-EXTERNAL-001");
            return;
        }
        // While the run is Cancelling, an action still Prepared, Executing or OutcomeUnknown has
        // no settled outcome. Together with the reconciliation flag, this sends a non-successful
        // result to NeedsReview.
        var hasNonterminalExternalAction = _repository.GetRun(original.Id)?.Status == TaskRunStatus.Cancelling
            && _repository.ListExternalActionAttempts(original.Id, attempt.Id)
                .Any(item => item.Status is ExternalActionExecutionStatus.Prepared
                    or ExternalActionExecutionStatus.Executing
                    or ExternalActionExecutionStatus.OutcomeUnknown);

        CompleteFromResult(
            original,
            snapshot,
            attempt,
            result,
            resultPath,
            hasUnsafeOutcome || hasNonterminalExternalAction);
    }

    private void CompleteFromResult(
        TaskRunRecord original,
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        ResultDocument result,
        string resultPath,
        bool unsafeUncertainOutcome)
    {
        // Ownership is checked again right before any status change, since time has passed since
        // the caller's check.
        if (!_repository.OwnsAttemptResources(
                original.Id,
                attempt.Id,
                attempt.FenceToken,
                WindowsResourceKey.For(snapshot.Task),
                DateTimeOffset.UtcNow))
        {
            RecordStaleAttemptResult(original, attempt, resultPath);
            return;
        }
        var current = _repository.GetRun(original.Id);
        if (current is null || TaskStateMachine.IsTerminal(current.Status)) return;
        // When the containment hold applies, the method leaves the run exactly as it is.
        if (HoldAmbiguousDrareriaContainment(current, attempt)) return;
        RecordDrareriaControlledAction(attempt, result.FailureDiagnostic);
        // Maps the result to Succeeded, Cancelled or Failed. A Cancelling run then forces
        // Cancelled, and an unsafe non-success forces NeedsReview. For example, a successful
        // result during Cancelling becomes Cancelled and skips the artifact commit.
        var targetStatus = result.Succeeded
            ? TaskRunStatus.Succeeded
            : result.Cancelled ? TaskRunStatus.Cancelled : TaskRunStatus.Failed;
        if (current.Status == TaskRunStatus.Cancelling) targetStatus = TaskRunStatus.Cancelled;
        if (!result.Succeeded && unsafeUncertainOutcome) targetStatus = TaskRunStatus.NeedsReview;
        // An illegal transition marks recovery failed and keeps the run's runtime directory as the
        // recovery path.
        if (!TaskStateMachine.CanTransition(current.Status, targetStatus))
        {
            var message = $"The result is incompatible with the current status: {current.Status} -> {targetStatus}";
            _repository.MarkRecoveryFailedWithEvent(
                original.Id,
                message,
                new TaskEventRecord
                {
                    Level = EventLevel.Error,
                    EventCode = "RECOVERY_FILES_PRESERVED",
                    WorkflowRunId = original.WorkflowRunId,
                    AttemptId = result.AttemptId,
                    TaskName = original.TaskName,
                    Engine = original.Engine.ToString(),
                    ErrorCode = "OF-RECOVERY-001",
                    ErrorMessage = message,
                    RecoveryPath = _paths.RuntimeDirectory(original.Id)
                });
            return;
        }
        // Built once for both commit paths. NeedsReview replaces the result's code and message,
        // missing diagnostic fields default to empty, zero or false, and OfficePid is kept only
        // when positive.
        var terminalEvent = new TaskEventRecord
        {
            Level = result.Succeeded ? EventLevel.Info : EventLevel.Error,
            EventCode = targetStatus == TaskRunStatus.NeedsReview
                ? "TASK_NEEDS_REVIEW"
                : result.Succeeded ? "TASK_SUCCEEDED"
                : result.Cancelled ? "TASK_CANCELLED" : "TASK_FAILED",
            WorkflowRunId = original.WorkflowRunId,
            AttemptId = result.AttemptId,
            TaskName = original.TaskName,
            Engine = original.Engine.ToString(),
            ErrorCode = targetStatus == TaskRunStatus.NeedsReview ? "OF-EXTERNAL-002" : result.Code,
            ErrorMessage = targetStatus == TaskRunStatus.NeedsReview
                ? "External action may have taken effect and cannot be replayed safely."
                : result.Message,
            ErrorCategory = result.FailureDiagnostic?.Category ?? "",
            ErrorPatternId = result.FailureDiagnostic?.PatternId ?? "",
            ErrorFingerprint = result.FailureDiagnostic?.Fingerprint ?? "",
            DrareriaDecisionId = result.FailureDiagnostic?.DrareriaDecisionId ?? "",
            DrareriaPolicyVersion = result.FailureDiagnostic?.DrareriaPolicyVersion ?? 0,
            DrareriaScore = result.FailureDiagnostic?.DrareriaScore ?? 0,
            DrareriaHardGatePassed = result.FailureDiagnostic?.DrareriaHardGatePassed ?? false,
            DrareriaStatePath = result.FailureDiagnostic?.DrareriaStatePath ?? [],
            DrareriaReasonCodes = result.FailureDiagnostic?.DrareriaReasonCodes ?? [],
            DrareriaSelectedRecovery = result.FailureDiagnostic?.DrareriaSelectedRecovery ?? "",
            DrareriaAllowsAutomaticRetry = result.FailureDiagnostic?.DrareriaAllowsAutomaticRetry ?? false,
            RecommendedState = result.FailureDiagnostic?.RecommendedState ?? "",
            RecommendedAction = result.FailureDiagnostic?.RecommendedAction ?? "",
            CurrentFile = result.FailureDiagnostic?.CurrentFile ?? "",
            OfficePid = result.FailureDiagnostic?.OfficePid is > 0 ? result.FailureDiagnostic.OfficePid : null,
            Action = result.FailureDiagnostic is null
                ? ""
                : $"pattern={result.FailureDiagnostic.PatternId}@v{result.FailureDiagnostic.PatternVersion}; " +
                  $"confidence={result.FailureDiagnostic.Confidence}; " +
                  $"drareriaScore={result.FailureDiagnostic.DrareriaScore}; " +
                  $"recovery={result.FailureDiagnostic.DrareriaSelectedRecovery}; " +
                  $"windowClass={result.FailureDiagnostic.WindowClass}"
        };
        bool committed;
        if (targetStatus == TaskRunStatus.Succeeded)
        {
            // Renews the lease for the commit window first; if renewal fails, another owner may
            // exist, so the result is treated as stale.
            var commitNow = DateTimeOffset.UtcNow;
            if (!RenewAttemptLease(current, snapshot, attempt, AttemptCommitLeaseDuration, commitNow))
            {
                RecordStaleAttemptResult(original, attempt, resultPath);
                return;
            }
            ResultCommitPreparation preparation;
            try
            {
                // The signed authorization gate must pass at the terminal-commit stage before any
                // artifact is prepared.
                RequireSignedTaskGate(
                    original.Id,
                    SignedTaskAuthorizationGateStage.TerminalCommit);
                // Prefers the environment fingerprint bound to this attempt. Otherwise it builds
                // one from the snapshot, the engine capability matched by name ignoring case, and
                // the implementation digest.
                var authorizedDrareriaImplementationDigest = _repository
                    .GetDrareriaBoundSnapshot(snapshot.TaskRunId, attempt.Id)?
                    .EnvironmentFingerprint
                    .ContentHash
                    ?? DrareriaRunBindingService.BuildEnvironmentFingerprint(
                        snapshot,
                        _repository.ListEngineCapabilities()
                            .FirstOrDefault(item => item.EngineName.Equals(
                                snapshot.Task.Engine.ToString(),
                                StringComparison.OrdinalIgnoreCase)),
                        DrareriaEvidenceBinding.ImplementationDigest(snapshot)).ContentHash;
                // Workflow runs publish into their workflow artifact directory; standalone runs
                // pass null.
                preparation = ResultCommitService.PrepareSuccessfulCommit(
                    snapshot,
                    attempt,
                    result,
                    snapshot.WorkflowRunId is Guid workflowRunId
                        ? _paths.WorkflowArtifactDirectory(workflowRunId, snapshot.TaskRunId)
                        : null,
                    authorizedDrareriaImplementationDigest,
                    PublicationJournalDirectory(),
                    RecoveryActionForAttempt(original.Id, attempt.AttemptNumber));
            }
            catch (Exception exception)
                when (exception is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OverflowException)
            {
                // Rolls back any partial publication, marked as not receipt-committed, before
                // rejecting. If that rollback fails too, the rejection reports both failures.
                try
                {
                    ResultCommitService.RecoverPublication(
                        attempt.RuntimeDirectory,
                        receiptCommitted: false,
                        original.Id,
                        attempt.Id,
                        PublicationAllowedRoots(snapshot),
                        PublicationJournalDirectory());
                }
                catch (Exception compensationException)
                    when (compensationException is InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    RejectResult(
                        original,
                        snapshot,
                        attempt,
                        "Artifact publication and compensation both failed: " + compensationException.Message,
                        "OF-RESULT-002");
                    return;
                }
                // A SignedProtocolException that passes the catch filter is rejected as
                // OF-SIGNED-AUTH-001, and other errors as OF-RESULT-002.
                RejectResult(original, snapshot, attempt, exception.Message,
                    exception is SignedProtocolException
                        ? "OF-SIGNED-AUTH-001"
                        : "OF-RESULT-002");
                return;
            }

            var receiptPath = Path.Combine(attempt.RuntimeDirectory, "artifact-receipt.json");
            // The original bytes are kept so that compensation can restore result.json exactly if
            // the commit does not land.
            var originalResultBytes = File.ReadAllBytes(resultPath);
            try
            {
                // The rewritten result and the receipt reach disk before the fenced database
                // commit, so a committed run always has its receipt on disk.
                AtomicJsonFile.WriteBytes(
                    resultPath,
                    Encoding.UTF8.GetBytes(ElnoRaJson.Serialize(preparation.Result)));
                AtomicJsonFile.WriteBytes(
                    receiptPath,
                    Encoding.UTF8.GetBytes(ElnoRaJson.Serialize(preparation.Receipt)));
                committed = _repository.CompleteSuccessfulRunWithArtifactsAndReceiptFenced(
                    original.Id,
                    attempt.Id,
                    attempt.FenceToken,
                    WindowsResourceKey.For(snapshot.Task),
                    current.Status,
                    preparation.Artifacts,
                    terminalEvent,
                    preparation.Receipt);
            }
            catch (Exception exception)
            {
                // Because the commit failure is passed in, compensation always ends by throwing an
                // AggregateException that holds it and any restore errors.
                CompensateUncommittedSuccessfulResult(preparation, resultPath, receiptPath, originalResultBytes, exception);
                throw;
            }
            if (committed)
            {
                // Publication is finalized only after the database commit succeeds.
                ResultCommitService.FinalizePublication(preparation);
                try
                {
                    // The receipt event is best effort: an IO failure here is logged as a warning
                    // and does not undo the committed run.
                    _repository.AddEvent(new TaskEventRecord
                    {
                        EventCode = "DRARERIA_ARTIFACT_RECEIPT_COMMITTED",
                        WorkflowRunId = original.WorkflowRunId,
                        TaskRunId = original.Id,
                        AttemptId = attempt.Id,
                        TaskName = original.TaskName,
                        Engine = original.Engine.ToString(),
                        Action = $"receipt={preparation.Receipt.ReceiptId}; digest={preparation.Receipt.ReceiptDigest}"
                    });
                }
                catch (Exception metadataException)
                    when (metadataException is IOException or UnauthorizedAccessException)
                {
                    _log.Write(
                        EventLevel.Warn,
                        "RESULT_METADATA_WRITE_FAILED",
                        $"run={original.Id:D}; the artifact was committed to the database, but writing the result.json metadata back failed: {metadataException.Message}");
                }
            }
            else
            {
                // A false commit, such as a lost fence or a changed status, undoes the disk
                // writes. It throws only if that undo itself fails.
                CompensateUncommittedSuccessfulResult(preparation, resultPath, receiptPath, originalResultBytes);
            }
        }
        else
        {
            // A failure with a diagnostic writes the diagnostic's state events ahead of the
            // terminal event in the same transition.
            IReadOnlyList<TaskEventRecord> events =
                targetStatus == TaskRunStatus.Failed && result.FailureDiagnostic is not null
                    ? [.. DrareriaStateEventFactory.Create(original, result.FailureDiagnostic), terminalEvent]
                    : [terminalEvent];
            committed = _repository.TransitionAttemptWithEvents(
                original.Id,
                attempt.Id,
                attempt.FenceToken,
                current.Status,
                targetStatus,
                events,
                result.Code,
                result.Message);
        }

        // Retry or failure policy runs only when the Failed transition was actually committed.
        if (committed && targetStatus == TaskRunStatus.Failed)
        {
            ApplyRetryOrFailurePolicy(original, snapshot, TaskRunStatus.Failed, result.FailureDiagnostic);
        }
    }

    /// <summary>
    /// Undoes the disk side of a success that did not commit: it restores result.json, deletes the
    /// receipt and rolls back publication. Each step runs even if an earlier one failed.
    /// </summary>
    private static void CompensateUncommittedSuccessfulResult(
        ResultCommitPreparation preparation,
        string resultPath,
        string receiptPath,
        byte[] originalResult,
        Exception? commitFailure = null)
    {
        var failures = new List<Exception>();
        if (commitFailure is not null)
        {
            failures.Add(commitFailure);
        }
        try
        {
            AtomicJsonFile.WriteBytes(resultPath, originalResult);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failures.Add(exception);
        }
        try
        {
            if (File.Exists(receiptPath))
            {
                File.Delete(receiptPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failures.Add(exception);
        }
        try
        {
            ResultCommitService.RollbackPublication(preparation);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            failures.Add(exception);
        }
        // Errors are thrown together. For example, if only the receipt delete fails and there was
        // no commit failure, the message says compensation did not complete and holds one inner
        // exception.
        if (failures.Count > 0)
        {
            throw new AggregateException(
                commitFailure is null
                    ? "Successful-result compensation did not complete."
                    : "Successful-result database commit failed; compensation was attempted.",
                failures);
        }
    }
}
