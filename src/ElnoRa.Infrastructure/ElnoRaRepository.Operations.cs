/*
 * Moves failed or timed-out task runs back to Ready and applies DRARERIA recovery commands, so
 * that each status change, command-row update and event is written together or not at all. Each
 * public method validates its arguments before locking, then takes _transactionGate and opens a
 * named savepoint. A mismatch found before any write releases the savepoint and returns false. An
 * inconsistency found after a write throws, so the catch block rolls back to the savepoint. A
 * recovery command is written as Scheduled by ScheduleDrareriaRecovery, then rewritten as Claimed
 * on dispatch or as Denied when its run is blocked, each time one revision further under a
 * compare-and-set fence.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository
{
    /// <summary>
    /// Transitions a failed or timed out task back to Ready and records the retry evidence atomically.
    /// </summary>
    public bool ScheduleRetryWithEvent(
        Guid taskRunId,
        TaskRunStatus failureStatus,
        DateTimeOffset availableAtUtc,
        TaskEventRecord taskEvent)
    {
        // The status is checked before taking the lock, so a run in any other status never reaches
        // the retry transitions.
        if (failureStatus is not (TaskRunStatus.Failed or TaskRunStatus.TimedOut))
        {
            throw new ArgumentOutOfRangeException(nameof(failureStatus),
                failureStatus,
                "Only failed or timed out tasks can be scheduled for retry.");
        }

        // The lock serialises writers sharing this repository. C# locks are re-entrant, so a
        // caller that already holds _transactionGate can call this method, and this savepoint then
        // nests inside the caller's.
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT schedule_retry_with_event;");
            // This flag records whether the savepoint still needs undoing. It is cleared right
            // after each RELEASE, so the catch block never rolls back a savepoint that was already
            // released.
            var transactionOpen = true;
            try
            {
                // This is the first hop, from Failed or TimedOut to Retrying. A false result means
                // the run is no longer in failureStatus, so the method releases the savepoint and
                // reports false without attempting the second hop.
                if (!Transition(
                    taskRunId,
                    failureStatus,
                    TaskRunStatus.Retrying,
                    null,
                    null,
                    null))
                {
                    _database.Execute("RELEASE SAVEPOINT schedule_retry_with_event;");
                    transactionOpen = false;
                    return false;
                }

                // This is the second hop, from Retrying to Ready, carrying the event and
                // availableAtUtc. A failure here throws instead of returning false, because the
                // first hop has already run and only the rollback in the catch block undoes it.
                if (!TransitionWithEvent(
                    taskRunId,
                    TaskRunStatus.Retrying,
                    TaskRunStatus.Ready,
                    taskEvent,
                    availableAtUtc: availableAtUtc))
                {
                    throw new InvalidOperationException(
                        "The retried task did not return to the ready status.");
                }

                _database.Execute("RELEASE SAVEPOINT schedule_retry_with_event;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT schedule_retry_with_event;");
                    _database.Execute("RELEASE SAVEPOINT schedule_retry_with_event;");
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Persists a verified Scheduled command and returns its failed run to Ready in one savepoint,
    /// using the command's NotBeforeUtc as the availability time. It returns false when the run no
    /// longer matches the state the command was built from.
    /// </summary>
    public bool ScheduleDrareriaRecovery(
        Guid taskRunId,
        TaskRunStatus failureStatus,
        DrareriaRecoveryCommand command,
        TaskEventRecord taskEvent)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The command must pass DrareriaControlLedger.Verify, still be Scheduled and name this
        // run. These checks run before the lock, so an invalid command never opens a savepoint.
        if (!DrareriaControlLedger.Verify(command) ||
            command.State != DrareriaRecoveryCommandState.Scheduled ||
            command.TaskRunId != taskRunId)
        {
            throw new ArgumentException(
                "DRARERIA recovery command is invalid or targets another run.",
                nameof(command));
        }

        if (failureStatus is not (TaskRunStatus.Failed or TaskRunStatus.TimedOut))
        {
            throw new ArgumentOutOfRangeException(nameof(failureStatus));
        }

        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT schedule_drareria_recovery;");
            var open = true;
            try
            {
                var run = GetRun(taskRunId);
                // The run must still show the command's source state: the same failure status, the
                // same attempt number, and a newest attempt that is still the source attempt. For
                // example, a command built for attempt 2 gets false once attempt 3 exists.
                if (run is null ||
                    run.Status != failureStatus ||
                    run.AttemptNumber != command.SourceAttemptNumber ||
                    GetLatestAttempt(taskRunId)?.Id != command.SourceAttemptId)
                {
                    _database.Execute("RELEASE SAVEPOINT schedule_drareria_recovery;");
                    open = false;
                    return false;
                }

                // The command row is inserted before the two transitions, so if either transition
                // fails, the thrown exception rolls the inserted row back with them.
                InsertDrareriaRecoveryCommand(command);
                if (!Transition(
                        taskRunId,
                        failureStatus,
                        TaskRunStatus.Retrying,
                        null,
                        null,
                        null) ||
                    !TransitionWithEvent(
                        taskRunId,
                        TaskRunStatus.Retrying,
                        TaskRunStatus.Ready,
                        taskEvent,
                        availableAtUtc: command.NotBeforeUtc))
                {
                    throw new InvalidOperationException(
                        "DRARERIA recovery command could not be scheduled atomically.");
                }

                _database.Execute("RELEASE SAVEPOINT schedule_drareria_recovery;");
                open = false;
                return true;
            }
            catch
            {
                if (open)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT schedule_drareria_recovery;");
                    _database.Execute("RELEASE SAVEPOINT schedule_drareria_recovery;");
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Dispatches a Ready run that carries a scheduled recovery command. It moves the run to
    /// Running and rewrites the stored command from its scheduled form to its claimed form, both in
    /// one savepoint.
    /// </summary>
    public bool ClaimDrareriaRecoveryAndDispatch(
        Guid taskRunId,
        DrareriaRecoveryCommand scheduled,
        DrareriaRecoveryCommand claimed,
        TaskEventRecord taskEvent)
    {
        ArgumentNullException.ThrowIfNull(scheduled);
        ArgumentNullException.ThrowIfNull(claimed);
        // The claimed form must be the same command, in Claimed state, exactly one revision past
        // the scheduled form. For scheduled revision 3, only a claimed revision 4 passes.
        if (!DrareriaControlLedger.Verify(scheduled) || !DrareriaControlLedger.Verify(claimed) ||
            scheduled.TaskRunId != taskRunId ||
            claimed.CommandId != scheduled.CommandId ||
            claimed.State != DrareriaRecoveryCommandState.Claimed ||
            claimed.Revision != scheduled.Revision + 1)
        {
            throw new ArgumentException("DRARERIA recovery claim is invalid.");
        }

        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT claim_drareria_recovery_dispatch;");
            var open = true;
            try
            {
                var run = GetRun(taskRunId);
                // A missing run yields a null attempt number, which never equals
                // SourceAttemptNumber, so false is returned without trying the transition. The
                // Ready to Running transition is evaluated only once the attempt numbers match.
                if (run?.AttemptNumber != scheduled.SourceAttemptNumber ||
                    !Transition(
                        taskRunId,
                        TaskRunStatus.Ready,
                        TaskRunStatus.Running,
                        null,
                        null,
                        null))
                {
                    _database.Execute("RELEASE SAVEPOINT claim_drareria_recovery_dispatch;");
                    open = false;
                    return false;
                }

                var claimedJson = ElnoRaJson.Serialize(claimed);
                // This is a compare-and-set on the command row. The row changes only if it is
                // still Scheduled with the scheduled revision and content hash. It is then
                // rewritten with the claimed state, revision, hash and JSON.
                _database.Execute(
                    "UPDATE drareria_recovery_commands SET" +
                    $" state={Q(claimed.State.ToString())},revision={claimed.Revision}," +
                    $" content_hash={Q(claimed.ContentHash)},command_json={Q(claimedJson)}," +
                    $" updated_at_utc={Q(Iso(DateTimeOffset.UtcNow))}" +
                    $" WHERE command_id={Q(scheduled.CommandId)}" +
                    $" AND state={Q(DrareriaRecoveryCommandState.Scheduled.ToString())}" +
                    $" AND revision={scheduled.Revision} AND content_hash={Q(scheduled.ContentHash)};");
                // changes() counts the rows touched by the UPDATE just run. Any value other than 1
                // means the stored command no longer matched. Throwing here also rolls back the
                // Running transition made above.
                if (I(_database.Query("SELECT changes() AS changed;").Single()["changed"]) != 1)
                {
                    throw new InvalidOperationException(
                        "DRARERIA recovery command claim lost its CAS fence.");
                }

                AddEvent(taskEvent with { TaskRunId = taskRunId });
                _database.Execute("RELEASE SAVEPOINT claim_drareria_recovery_dispatch;");
                open = false;
                return true;
            }
            catch
            {
                if (open)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT claim_drareria_recovery_dispatch;");
                    _database.Execute("RELEASE SAVEPOINT claim_drareria_recovery_dispatch;");
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Denies a scheduled recovery command and blocks its Ready run as NeedsReview with code
    /// OF-RETRY-001 and the given message. A repeated denial whose run is already blocked returns
    /// true without writing.
    /// </summary>
    public bool DenyDrareriaRecoveryAndBlock(
        Guid taskRunId,
        DrareriaRecoveryCommand current,
        DrareriaRecoveryCommand denied,
        TaskEventRecord taskEvent,
        string message)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(denied);
        // This is the first accepted shape, a real denial: Scheduled becomes Denied and the
        // revision advances by one, for example 5 to 6.
        var transition = current.State == DrareriaRecoveryCommandState.Scheduled &&
            denied.State == DrareriaRecoveryCommandState.Denied &&
            denied.Revision == current.Revision + 1;
        // This is the second accepted shape, a replay: current is already the denied command, with
        // the same id, content hash and revision.
        var alreadyDenied = current.State == DrareriaRecoveryCommandState.Denied &&
            denied.CommandId == current.CommandId &&
            denied.ContentHash == current.ContentHash &&
            denied.Revision == current.Revision;
        if (!DrareriaControlLedger.Verify(current) || !DrareriaControlLedger.Verify(denied) ||
            current.TaskRunId != taskRunId || denied.TaskRunId != taskRunId ||
            denied.CommandId != current.CommandId || (!transition && !alreadyDenied))
        {
            throw new ArgumentException("DRARERIA recovery denial is invalid.");
        }

        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT deny_drareria_recovery_block;");
            var open = true;
            try
            {
                var run = GetRun(taskRunId);
                // A replay whose run is already in NeedsReview succeeds with no writes, so
                // repeating the call after it committed gives the same result.
                if (run?.Status == TaskRunStatus.NeedsReview && alreadyDenied)
                {
                    _database.Execute("RELEASE SAVEPOINT deny_drareria_recovery_block;");
                    open = false;
                    return true;
                }

                // Apart from that replay case, only a Ready run can be blocked. A missing run or
                // any other status returns false.
                if (run?.Status != TaskRunStatus.Ready)
                {
                    _database.Execute("RELEASE SAVEPOINT deny_drareria_recovery_block;");
                    open = false;
                    return false;
                }

                // Only a real denial updates the command row, fenced on the Scheduled state, old
                // revision and old hash. A replay for a run that is still Ready skips straight to
                // blocking it.
                if (transition)
                {
                    var deniedJson = ElnoRaJson.Serialize(denied);
                    _database.Execute(
                        "UPDATE drareria_recovery_commands SET" +
                        $" state={Q(denied.State.ToString())},revision={denied.Revision}," +
                        $" content_hash={Q(denied.ContentHash)},command_json={Q(deniedJson)}," +
                        $" updated_at_utc={Q(Iso(DateTimeOffset.UtcNow))}" +
                        $" WHERE command_id={Q(current.CommandId)}" +
                        $" AND state={Q(DrareriaRecoveryCommandState.Scheduled.ToString())}" +
                        $" AND revision={current.Revision} AND content_hash={Q(current.ContentHash)};");
                    if (I(_database.Query("SELECT changes() AS changed;").Single()["changed"]) != 1)
                    {
                        throw new InvalidOperationException(
                            "DRARERIA recovery denial lost its CAS fence.");
                    }
                }

                // If the block fails after the command update, the method throws so that the
                // Denied row is rolled back too.
                if (!TransitionWithEvent(
                        taskRunId,
                        TaskRunStatus.Ready,
                        TaskRunStatus.NeedsReview,
                        taskEvent,
                        "OF-RETRY-001",
                        message))
                {
                    throw new InvalidOperationException(
                        "Denied DRARERIA recovery could not block the Ready task atomically.");
                }

                _database.Execute("RELEASE SAVEPOINT deny_drareria_recovery_block;");
                open = false;
                return true;
            }
            catch
            {
                if (open)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT deny_drareria_recovery_block;");
                    _database.Execute("RELEASE SAVEPOINT deny_drareria_recovery_block;");
                }

                throw;
            }
        }
    }
}
