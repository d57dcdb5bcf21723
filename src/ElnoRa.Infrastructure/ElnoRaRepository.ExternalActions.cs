/*
 * Persists a task attempt's process ownership, worker binding, heartbeats, planned external
 * actions, their per-attempt execution evidence, and task events, and reads them back. The
 * multi-step writers share one pattern: they take `_transactionGate`, open a named savepoint, and
 * check the attempt's fence with `OwnsCurrentAttempt`. They then write, and either release the
 * savepoint or roll back to it and release it. External actions follow a set order:
 * `PrepareExternalActions` creates the action and per-attempt rows in Prepared state.
 * `ReconcileExternalActionEvidence` needs those rows to exist and advances them from submitted
 * evidence. `MarkPreparedExternalActionsNotExecuted` closes whatever this attempt left in
 * Prepared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    // Records store the latest ownership snapshot for an attempt.
    public void UpdateAttemptOwnership(Guid attemptId, AttemptOwnership ownership)
    {
        // Writes without a lock, a savepoint or a fence check, so the last caller wins. When
        // `Office` is null, both the pid and the start ticks are passed through as null values.
        _database.Execute("UPDATE task_attempts SET office_pid=" + NI(ownership.Office?.ProcessId) + ", office_start_ticks=" + NL(ownership.Office?.StartTimeUtcTicks) + " WHERE id=" + Q(attemptId.ToString("D")) + ";");
    }
    // Binds a launched worker to an attempt and records its event only while that exact attempt fence
    // still owns the run and is unpublished. This prevents stale process records after reset races.
    // Transaction ownership intent: updating attempt and event is all-or-nothing.
    public bool BindAttemptWorkerWithEvent(Guid attemptId, Guid fenceToken, ProcessIdentity worker, TaskEventRecord taskEvent)
    {
        ArgumentNullException.ThrowIfNull(worker);
        ArgumentNullException.ThrowIfNull(taskEvent);
        // Invalid identities return false instead of throwing, so a caller cannot bind a zero or
        // unknown process.
        if (attemptId == Guid.Empty || fenceToken == Guid.Empty || worker.ProcessId <= 0 || worker.StartTimeUtcTicks <= 0) return false;
        // The lock serializes every savepoint user of the shared `_database` in this class, so two
        // callers cannot interleave statements inside each other's savepoint.
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT bind_attempt_worker;");
            // Cleared after each `RELEASE`, so the catch block never tries to roll back to a
            // savepoint that no longer exists.
            var needsRollback = true;
            try
            {
                // The update matches only when the fence token agrees, no worker is bound yet (pid
                // and ticks both 0), and the run's `attempt_number` still points at this attempt.
                // A second bind of the same attempt therefore matches zero rows and returns false.
                _database.Execute("UPDATE task_attempts SET" +
                    $" worker_pid={worker.ProcessId}," +
                    $" worker_start_ticks={worker.StartTimeUtcTicks}" +
                    " WHERE id=" + Q(attemptId.ToString("D")) +
                    " AND fence_token=" + Q(fenceToken.ToString("D")) +
                    " AND worker_pid=0 AND worker_start_ticks=0" +
                    " AND EXISTS(SELECT 1 FROM task_runs AS run" +
                    " WHERE run.id=task_attempts.task_run_id" +
                    " AND run.attempt_number=task_attempts.attempt_number);");
                // INTENT: SQLite changes() is connection-scoped inside this transaction. Exactly one
                // matching unowned current attempt is required.
                if (I(_database.Query("SELECT changes() AS changed;").Single()["changed"]) != 1)
                {
                    // Nothing was written on this path, so releasing is enough and no rollback is
                    // needed.
                    _database.Execute("RELEASE SAVEPOINT bind_attempt_worker;");
                    needsRollback = false;
                    return false;
                }
                // The event's `AttemptId` and `WorkerPid` are overwritten from the arguments, so
                // the event always names the bound worker. If the insert throws, the catch undoes
                // the worker update as well.
                AddEvent(taskEvent with { AttemptId = attemptId, WorkerPid = worker.ProcessId });
                _database.Execute("RELEASE SAVEPOINT bind_attempt_worker;");
                needsRollback = false;
                return true;
            }
            catch
            {
                if (needsRollback)
                {
                    // `ROLLBACK TO` undoes the writes but keeps the savepoint open, so the
                    // following `RELEASE` is needed to remove it.
                    _database.Execute("ROLLBACK TO SAVEPOINT bind_attempt_worker;");
                    _database.Execute("RELEASE SAVEPOINT bind_attempt_worker;");
                }
                throw;
            }
        }
    }
    // Keeps diagnostic heartbeat fresh without changing execution ownership outcomes.
    public void UpdateAttemptHeartbeat(Guid attemptId, DateTimeOffset timestampUtc)
    {
        // Only the row id is matched; an unknown id updates nothing and reports no error.
        _database.Execute($"UPDATE task_attempts SET last_heartbeat_at_utc={Q(Iso(timestampUtc))} WHERE id={Q(attemptId.ToString("D"))};");
    }
    // Latest attempt is execution ownership ordered by attempt number, not row insertion time.
    public TaskAttemptRecord? GetLatestAttempt(Guid taskRunId)
    {
        // With `LIMIT 1`, `SingleOrDefault` sees at most one row, and it returns null when the run
        // has no attempts.
        var row = _database.Query("SELECT * FROM task_attempts WHERE task_run_id=" + Q(taskRunId.ToString("D")) + " ORDER BY attempt_number DESC LIMIT 1;").SingleOrDefault();
        return row is null ? null : MapAttempt(row);
    }
    // Durably registers every intended invocation before the task can leave Launching. Replayed
    // graph invocations keep their per-task index while non-conflicting peers map concurrently;
    // request fingerprints deliberately exclude invocation position and transient attempt state.
    public bool PrepareExternalActions(Guid taskRunId, Guid attemptId, Guid fenceToken, IReadOnlyList<ExternalActionPlanDocument> plans)
    {
        ArgumentNullException.ThrowIfNull(plans);
        // For the plan with `InvocationIndex` 3, `ActionId` must be "ea-" plus the run id as 32
        // hex digits, then "-000003". Indices must be exactly 1..Count: with 3 plans, {1,2,3}
        // passes, {1,1,3} fails, and {1,2,4} fails. Every `InvocationTotal` must equal the count.
        // An empty list passes all these checks and, if the fence still owns the run, returns true
        // without writing.
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty ||
            plans.Any(item => item.SchemaVersion != 1 || item.TaskRunId != taskRunId ||
                string.IsNullOrWhiteSpace(item.ActionId) ||
                !item.ActionId.Equals($"ea-{taskRunId:N}-{item.InvocationIndex:D6}", StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(item.PluginId) || string.IsNullOrWhiteSpace(item.PluginVersion) ||
                string.IsNullOrWhiteSpace(item.IdempotencyKey) || string.IsNullOrWhiteSpace(item.RequestHash) ||
                item.InvocationIndex <= 0 || item.InvocationTotal <= 0 || item.InvocationIndex > item.InvocationTotal ||
                item.InvocationTotal != plans.Count || !Enum.IsDefined(item.OperationType)) ||
            !plans.Select(item => item.InvocationIndex).Order().SequenceEqual(Enumerable.Range(1, plans.Count)) ||
            plans.Select(item => item.ActionId).Distinct(StringComparer.Ordinal).Count() != plans.Count ||
            plans.Select(item => item.IdempotencyKey).Distinct(StringComparer.Ordinal).Count() != plans.Count)
            return false;
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT prepare_external_actions;");
            var needsRollback = true;
            try
            {
                // When ownership fails, nothing has been written yet, so a plain release suffices.
                if (!OwnsCurrentAttempt(taskRunId, attemptId, fenceToken))
                {
                    _database.Execute("RELEASE SAVEPOINT prepare_external_actions;");
                    needsRollback = false;
                    return false;
                }
                // One timestamp is shared by every row created or updated in this call.
                var now = Now();
                // Sorting by index makes rows get written in invocation order whatever the list
                // order is.
                foreach (var plan in plans.OrderBy(item => item.InvocationIndex))
                {
                    // On a replay, an insert that conflicts with an existing row is skipped, and
                    // the existing row is kept for the comparison below.
                    _database.Execute("INSERT OR IGNORE INTO external_actions(" +
                        "action_id,task_run_id,invocation_index,invocation_total,plugin_id,plugin_version," +
                        "plugin_action_id,operation_type,idempotency_key,request_hash,status,latest_attempt_id," +
                        "created_at_utc,updated_at_utc)" +
                        $" VALUES({Q(plan.ActionId)},{Q(taskRunId.ToString("D"))}," +
                        $"{plan.InvocationIndex},{plan.InvocationTotal},{Q(plan.PluginId)}," +
                        Q(plan.PluginVersion) + "," + Q(plan.PluginActionId) + "," +
                        $"{(int)plan.OperationType},{Q(plan.IdempotencyKey)}," +
                        $"{Q(plan.RequestHash)},{(int)ExternalActionExecutionStatus.Prepared}," +
                        $"{Q(attemptId.ToString("D"))},{Q(now)},{Q(now)});");
                    // The row is read back whether it was just inserted or already existed, so new
                    // and replayed plans take the same check.
                    var action = _database.Query(
                        "SELECT task_run_id,invocation_index,invocation_total,plugin_id,plugin_version,plugin_action_id," +
                        "operation_type,idempotency_key,request_hash FROM external_actions WHERE action_id=" +
                        Q(plan.ActionId) + ";").SingleOrDefault();
                    // Any difference in binding fields means the replayed plan changed its
                    // request, so the whole call is undone, including rows already written for
                    // lower indices. Status and `latest_attempt_id` are not compared, so an
                    // existing action in any status passes.
                    if (action is null || action["task_run_id"] != taskRunId.ToString("D") ||
                        I(action["invocation_index"]) != plan.InvocationIndex || I(action["invocation_total"]) != plan.InvocationTotal ||
                        action["plugin_id"] != plan.PluginId || action["plugin_version"] != plan.PluginVersion ||
                        action["plugin_action_id"] != plan.PluginActionId || I(action["operation_type"]) != (int)plan.OperationType ||
                        action["idempotency_key"] != plan.IdempotencyKey || action["request_hash"] != plan.RequestHash)
                    {
                        _database.Execute("ROLLBACK TO SAVEPOINT prepare_external_actions;");
                        _database.Execute("RELEASE SAVEPOINT prepare_external_actions;");
                        needsRollback = false;
                        return false;
                    }
                    // One row per action for this attempt, starting in Prepared with no process
                    // and empty result fields; a replay of the same attempt is skipped.
                    _database.Execute("INSERT OR IGNORE INTO external_action_attempts(" +
                        "action_id,task_run_id,attempt_id,fence_token,status,process_id,process_start_ticks," +
                        "result_code,result_message,external_reference,evidence_digest,prepared_at_utc,started_at_utc,completed_at_utc)" +
                        $" VALUES({Q(plan.ActionId)},{Q(taskRunId.ToString("D"))}," +
                        Q(attemptId.ToString("D")) + "," + Q(fenceToken.ToString("D")) + "," +
                        $"{(int)ExternalActionExecutionStatus.Prepared},NULL,NULL,'','','','',{Q(now)},NULL,NULL);");
                    var owner = _database.Query("SELECT fence_token FROM external_action_attempts WHERE action_id=" +
                        Q(plan.ActionId) + " AND attempt_id=" + Q(attemptId.ToString("D")) + ";").SingleOrDefault();
                    // A missing row, or a row written earlier for this attempt under another fence
                    // token, makes the comparison fail and rolls back the whole call.
                    if (owner?["fence_token"] != fenceToken.ToString("D"))
                    {
                        _database.Execute("ROLLBACK TO SAVEPOINT prepare_external_actions;");
                        _database.Execute("RELEASE SAVEPOINT prepare_external_actions;");
                        needsRollback = false;
                        return false;
                    }
                    // Only actions still in Prepared or NotExecuted are re-pointed at this
                    // attempt. Actions already Executing or terminal keep their status and
                    // `latest_attempt_id`.
                    _database.Execute("UPDATE external_actions SET" +
                        $" status={(int)ExternalActionExecutionStatus.Prepared}," +
                        "latest_attempt_id=" + Q(attemptId.ToString("D")) + ",updated_at_utc=" + Q(now) +
                        " WHERE action_id=" + Q(plan.ActionId) +
                        $" AND status IN ({(int)ExternalActionExecutionStatus.Prepared},{(int)ExternalActionExecutionStatus.NotExecuted});");
                }
                _database.Execute("RELEASE SAVEPOINT prepare_external_actions;");
                needsRollback = false;
                return true;
            }
            catch
            {
                if (needsRollback)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT prepare_external_actions;");
                    _database.Execute("RELEASE SAVEPOINT prepare_external_actions;");
                }
                throw;
            }
        }
    }
    // Imports artifact-backed evidence only through the row's current executor fence. Replayed
    // terminal evidence is idempotent when its digest is unchanged; all request
    // bindings, status transitions, and aggregate projection happen atomically or not at all.
    public bool ReconcileExternalActionEvidence(Guid taskRunId, Guid attemptId, Guid fenceToken,
        IReadOnlyList<ExternalActionEvidenceDocument> evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Evidence must have unique action ids and indices, and must belong to this run and
        // attempt. `OccurredAtUtc` must be set and no more than five minutes ahead of the clock.
        // Executing, Succeeded, Failed and OutcomeUnknown need a positive pid and start ticks. The
        // digest is recomputed by sealing a copy with an empty digest, and it must equal the
        // submitted one. `InvocationTotal` is not checked against the list size here but against
        // the stored action.
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty ||
            evidence.Select(item => item.ActionId).Distinct(StringComparer.Ordinal).Count() != evidence.Count ||
            evidence.Select(item => item.InvocationIndex).Distinct().Count() != evidence.Count ||
            evidence.Any(item => item.SchemaVersion != 1 || item.TaskRunId != taskRunId ||
                item.AttemptId != attemptId || string.IsNullOrWhiteSpace(item.ActionId) ||
                string.IsNullOrWhiteSpace(item.EvidenceDigest) || item.InvocationIndex <= 0 ||
                item.InvocationTotal <= 0 || item.InvocationIndex > item.InvocationTotal ||
                !Enum.IsDefined(item.Status) || item.OccurredAtUtc == default ||
                item.OccurredAtUtc > DateTimeOffset.UtcNow.AddMinutes(5) ||
                (item.Status is ExternalActionExecutionStatus.Executing or ExternalActionExecutionStatus.Succeeded
                    or ExternalActionExecutionStatus.Failed or ExternalActionExecutionStatus.OutcomeUnknown &&
                    (item.ProcessId is not > 0 || item.ProcessStartTimeUtcTicks is not > 0)) ||
                ExternalActionProtocol.SealEvidence(item with { EvidenceDigest = "" }).EvidenceDigest !=
                    item.EvidenceDigest))
            return false;
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT reconcile_external_action_evidence;");
            var needsRollback = true;
            try
            {
                // Ownership failure returns before any write, so release alone is enough.
                if (!OwnsCurrentAttempt(taskRunId, attemptId, fenceToken))
                {
                    _database.Execute("RELEASE SAVEPOINT reconcile_external_action_evidence;");
                    needsRollback = false;
                    return false;
                }
                foreach (var item in evidence)
                {
                    // Joins the action to this attempt's execution row, so evidence is accepted
                    // only for actions that `PrepareExternalActions` registered under this
                    // attempt.
                    var row = _database.Query(
                        "SELECT action.request_hash,action.idempotency_key,action.invocation_index,action.invocation_total," +
                        "execution.status,execution.fence_token,execution.evidence_digest" +
                        " FROM external_actions AS action JOIN external_action_attempts AS execution ON execution.action_id=action.action_id" +
                        " WHERE action.action_id=" + Q(item.ActionId) + " AND action.task_run_id=" + Q(taskRunId.ToString("D")) +
                        " AND execution.attempt_id=" + Q(attemptId.ToString("D")) + ";").SingleOrDefault();
                    // One mismatched item rejects the whole batch, undoing updates already applied
                    // to earlier items.
                    if (row is null || row["fence_token"] != fenceToken.ToString("D") ||
                        row["request_hash"] != item.RequestHash ||
                        row["idempotency_key"] != item.IdempotencyKey || I(row["invocation_index"]) != item.InvocationIndex ||
                        I(row["invocation_total"]) != item.InvocationTotal)
                    {
                        _database.Execute("ROLLBACK TO SAVEPOINT reconcile_external_action_evidence;");
                        _database.Execute("RELEASE SAVEPOINT reconcile_external_action_evidence;");
                        needsRollback = false;
                        return false;
                    }
                    var current = (ExternalActionExecutionStatus)I(row["status"]);
                    // Transitions that `CanAdvanceExternalAction` refuses are rejected, except an
                    // exact replay.
                    if (!CanAdvanceExternalAction(current, item.Status))
                    {
                        // Same terminal status with the same digest is skipped without writing, so
                        // replaying a finished result leaves timestamps and fields unchanged.
                        if (current == item.Status && ExternalActionExecutionStates.IsTerminal(current) &&
                            row["evidence_digest"] == item.EvidenceDigest)
                        {
                            continue;
                        }
                        _database.Execute("ROLLBACK TO SAVEPOINT reconcile_external_action_evidence;");
                        _database.Execute("RELEASE SAVEPOINT reconcile_external_action_evidence;");
                        needsRollback = false;
                        return false;
                    }
                    // Statuses other than Prepared and NotExecuted record a start time. COALESCE
                    // keeps the first one: Executing at 10:00 and then Succeeded at 10:05 leaves a
                    // start of 10:00 and a completion of 10:05.
                    var hasStartTime = item.Status is not ExternalActionExecutionStatus.Prepared
                        and not ExternalActionExecutionStatus.NotExecuted;
                    // A non-terminal status writes NULL into `completed_at_utc`.
                    var terminal = ExternalActionExecutionStates.IsTerminal(item.Status);
                    var timestamp = Iso(item.OccurredAtUtc);
                    // Both statements go through a single `Execute`. The attempt row is also
                    // filtered on the fence token, while the action row is matched by `action_id`
                    // alone. The action mirrors the new status and uses the evidence time rather
                    // than the clock. Result code, message and reference are redacted before
                    // storage, but the stored digest is the one checked against the unredacted
                    // item.
                    _database.Execute("UPDATE external_action_attempts SET" +
                        $" status={(int)item.Status}," +
                        "process_id=" + NI(item.ProcessId) +
                        ",process_start_ticks=" + NL(item.ProcessStartTimeUtcTicks) +
                        ",result_code=" + Q(SecretRedactor.Redact(item.ResultCode)) +
                        ",result_message=" + Q(SecretRedactor.Redact(item.ResultMessage)) +
                        ",external_reference=" + Q(SecretRedactor.Redact(item.ExternalReference)) +
                        ",evidence_digest=" + Q(item.EvidenceDigest) + "," +
                        (hasStartTime ? "started_at_utc=COALESCE(started_at_utc," + Q(timestamp) + ")," : "") +
                        "completed_at_utc=" + (terminal ? Q(timestamp) : "NULL") +
                        " WHERE action_id=" + Q(item.ActionId) +
                        " AND attempt_id=" + Q(attemptId.ToString("D")) +
                        " AND fence_token=" + Q(fenceToken.ToString("D")) + ";" +
                        "UPDATE external_actions SET" +
                        $" status={(int)item.Status}," +
                        "latest_attempt_id=" + Q(attemptId.ToString("D")) +
                        ",updated_at_utc=" + Q(timestamp) + " WHERE action_id=" + Q(item.ActionId) + ";");
                }
                _database.Execute("RELEASE SAVEPOINT reconcile_external_action_evidence;");
                needsRollback = false;
                return true;
            }
            catch
            {
                if (needsRollback)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT reconcile_external_action_evidence;");
                    _database.Execute("RELEASE SAVEPOINT reconcile_external_action_evidence;");
                }
                throw;
            }
        }
    }
    // Repair only rows still in the attempt-scoped Prepared state. This can never erase a worker's
    // authoritative in-flight, dead-process, or external-evidence-backed terminal observation.
    public bool MarkPreparedExternalActionsNotExecuted(Guid taskRunId, Guid attemptId, Guid fenceToken, string resultCode)
    {
        // `resultCode` is stored as given, unlike the redacted fields written by the reconcile
        // path.
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty) return false;
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT external_actions_not_executed;");
            var needsRollback = true;
            try
            {
                if (!OwnsCurrentAttempt(taskRunId, attemptId, fenceToken))
                {
                    _database.Execute("RELEASE SAVEPOINT external_actions_not_executed;");
                    needsRollback = false;
                    return false;
                }
                var now = Now();
                // The first statement closes this attempt's own Prepared rows under this fence and
                // stamps their completion time. The second closes actions whose latest attempt is
                // this one and that are still Prepared. The call returns true even when no row
                // matched.
                _database.Execute("UPDATE external_action_attempts SET" +
                    $" status={(int)ExternalActionExecutionStatus.NotExecuted}," +
                    "result_code=" + Q(resultCode) +
                    ",completed_at_utc=" + Q(now) +
                    " WHERE task_run_id=" + Q(taskRunId.ToString("D")) +
                    " AND attempt_id=" + Q(attemptId.ToString("D")) +
                    " AND fence_token=" + Q(fenceToken.ToString("D")) +
                    $" AND status={(int)ExternalActionExecutionStatus.Prepared};" +
                    "UPDATE external_actions SET" +
                    $" status={(int)ExternalActionExecutionStatus.NotExecuted}," +
                    "updated_at_utc=" + Q(now) +
                    " WHERE task_run_id=" + Q(taskRunId.ToString("D")) +
                    " AND latest_attempt_id=" + Q(attemptId.ToString("D")) +
                    $" AND status={(int)ExternalActionExecutionStatus.Prepared};");
                _database.Execute("RELEASE SAVEPOINT external_actions_not_executed;");
                needsRollback = false;
                return true;
            }
            catch
            {
                if (needsRollback)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT external_actions_not_executed;");
                    _database.Execute("RELEASE SAVEPOINT external_actions_not_executed;");
                }
                throw;
            }
        }
    }
    /// <summary>
    /// Ordered by invocation index; an unknown run yields an empty array.
    /// </summary>
    public IReadOnlyList<ExternalActionRecord> ListExternalActions(Guid taskRunId) =>
        _database.Query("SELECT * FROM external_actions WHERE task_run_id=" + Q(taskRunId.ToString("D")) +
            " ORDER BY invocation_index;").Select(MapExternalAction).ToArray();
    public IReadOnlyList<ExternalActionRecord> ListExternalActionsForRuns(IReadOnlyCollection<Guid> taskRunIds)
    {
        ArgumentNullException.ThrowIfNull(taskRunIds);
        // Empty ids are dropped, duplicates removed, and only the first 1000 distinct ids are
        // queried. An empty result returns before any query.
        var ids = taskRunIds.Where(item => item != Guid.Empty).Distinct().Take(1000).ToArray();
        if (ids.Length == 0) return [];
        var quoted = string.Join(",", ids.Select(item => Q(item.ToString("D"))));
        // Results are grouped by run id and then in invocation order within each run.
        return _database.Query("SELECT * FROM external_actions WHERE task_run_id IN (" + quoted +
            ") ORDER BY task_run_id,invocation_index;").Select(MapExternalAction).ToArray();
    }
    /// <summary>
    /// Action ids zero-pad the index to six digits and share the run prefix, so sorting by
    /// `action_id` within one run matches invocation order, for example 000002 before 000010.
    /// </summary>
    public IReadOnlyList<ExternalActionAttemptRecord> ListExternalActionAttempts(Guid taskRunId, Guid attemptId) =>
        _database.Query("SELECT * FROM external_action_attempts WHERE task_run_id=" + Q(taskRunId.ToString("D")) +
            " AND attempt_id=" + Q(attemptId.ToString("D")) + " ORDER BY action_id;")
            .Select(MapExternalActionAttempt).ToArray();
    /// <summary>
    /// Only `ErrorMessage` is redacted, and only in the JSON copy. It takes no lock of its own, so
    /// when called from `BindAttemptWorkerWithEvent` it runs inside that savepoint.
    /// </summary>
    public void AddEvent(TaskEventRecord value) =>
        _database.Execute("INSERT INTO task_events(timestamp_utc,level,event_code,workflow_run_id,task_run_id,attempt_id,task_name,engine,json)" +
            $" VALUES({Q(Iso(value.TimestampUtc))},{(int)value.Level},{Q(value.EventCode)}," +
            $"{QG(value.WorkflowRunId)},{QG(value.TaskRunId)},{QG(value.AttemptId)}," +
            $"{Q(value.TaskName)},{Q(value.Engine)},{Q(ElnoRaJson.Serialize(value with { ErrorMessage = SecretRedactor.Redact(value.ErrorMessage) }))});");
    /// <summary>
    /// The limit is clamped, so 0 becomes 1 and 50000 becomes 10000. A null run id lists events
    /// from every run, newest first.
    /// </summary>
    public IReadOnlyList<TaskEventRecord> ListEvents(Guid? taskRunId = null, int limit = 1000)
    {
        var where = taskRunId is null ? "" : "WHERE task_run_id=" + Q(taskRunId.Value.ToString("D"));
        return _database.Query($"SELECT json FROM task_events {where} ORDER BY timestamp_utc DESC" +
            $" LIMIT {Math.Clamp(limit, 1, 10000)};").Select(row => ElnoRaJson.Deserialize<TaskEventRecord>(row["json"])).ToArray();
    }
    /// <summary>
    /// The clamp to 1..5000 counts runs, not events. Runs with no events drop out of the join, so
    /// fewer rows than the limit can come back. Events sharing a timestamp are decided by the
    /// higher id.
    /// </summary>
    public IReadOnlyList<TaskEventRecord> ListLatestTaskEvents(int limit = 1000)
    {
        // INTENT: candidate rows are runs already newest-first. The index-backed lookup then
        // selects one event per run without ordering or scanning the entire event table.
        return _database.Query("SELECT event.json FROM (SELECT id FROM task_runs" +
            $" ORDER BY created_at_utc DESC LIMIT {Math.Clamp(limit, 1, 5000)}) AS recent" +
            " JOIN task_events AS event ON event.id=(SELECT latest.id FROM task_events AS latest WHERE latest.task_run_id=recent.id" +
            " ORDER BY latest.timestamp_utc DESC,latest.id DESC LIMIT 1) ORDER BY event.timestamp_utc DESC;")
            .Select(row => ElnoRaJson.Deserialize<TaskEventRecord>(row["json"])).ToArray();
    }
}
