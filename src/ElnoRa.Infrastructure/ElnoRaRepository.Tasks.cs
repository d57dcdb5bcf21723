/*
 * Records cancellation requests, moves task runs into and out of NeedsReview, marks failed
 * recovery and stores attempt rows. Status updates are conditioned on the status last read. The
 * public writers take _transactionGate and a named savepoint, and several of them nest. The
 * ForAttempt methods first check attempt ownership and then call the plain method, whose savepoint
 * sits inside theirs, so a later failure undoes everything. When a changed run belongs to a
 * workflow, that workflow's tree is advanced from its root run inside the same savepoint.
 * MarkRecoveryFailed and AddAttempt open no lock or savepoint themselves; their WithEvent wrappers
 * add both.
 */
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository
{
    /// <summary>Durably records a cancellation request and cancels tasks that have not started.</summary>
    public bool RequestTaskCancellation(Guid taskRunId, string reason = "USER_REQUESTED")
    {
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT request_task_cancellation;");
            var transactionOpen = true;
            try
            {
                var run = GetRun(taskRunId);
                // A missing or terminal run returns false. Any other status gets the request
                // recorded and returns true, even when the run is not cancelled directly below.
                if (run is null || TaskStateMachine.IsTerminal(run.Status))
                {
                    _database.Execute("RELEASE SAVEPOINT request_task_cancellation;");
                    transactionOpen = false;
                    return false;
                }

                // The request row and its CANCEL_REQUESTED event are written only once per task. A
                // repeated call skips them but still attempts the direct cancellation below.
                if (!IsTaskCancellationRequested(taskRunId))
                {
                    _database.Execute(
                        "INSERT INTO cancellation_requests(task_run_id,workflow_run_id,requested_at_utc,reason)" +
                        $" VALUES({Q(taskRunId.ToString("D"))},{QG(run.WorkflowRunId)},{Q(Now())},{Q(reason)});");
                    AddEvent(new TaskEventRecord
                    {
                        Level = EventLevel.Warn,
                        EventCode = "CANCEL_REQUESTED",
                        WorkflowRunId = run.WorkflowRunId,
                        TaskRunId = run.Id,
                        TaskName = run.TaskName,
                        Engine = run.Engine.ToString()
                    });
                }

                // Only these four statuses are cancelled directly. For any other non-terminal
                // status, such as Running, this method only records the request.
                if (run.Status is TaskRunStatus.Pending or TaskRunStatus.Ready
                    or TaskRunStatus.WaitingForLicense or TaskRunStatus.Retrying)
                {
                    var transitioned = Transition(
                        taskRunId,
                        run.Status,
                        TaskRunStatus.Cancelled,
                        "CANCELLED",
                        "The task was cancelled before it started.");
                    // A false transition means the status changed after it was read, so no
                    // TASK_CANCELLED event is written. The method still returns true because the
                    // request itself was stored.
                    if (transitioned)
                    {
                        AddEvent(new TaskEventRecord
                        {
                            EventCode = "TASK_CANCELLED",
                            WorkflowRunId = run.WorkflowRunId,
                            TaskRunId = run.Id,
                            TaskName = run.TaskName,
                            Engine = run.Engine.ToString(),
                            ErrorCode = "CANCELLED",
                            ErrorMessage = "The task was cancelled before it started."
                        });
                    }
                }

                _database.Execute("RELEASE SAVEPOINT request_task_cancellation;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT request_task_cancellation;");
                    _database.Execute("RELEASE SAVEPOINT request_task_cancellation;");
                }
                throw;
            }
        }
    }

    /// <summary>Returns whether cancellation was durably requested for this task.</summary>
    public bool IsTaskCancellationRequested(Guid taskRunId) =>
        _database.Query(
            "SELECT 1 AS found FROM cancellation_requests WHERE task_run_id=" +
            Q(taskRunId.ToString("D")) + " LIMIT 1;").Count > 0;

    /// <summary>
    /// Moves a non-terminal run from its current status to NeedsReview with code OF-OUTCOME-001,
    /// then advances its workflow tree if it has one. It returns false for a missing or terminal
    /// run, or when the transition reports false.
    /// </summary>
    public bool MarkNeedsReview(
        Guid taskRunId,
        string message,
        TaskEventRecord taskEvent)
    {
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT mark_needs_review;");
            var transactionOpen = true;
            try
            {
                var run = GetRun(taskRunId);
                if (run is null || TaskStateMachine.IsTerminal(run.Status))
                {
                    _database.Execute("RELEASE SAVEPOINT mark_needs_review;");
                    transactionOpen = false;
                    return false;
                }

                if (!TransitionWithEvent(
                    taskRunId,
                    run.Status,
                    TaskRunStatus.NeedsReview,
                    taskEvent,
                    "OF-OUTCOME-001",
                    message))
                {
                    _database.Execute("RELEASE SAVEPOINT mark_needs_review;");
                    transactionOpen = false;
                    return false;
                }

                // A standalone run has no workflow tree to advance, so the status change alone is
                // committed.
                if (run.WorkflowRunId is not { } workflowRunId)
                {
                    _database.Execute("RELEASE SAVEPOINT mark_needs_review;");
                    transactionOpen = false;
                    return true;
                }

                // A dangling workflow reference throws, which rolls back the NeedsReview
                // transition. The tree is advanced from the workflow's RootRunId, after the status
                // change and inside the same savepoint.
                var workflowRun = GetWorkflowRun(workflowRunId) ??
                    throw new InvalidDataException("The workflow run referenced by the pending verification task does not exist.");
                AdvanceWorkflowTreeInternal(workflowRun.RootRunId);
                _database.Execute("RELEASE SAVEPOINT mark_needs_review;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT mark_needs_review;");
                    _database.Execute("RELEASE SAVEPOINT mark_needs_review;");
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Applies MarkNeedsReview only for the attempt that passes OwnsCurrentAttempt with this
    /// attemptId and fenceToken, and tags the event with that attempt.
    /// </summary>
    public bool MarkNeedsReviewForAttempt(
        Guid taskRunId,
        Guid attemptId,
        Guid fenceToken,
        string message,
        TaskEventRecord taskEvent)
    {
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT mark_needs_review_for_attempt;");
            var transactionOpen = true;
            try
            {
                var owns = OwnsCurrentAttempt(taskRunId, attemptId, fenceToken);
                // The short-circuit keeps MarkNeedsReview from running for a non-owner, which
                // returns false with no writes. Because the lock is re-entrant, MarkNeedsReview
                // can take _transactionGate again, and its savepoint nests inside this one.
                if (!owns ||
                    !MarkNeedsReview(
                        taskRunId,
                        message,
                        taskEvent with { AttemptId = attemptId }))
                {
                    _database.Execute("RELEASE SAVEPOINT mark_needs_review_for_attempt;");
                    transactionOpen = false;
                    return false;
                }

                _database.Execute("RELEASE SAVEPOINT mark_needs_review_for_attempt;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT mark_needs_review_for_attempt;");
                    _database.Execute("RELEASE SAVEPOINT mark_needs_review_for_attempt;");
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Records an operator's verdict on a NeedsReview run and finishes the run as Succeeded or
    /// Failed, then advances its workflow tree. Invalid arguments throw before the lock. A run that
    /// is missing or not in NeedsReview returns false.
    /// </summary>
    public bool ResolveNeedsReview(
        Guid taskRunId,
        NeedsReviewResolution resolution,
        string note,
        string resolvedBy)
    {
        // The note is trimmed and redacted before its length is checked, so the 1 to 1000 limit
        // applies to the text that is stored. A null note becomes empty and is rejected.
        var normalizedNote = SecretRedactor.Redact(note?.Trim() ?? "");
        var normalizedOperator = resolvedBy?.Trim() ?? "";
        if (normalizedNote.Length is < 1 or > 1_000)
        {
            throw new ArgumentException(
                "The manual verification note must not be empty and must not exceed 1000 characters.",
                nameof(note));
        }

        if (normalizedOperator.Length is < 1 or > 256)
        {
            throw new ArgumentException(
                "The verification operator must not be empty and must not exceed 256 characters.",
                nameof(resolvedBy));
        }

        // Integers cast to NeedsReviewResolution that name no member are rejected, since the value
        // is stored as an int and read back by casting.
        if (!Enum.IsDefined(resolution))
        {
            throw new ArgumentOutOfRangeException(nameof(resolution));
        }

        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT resolve_needs_review;");
            var transactionOpen = true;
            try
            {
                var run = GetRun(taskRunId);
                if (run is null || run.Status != TaskRunStatus.NeedsReview)
                {
                    _database.Execute("RELEASE SAVEPOINT resolve_needs_review;");
                    transactionOpen = false;
                    return false;
                }

                var resolvedAt = DateTimeOffset.UtcNow;
                // The resolution row is inserted before the status update, so if the status CAS
                // fails and throws, the rollback also removes the row.
                _database.Execute(
                    "INSERT INTO needs_review_resolutions(task_run_id,resolution,note,resolved_by,resolved_at_utc)" +
                    $" VALUES({Q(taskRunId.ToString("D"))},{(int)resolution},{Q(normalizedNote)},{Q(normalizedOperator)},{Q(Iso(resolvedAt))});");

                // Only ConfirmedSucceeded counts as success. Every other defined resolution fails
                // the run with OF-OUTCOME-002 and uses the note as its error message.
                var accepted = resolution == NeedsReviewResolution.ConfirmedSucceeded;
                var status = accepted ? TaskRunStatus.Succeeded : TaskRunStatus.Failed;
                var errorCode = accepted ? null : "OF-OUTCOME-002";
                var errorMessage = accepted ? null : normalizedNote;
                // Verify the current status inside the same writer transaction as the status CAS.
                if (ExecuteAndCountChanges(
                    "UPDATE task_runs SET" +
                    $" status={(int)status},finished_at_utc={Q(Iso(resolvedAt))}," +
                    $" error_code={QN(errorCode)},error_message={QN(errorMessage)}," +
                    " row_version=row_version+1 WHERE id=" + Q(taskRunId.ToString("D")) +
                    $" AND status={(int)TaskRunStatus.NeedsReview};") !=
                    1)
                {
                    throw new InvalidOperationException(
                        "The status of the pending verification task has changed, please refresh and try again.");
                }
                // The event always carries the note and the operator. On success its error code is
                // an empty string rather than null.
                AddEvent(new TaskEventRecord
                {
                    Level = accepted ? EventLevel.Info : EventLevel.Warn,
                    EventCode = accepted ? "TASK_REVIEW_CONFIRMED_SUCCEEDED" : "TASK_REVIEW_CONFIRMED_FAILED",
                    WorkflowRunId = run.WorkflowRunId,
                    TaskRunId = taskRunId,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    Action = normalizedOperator,
                    ErrorCode = errorCode ?? "",
                    ErrorMessage = normalizedNote
                });

                // If the workflow is missing, the method throws, which undoes the resolution row,
                // the status update and the event.
                if (run.WorkflowRunId is { } workflowRunId)
                {
                    var workflowRun = GetWorkflowRun(workflowRunId) ??
                        throw new InvalidDataException("The workflow run referenced by the pending verification task does not exist.");
                    AdvanceWorkflowTreeInternal(workflowRun.RootRunId);
                }

                _database.Execute("RELEASE SAVEPOINT resolve_needs_review;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT resolve_needs_review;");
                    _database.Execute("RELEASE SAVEPOINT resolve_needs_review;");
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Reads the stored verdict for a run, or null when there is none. SingleOrDefault throws if
    /// more than one row exists for the run.
    /// </summary>
    public NeedsReviewResolutionRecord? GetNeedsReviewResolution(Guid taskRunId)
    {
        var row = _database.Query(
            "SELECT task_run_id,resolution,note,resolved_by,resolved_at_utc" +
            " FROM needs_review_resolutions WHERE task_run_id=" + Q(taskRunId.ToString("D")) + ";")
            .SingleOrDefault();
        return row is null
            ? null
            : new NeedsReviewResolutionRecord
            {
                TaskRunId = Guid.Parse(row["task_run_id"]),
                Resolution = (NeedsReviewResolution)I(row["resolution"]),
                Note = row["note"],
                ResolvedBy = row["resolved_by"],
                ResolvedAtUtc = ParseTime(row["resolved_at_utc"])
            };
    }

    /// <summary>
    /// Moves a non-terminal run to FailedRecovery with code OF-RECOVERY-001 and a redacted message.
    /// The UPDATE matches only while the run still has the status read just before, so a run that
    /// changed in between gets false.
    /// </summary>
    public bool MarkRecoveryFailed(Guid taskRunId, string message)
    {
        var run = GetRun(taskRunId);
        if (run is null || TaskStateMachine.IsTerminal(run.Status))
        {
            return false;
        }

        _database.Execute(
            "UPDATE task_runs SET" +
            $" status={(int)TaskRunStatus.FailedRecovery},finished_at_utc={Q(Now())}," +
            " error_code=" + Q("OF-RECOVERY-001") + ", error_message=" + Q(SecretRedactor.Redact(message)) +
            ",row_version=row_version+1 WHERE id=" + Q(taskRunId.ToString("D")) +
            $" AND status={(int)run.Status};");

        // changes() counts the rows hit by the UPDATE above, so a positive count means the update
        // applied.
        return I(_database.Query("SELECT changes() AS changed;").Single()["changed"]) > 0;
    }

    /// <summary>
    /// Runs MarkRecoveryFailed and AddEvent in one savepoint, so a failing event insert undoes the
    /// FailedRecovery status. The event is bound to this run whatever TaskRunId it carried.
    /// </summary>
    public bool MarkRecoveryFailedWithEvent(
        Guid taskRunId,
        string message,
        TaskEventRecord taskEvent)
    {
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT mark_recovery_failed_with_event;");
            var transactionOpen = true;
            try
            {
                if (!MarkRecoveryFailed(taskRunId, message))
                {
                    _database.Execute("RELEASE SAVEPOINT mark_recovery_failed_with_event;");
                    transactionOpen = false;
                    return false;
                }

                AddEvent(taskEvent with { TaskRunId = taskRunId });
                _database.Execute("RELEASE SAVEPOINT mark_recovery_failed_with_event;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute(
                        "ROLLBACK TO SAVEPOINT mark_recovery_failed_with_event;");
                    _database.Execute(
                        "RELEASE SAVEPOINT mark_recovery_failed_with_event;");
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Puts the ownership check in front of MarkRecoveryFailedWithEvent and tags the event with the
    /// attempt. A non-owner returns false before any write. Otherwise three savepoints nest: this
    /// one, the WithEvent one, and any savepoint held by an outer caller.
    /// </summary>
    public bool MarkRecoveryFailedWithEventForAttempt(
        Guid taskRunId,
        Guid attemptId,
        Guid fenceToken,
        string message,
        TaskEventRecord taskEvent)
    {
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT mark_recovery_failed_for_attempt;");
            var transactionOpen = true;
            try
            {
                var claimedMutation =
                    OwnsCurrentAttempt(taskRunId, attemptId, fenceToken) &&
                    MarkRecoveryFailedWithEvent(
                        taskRunId,
                        message,
                        taskEvent with { AttemptId = attemptId });
                if (!claimedMutation)
                {
                    _database.Execute("RELEASE SAVEPOINT mark_recovery_failed_for_attempt;");
                    transactionOpen = false;
                    return false;
                }

                _database.Execute("RELEASE SAVEPOINT mark_recovery_failed_for_attempt;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute(
                        "ROLLBACK TO SAVEPOINT mark_recovery_failed_for_attempt;");
                    _database.Execute(
                        "RELEASE SAVEPOINT mark_recovery_failed_for_attempt;");
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Inserts one attempt row without a lock or savepoint of its own; AddAttemptWithEvent wraps
    /// it. The id, fence token and task run id must be non-empty GUIDs, the attempt number at least
    /// 1, and the worker process id and start ticks not negative. Otherwise the method throws
    /// before writing.
    /// </summary>
    public void AddAttempt(TaskAttemptRecord attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        if (attempt.Id == Guid.Empty || attempt.FenceToken == Guid.Empty ||
            attempt.TaskRunId == Guid.Empty || attempt.AttemptNumber < 1 ||
            attempt.WorkerPid < 0 || attempt.WorkerStartTimeUtcTicks < 0)
        {
            throw new ArgumentException("Task attempt identity is invalid.",
                nameof(attempt));
        }

        // The heartbeat may be null. When it is set, it is formatted with the round-trip "O"
        // specifier.
        _database.Execute(
            "INSERT INTO task_attempts(id,fence_token,task_run_id,attempt_number,worker_pid,worker_start_ticks,office_pid,office_start_ticks,started_at_utc,last_heartbeat_at_utc,runtime_directory)" +
            $" VALUES({Q(attempt.Id.ToString("D"))},{Q(attempt.FenceToken.ToString("D"))},{Q(attempt.TaskRunId.ToString("D"))},{attempt.AttemptNumber},{attempt.WorkerPid},{attempt.WorkerStartTimeUtcTicks}," +
            $"{NI(attempt.OfficePid)},{NL(attempt.OfficeStartTimeUtcTicks)},{Q(Iso(attempt.StartedAtUtc))},{QN(attempt.LastHeartbeatAtUtc?.ToString("O"))},{Q(attempt.RuntimeDirectory)});");
    }

    /// <summary>
    /// Stores the attempt row and its event together. The event takes TaskRunId and AttemptId from
    /// the attempt, and if either insert throws, both are rolled back.
    /// </summary>
    public void AddAttemptWithEvent(TaskAttemptRecord attempt, TaskEventRecord taskEvent)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        ArgumentNullException.ThrowIfNull(taskEvent);

        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT add_attempt_with_event;");
            var transactionOpen = true;
            try
            {
                AddAttempt(attempt);
                AddEvent(taskEvent with
                {
                    TaskRunId = attempt.TaskRunId,
                    AttemptId = attempt.Id
                });

                _database.Execute("RELEASE SAVEPOINT add_attempt_with_event;");
                transactionOpen = false;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute(
                        "ROLLBACK TO SAVEPOINT add_attempt_with_event;");
                    _database.Execute(
                        "RELEASE SAVEPOINT add_attempt_with_event;");
                }

                throw;
            }
        }
    }
}
