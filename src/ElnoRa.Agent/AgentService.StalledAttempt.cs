/*
 * Contains an agent step for an attempt the watchdog reports as stalled. The step records the
 * stall, asks the worker to cancel, and waits a bounded time for it to write a result. If there is
 * no result, it terminates the worker according to its ownership record, unless a
 * DRARERIA-initiated kill switch stops it first. It then checks the attempt's external actions and
 * leaves the run in NeedsReview, with a retry only after a confirmed exit. Every status change
 * passes the attempt's fence token, and each transition names the status it expects to leave, so
 * the steps must run in this order.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Engines;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Agent;

public sealed partial class AgentService : IAsyncDisposable
{
    /// <summary>
    /// Moves the attempt through Running, Stalled, Cancelling and then NeedsReview, unless a result
    /// file completes it first. timeoutCode becomes the error code of the stall and final
    /// transitions. drareriaInitiated is the only thing that enables the kill-switch check.
    /// workerIdentity is compared with the ownership record and supplies the PID in later events.
    /// </summary>
    private async Task HandleStalledAttemptAsync(
        TaskRunRecord run,
        TaskAttemptRecord attempt,
        Process worker,
        string timeoutCode,
        RuntimeContext context,
        TaskRunSnapshot snapshot,
        CancellationToken cancellationToken,
        bool drareriaInitiated = false,
        ProcessIdentity? workerIdentity = null)
    {
        // The expected status is Running, so this first transition applies only to an attempt
        // still recorded as running under this fence token.
        _repository.TransitionAttemptWithEvents(
            run.Id,
            attempt.Id,
            attempt.FenceToken,
            TaskRunStatus.Running,
            TaskRunStatus.Stalled,
            new[]
            {
                new TaskEventRecord
                {
                    Level = EventLevel.Warn,
                    EventCode = "STALL_DETECTED",
                    WorkflowRunId = run.WorkflowRunId,
                    AttemptId = attempt.Id,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    WorkerPid = worker.Id,
                    ErrorCode = timeoutCode
                }
            },
            timeoutCode,
            "The watchdog detected that the task was inactive or exceeded the maximum time.");
        // The cancel request goes out through the runtime folders before the status is recorded as
        // Cancelling, which gives the worker the whole grace window to react.
        _runtimeFolders.RequestCancel(context);
        _repository.TransitionAttemptWithEvents(
            run.Id,
            attempt.Id,
            attempt.FenceToken,
            TaskRunStatus.Stalled,
            TaskRunStatus.Cancelling,
            new[]
            {
                new TaskEventRecord
                {
                    Level = EventLevel.Warn,
                    EventCode = "CANCEL_REQUESTED",
                    WorkflowRunId = run.WorkflowRunId,
                    AttemptId = attempt.Id,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    WorkerPid = worker.Id
                }
            });
        var resultPath = Path.Combine(context.RuntimeDirectory, "result.json");
        // Grace window example: GracefulCancelSeconds = 10 allows about 40 polls at 250 ms, ending
        // early if the worker exits. A value of 0 or less skips the loop entirely.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(snapshot.Task.GracefulCancelSeconds);
        while (DateTimeOffset.UtcNow < deadline && !worker.HasExited)
        {
            // A result file written during the grace window means the worker finished on its own,
            // so the attempt completes from that file and no termination happens.
            if (File.Exists(resultPath))
            {
                CompleteFromResultFile(run, attempt, resultPath);
                return;
            }
            // If cancellationToken fires, the delay throws and the attempt stays in Cancelling,
            // with no termination or review transition.
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }

        // This check runs again after the loop because the worker may write the file and exit
        // between the last poll and the deadline or exit check.
        if (File.Exists(resultPath))
        {
            CompleteFromResultFile(run, attempt, resultPath);
            return;
        }

        // When the kill switch reports engaged, the attempt goes to NeedsReview with no process
        // terminated, so the worker may still be running.
        if (drareriaInitiated && DrareriaKillSwitchEngagedFailClosed())
        {
            _repository.TransitionAttemptWithEvents(
                run.Id,
                attempt.Id,
                attempt.FenceToken,
                TaskRunStatus.Cancelling,
                TaskRunStatus.NeedsReview,
                new[]
                {
                    new TaskEventRecord
                    {
                        Level = EventLevel.Warn,
                        EventCode = "DRARERIA_CONTROLLED_ACTION_BLOCKED",
                        WorkflowRunId = run.WorkflowRunId,
                        AttemptId = attempt.Id,
                        TaskName = run.TaskName,
                        Engine = run.Engine.ToString(),
                        WorkerPid = workerIdentity!.ProcessId,
                        ErrorCode = "OF-RETRY-001",
                        ErrorMessage = "DRARERIA kill switch engaged before timeout containment; no process was terminated.",
                        DrareriaReasonCodes = ["execution.kill-switch-engaged-before-timeout-containment"]
                    }
                },
                timeoutCode,
                "DRARERIA kill switch engaged before timeout containment; no process was terminated.");
            // This is a separate event with no status change; it carries TaskRunId so the blocked
            // retry is tied to the run itself.
            _repository.AddEvent(new TaskEventRecord
            {
                Level = EventLevel.Error,
                EventCode = "TASK_RETRY_BLOCKED",
                WorkflowRunId = run.WorkflowRunId,
                TaskRunId = run.Id,
                AttemptId = attempt.Id,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                ErrorCode = "OF-RETRY-001",
                ErrorMessage = "DRARERIA kill switch engaged before timeout containment; no process was terminated.",
                DrareriaReasonCodes = ["execution.kill-switch-engaged-before-timeout-containment"]
            });
            return;
        }

        // The ownership file selects the termination path. If its worker differs from
        // workerIdentity, nothing is killed (OF-PROCESS-002). Executable plugins have their worker
        // tree terminated; other task kinds are terminated using the full ownership record.
        var ownershipPath = Path.Combine(context.RuntimeDirectory, "ownership.json");
        TerminationResult termination;
        if (File.Exists(ownershipPath))
        {
            var ownership = AtomicJsonFile.Read<AttemptOwnership>(ownershipPath);
            termination = ownership.Worker != workerIdentity
                ? new TerminationResult(false, false, false, "OF-PROCESS-002", "The Worker ownership record does not match.")
                : snapshot.Task.TaskKind == AutomationTaskKind.ExecutablePlugin
                    ? _terminator.TerminateWorkerTree(ownership.Worker)
                    : _terminator.TerminateOwned(ownership);
        }
        else if (worker.HasExited)
        {
            // With no ownership file, a worker that has already exited counts as a successful
            // termination, which keeps the automatic retry path open.
            termination = new TerminationResult(true, false, false, "SUCCESS", "The Worker exited on its own.");
        }
        else
        {
            // A live worker with no ownership record is left running. The failed result later
            // blocks retries.
            termination = new TerminationResult(false, false, false, "OF-PROCESS-002", "The Office HWND/PID ownership record is missing, no process was terminated.");
        }

        // External actions are reconciled after termination. If reconciliation fails, the attempt
        // goes to NeedsReview with the returned detail and stops here.
        if (!TryReconcileExternalActions(
                run,
                attempt,
                context,
                null,
                out _,
                out var externalActionTimeoutDetail))
        {
            _repository.MarkNeedsReviewForAttempt(
                run.Id,
                attempt.Id,
                attempt.FenceToken,
                externalActionTimeoutDetail!,
                new TaskEventRecord
                {
                    Level = EventLevel.Error,
                    EventCode = "EXTERNAL_ACTION_EVIDENCE_REJECTED",
                    WorkflowRunId = run.WorkflowRunId,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    ErrorCode = "OF-EXTERNAL-001",
                    ErrorMessage = externalActionTimeoutDetail,
                    RecoveryPath = context.RecoveryDirectory
                });
            return;
        }
        // Every recorded action attempt must match a plan by exact, case-sensitive ActionId and
        // have a replay-safe outcome. A single unmatched or unsafe action sends the attempt to
        // review. Duplicate plan IDs make ToDictionary throw.
        var finalExternalActions = _repository.ListExternalActionAttempts(run.Id, attempt.Id);
        var planById = context.ExternalActions.ToDictionary(
            item => item.ActionId,
            StringComparer.Ordinal);
        // Only plugin invocations are recorded as external actions (ExternalActionProtocol.AttachPlans).
        if (finalExternalActions.Any(item =>
            !planById.TryGetValue(item.ActionId, out var plan)
                || !HasReplaySafeExternalOutcome(item, plan)))
        {
            _repository.MarkNeedsReviewForAttempt(
                run.Id,
                attempt.Id,
                attempt.FenceToken,
                "Timeout containment left an external action with an outcome that cannot be replayed safely.",
                new TaskEventRecord
                {
                    Level = EventLevel.Error,
                    EventCode = "TASK_NEEDS_REVIEW",
                    WorkflowRunId = run.WorkflowRunId,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    ErrorCode = "OF-EXTERNAL-002",
                    ErrorMessage = "Timeout containment left an external action with an outcome that cannot be replayed safely.",
                    RecoveryPath = context.RecoveryDirectory
                });
            return;
        }

        // This transition always ends in NeedsReview. The event code tells a confirmed termination
        // (PROCESS_TERMINATED) apart from a case where only recovery files were kept.
        _repository.TransitionAttemptWithEvents(
            run.Id,
            attempt.Id,
            attempt.FenceToken,
            TaskRunStatus.Cancelling,
            TaskRunStatus.NeedsReview,
            new[]
            {
                new TaskEventRecord
                {
                    Level = termination.Succeeded ? EventLevel.Error : EventLevel.Warn,
                    EventCode = termination.Succeeded ? "PROCESS_TERMINATED" : "RECOVERY_FILES_PRESERVED",
                    WorkflowRunId = run.WorkflowRunId,
                    AttemptId = attempt.Id,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    WorkerPid = workerIdentity!.ProcessId,
                    ErrorCode = termination.Code,
                    ErrorMessage = termination.Detail,
                    RecoveryPath = context.RecoveryDirectory
                }
            },
            timeoutCode,
            termination.Detail);
        if (termination.Succeeded)
        {
            // The retry or failure policy runs only after a confirmed worker exit, and it starts
            // from NeedsReview.
            ApplyRetryOrFailurePolicy(run, snapshot, TaskRunStatus.NeedsReview);
        }
        else
        {
            // Without a confirmed exit, the run stays in NeedsReview and only a retry-blocked
            // event is added.
            _repository.AddEvent(new TaskEventRecord
            {
                Level = EventLevel.Error,
                EventCode = "TASK_RETRY_BLOCKED",
                WorkflowRunId = run.WorkflowRunId,
                TaskRunId = run.Id,
                AttemptId = attempt.Id,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                ErrorCode = "OF-RETRY-001",
                ErrorMessage = "Owned process exit was not confirmed; retry is fail-closed.",
                DrareriaReasonCodes = ["retry.prior-worker-exit-unconfirmed"]
            });
        }
    }
}
