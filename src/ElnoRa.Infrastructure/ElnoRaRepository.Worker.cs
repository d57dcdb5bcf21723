/*
 * Persists schedules and global settings, queues task and workflow runs, fires due schedules,
 * lists runs, estimates historical run durations, checks workflow concurrency limits, redacts
 * macro source and moves task runs between statuses. Every method goes through the shared
 * `_database`, and multi-statement writes hold `_transactionGate`. Calls that may run inside
 * another transaction use named savepoints, while top-level ones use `BEGIN IMMEDIATE`. So
 * `EnqueueDueSchedules` can call `QueueTask`/`QueueWorkflow` inside its own transaction; `lock` is
 * re-entrant on the same thread and a SQLite savepoint nests inside an open transaction.
 * `TransitionWithEvents` wraps `Transition` the same way.
 */
namespace ElnoRa.Infrastructure;

using ElnoRa.Contracts;
using ElnoRa.Core;

public sealed partial class ElnoRaRepository
{
    /// <summary>
    /// The `next_fire_utc` column overrides whatever `NextFireUtc` the stored JSON holds, so the
    /// column is the value callers see; rows are sorted by name ignoring case.
    /// </summary>
    public IReadOnlyList<ScheduleDefinition> ListSchedules() => _database.Query("SELECT json,next_fire_utc FROM schedules ORDER BY name COLLATE NOCASE;").Select(row => ElnoRaJson.Deserialize<ScheduleDefinition>(row["json"]) with { NextFireUtc = ParseNullableTime(row["next_fire_utc"]) }).ToArray();
    public void DeleteSchedule(Guid id) => _database.Execute("DELETE FROM schedules WHERE id=" + Q(id.ToString("D")) + ";");
    /// <summary>
    /// With no 'global' row, a default-constructed `AppSettings` is returned rather than null.
    /// </summary>
    public AppSettings GetSettings() => _database.Query("SELECT value FROM app_settings WHERE key='global';").SingleOrDefault() is { } row ? ElnoRaJson.Deserialize<AppSettings>(row["value"]) : new();

    public void SaveSettings(AppSettings settings)
    {
        // Accepted ranges: each concurrency limit 1–64, shadow observations 1–1,000,000, actions
        // per run 1–10, consecutive failure threshold 1–100. `Enum.IsDefined` rejects integers
        // cast to a mode that no enum member declares. Any violation throws before anything is
        // written.
        if (settings.GlobalMaxConcurrency is < 1 or > 64 || settings.ExcelMaxConcurrency is < 1 or > 64 || settings.PluginMaxConcurrency is < 1 or > 64 || !Enum.IsDefined(settings.DrareriaRouteDecisionMode) || !Enum.IsDefined(settings.DrareriaUiErrorControlMode) || !Enum.IsDefined(settings.DrareriaRecoveryControlMode) || settings.DrareriaCrossEngineMinimumShadowObservations is < 1 or > 1_000_000 || settings.DrareriaMaximumActionsPerRun is < 1 or > 10 || settings.DrareriaConsecutiveFailureThreshold is < 1 or > 100) throw new InvalidOperationException("The concurrency configuration is out of the allowed range.");
        var json = ElnoRaJson.Serialize(settings); var now = Now();
        // Acts as an upsert. On the first save the insert creates the row and the update rewrites
        // it with the same values; later saves skip the insert and the update replaces the value
        // and timestamp.
        _database.Execute("INSERT OR IGNORE INTO app_settings(key,value,updated_at_utc)" + $" VALUES('global',{Q(json)},{Q(now)});UPDATE app_settings SET value=" + Q(json) + ",updated_at_utc=" + Q(now) + " WHERE key='global';");
    }
    /// <summary>
    /// Opens no lock or savepoint of its own and creates a Ready run with no OFL document; a
    /// missing task throws before anything is inserted.
    /// </summary>
    public Guid QueueTask(Guid taskId, Guid? scheduleId = null) { var t = GetTask(taskId) ?? throw new InvalidOperationException("The task does not exist."); return InsertTaskRun(t, null, null, scheduleId, TaskRunStatus.Ready, null); }
    public Guid QueueOflTask(Guid taskId, OflIntentDocument document, Guid? scheduleId = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The savepoint lets this run alone or inside a caller's transaction. On failure, rolling
        // back to it and then releasing it undoes only this insert and leaves any outer
        // transaction usable before the exception is rethrown.
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT queue_ofl_task;");
            try
            {
                var task = GetTask(taskId) ?? throw new InvalidOperationException("The task does not exist.");
                var runId = InsertTaskRun(task, null, null, scheduleId, TaskRunStatus.Ready, document);
                _database.Execute("RELEASE SAVEPOINT queue_ofl_task;");
                return runId;
            }
            catch
            {
                _database.Execute("ROLLBACK TO SAVEPOINT queue_ofl_task;");
                _database.Execute("RELEASE SAVEPOINT queue_ofl_task;");
                throw;
            }
        }
    }
    public Guid QueueWorkflow(Guid workflowId, Guid? scheduleId = null)
    {
        WorkflowDefinition root;
        Dictionary<Guid, WorkflowDefinition> closure;
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT queue_workflow;");
            // Cleared once the savepoint is released, so the catch never tries to roll back to a
            // savepoint that no longer exists.
            var transactionOpen = true;
            try
            {
                root = GetWorkflow(workflowId) ?? throw new InvalidOperationException("The workflow does not exist.");
                closure = new Dictionary<Guid, WorkflowDefinition> { [root.Id] = root };
                // The loader memoises every referenced workflow into `closure`, so each definition
                // is read once. Materialisation then uses that same validated set of definitions.
                // Limits: nesting depth 8, 2,000 expanded steps, 20,000 dependency edges.
                WorkflowPlanner.ValidateHierarchy(root, referencedId =>
                {
                    if (closure.TryGetValue(referencedId, out var cached)) return cached;
                    var loaded = GetWorkflow(referencedId);
                    if (loaded is not null) closure[referencedId] = loaded;
                    return loaded;
                }, maximumDepth: 8, maximumExpandedSteps: 2000, maximumExpandedDependencyEdges: 20_000);
                // The new id serves as both the run's own id and its root id; depth 0 and null
                // parents mark it as the top of the tree.
                var rootRunId = Guid.NewGuid();
                MaterializeWorkflowRun(root, rootRunId, rootRunId, null, null, 0, scheduleId, "RUNNING", closure);
                // Advancing inside the same savepoint means the materialised tree and its first
                // dispatch commit together or not at all.
                AdvanceWorkflowTreeInternal(rootRunId);
                _database.Execute("RELEASE SAVEPOINT queue_workflow;");
                transactionOpen = false;
                return rootRunId;
            }
            catch { if (transactionOpen) { _database.Execute("ROLLBACK TO SAVEPOINT queue_workflow;"); _database.Execute("RELEASE SAVEPOINT queue_workflow;"); } throw; }
        }
    }

    public int EnqueueDueSchedules(DateTimeOffset nowUtc)
    {
        var queued = 0;
        // Only enabled schedules with a due time at or before now are selected, oldest first.
        var rows = _database.Query("SELECT id,json,next_fire_utc FROM schedules WHERE enabled=1 AND next_fire_utc IS NOT NULL AND next_fire_utc<=" + Q(Iso(nowUtc)) + " ORDER BY next_fire_utc;");
        foreach (var row in rows)
        {
            var schedule = ElnoRaJson.Deserialize<ScheduleDefinition>(row["json"]);
            var scheduled = ParseTime(row["next_fire_utc"]);
            // A fire counts as late when more than one minute has passed. For a fire due at 10:00,
            // a check at 10:00:45 is on time; at 10:02 it is late and runs only under
            // `RunOnceOnStartup`.
            var late = nowUtc - scheduled > TimeSpan.FromMinutes(1);
            var eligible = !late || schedule.MissedPolicy == MissedFirePolicy.RunOnceOnStartup;
            var id = schedule.Id.ToString("D");
            lock (_transactionGate)
            {
                // Each schedule commits in its own transaction. A failure rolls back only the
                // current schedule and rethrows, which stops the loop, but schedules already
                // committed stay committed.
                _database.Execute("BEGIN IMMEDIATE;");
                try
                {
                    // `schedule_fires` deduplicates on schedule and due time, so a repeated pass
                    // cannot queue the same occurrence twice. The fire is recorded even when it is
                    // skipped as ineligible.
                    var alreadyFired = _database.Query("SELECT 1 AS found FROM schedule_fires WHERE schedule_id=" + Q(id) + " AND scheduled_fire_time_utc=" + Q(Iso(scheduled)) + ";").Count > 0;
                    if (!alreadyFired)
                    {
                        _database.Execute("INSERT INTO schedule_fires(schedule_id,scheduled_fire_time_utc,created_at_utc)" + $" VALUES({Q(id)},{Q(Iso(scheduled))},{Q(Now())});");
                        // A task id takes precedence over a workflow id. `queued` counts every
                        // eligible new fire, including one with neither id set.
                        if (eligible && schedule.TaskDefinitionId is { } taskId) { QueueTask(taskId, schedule.Id); } else if (eligible && schedule.WorkflowDefinitionId is { } workflowId) { QueueWorkflow(workflowId, schedule.Id); } if (eligible) queued++;
                    }
                    // The next time is recomputed even when the fire was already recorded, so the
                    // schedule still moves forward. When late, it is anchored at the present
                    // rather than at the missed slot; when on time, at the scheduled instant, so
                    // the cadence is kept.
                    var nextAnchor = schedule with { NextFireUtc = null };
                    var next = ScheduleCalculator.NextFire(nextAnchor, late ? nowUtc : scheduled);
                    var updatedSchedule = schedule with { NextFireUtc = next };
                    _database.Execute("UPDATE schedules SET" + $" next_fire_utc={QN(next)},json={Q(ElnoRaJson.Serialize(updatedSchedule))}," + $" updated_at_utc={Q(Now())} WHERE id={Q(id)};");
                    _database.Execute("COMMIT;");
                }
                catch { TryRollback(); throw; }
            }
        }
        return queued;
    }
    /// <summary>
    /// Only Ready runs whose `available_at_utc` has passed are returned, oldest first; `limit` is
    /// clamped to 1–1000.
    /// </summary>
    public IReadOnlyList<TaskRunRecord> ListReadyRuns(int limit = 100) => QueryRuns($"WHERE status={(int)TaskRunStatus.Ready} AND available_at_utc<={Q(Now())} ORDER BY created_at_utc LIMIT {Math.Clamp(limit, 1, 1000)}");
    public IReadOnlyList<TaskRunRecord> ListLicenseWaitingRuns(int limit = 100) => QueryRuns($"WHERE status={(int)TaskRunStatus.WaitingForLicense} ORDER BY created_at_utc LIMIT {Math.Clamp(limit, 1, 1000)}");
    public IReadOnlyList<TaskRunRecord> ListRuns(int limit = 500) => QueryRuns($"ORDER BY created_at_utc DESC LIMIT {Math.Clamp(limit, 1, 5000)}");
    public TimeSpan? GetDrareriaHistoricalP95(
        Guid taskDefinitionId,
        SpreadsheetEngineKind engine,
        int minimumSamples = 5,
        int maximumSamples = 100)
    {
        // Example: `minimumSamples` 1 becomes 2, and `maximumSamples` 3 with a minimum of 5
        // becomes 5, so the maximum never falls below the minimum.
        var boundedMinimum = Math.Clamp(minimumSamples, 2, 100);
        var boundedMaximum = Math.Clamp(maximumSamples, boundedMinimum, 1_000);
        // SQL filters only by status and engine; the task id lives in the snapshot JSON, so that
        // filter runs in memory before `Take`, giving the newest matching runs. Non-positive or
        // non-finite durations are dropped after `Take`, so fewer than the maximum may remain.
        var durations = _database.Query(
            "SELECT started_at_utc,finished_at_utc,snapshot_json FROM task_runs" +
            $" WHERE status={(int)TaskRunStatus.Succeeded}" +
            $" AND engine={(int)engine}" +
            " AND started_at_utc IS NOT NULL AND finished_at_utc IS NOT NULL" +
            " ORDER BY finished_at_utc DESC;")
            .Where(row => TryGetSnapshotTaskDefinitionId(row["snapshot_json"]) == taskDefinitionId)
            .Take(boundedMaximum)
            .Select(row => (ParseTime(row["finished_at_utc"]) - ParseTime(row["started_at_utc"])).TotalSeconds)
            .Where(seconds => seconds > 0 && double.IsFinite(seconds))
            .OrderBy(seconds => seconds)
            .ToArray();
        if (durations.Length < boundedMinimum) return null;

        // Nearest-rank 95th percentile. With 20 sorted durations the index is ceil(19) - 1 = 18,
        // the 19th smallest; with 5 it is ceil(4.75) - 1 = 4, the largest.
        var index = Math.Clamp((int)Math.Ceiling(durations.Length * 0.95) - 1, 0, durations.Length - 1);
        return TimeSpan.FromSeconds(durations[index]);
    }
    private static Guid? TryGetSnapshotTaskDefinitionId(string snapshotJson)
    {
        // Blank or unparsable snapshots and an empty id yield null, so such rows never match a
        // requested task id.
        if (string.IsNullOrWhiteSpace(snapshotJson)) return null;
        try
        {
            var taskId = ElnoRaJson.Deserialize<TaskRunSnapshot>(snapshotJson).TaskDefinitionId;
            return taskId == Guid.Empty ? null : taskId;
        }
        catch (Exception exception) when (
            exception is System.Text.Json.JsonException
            or InvalidDataException
            or InvalidOperationException
            or NotSupportedException)
        {
            return null;
        }
    }
    /// <summary>
    /// Only root runs (depth 0) are listed, newest first; `limit` is clamped to 1–500.
    /// </summary>
    public IReadOnlyList<WorkflowRunRecord> ListWorkflowRuns(int limit = 50) => _database.Query("SELECT id,workflow_definition_id,schedule_id,status,snapshot_json,summary_json,result_path,root_run_id,parent_workflow_run_id,parent_step_run_id,depth,row_version,created_at_utc,finished_at_utc FROM workflow_runs WHERE depth=0" + $" ORDER BY created_at_utc DESC LIMIT {Math.Clamp(limit, 1, 500)};").Select(MapWorkflowRun).ToArray();
    public WorkflowRunRecord? GetWorkflowRun(Guid workflowRunId) => QueryWorkflowRuns("WHERE id=" + Q(workflowRunId.ToString("D"))).SingleOrDefault();
    public IReadOnlyList<WorkflowRunRecord> ListWorkflowTree(Guid rootWorkflowRunId) => QueryWorkflowRuns("WHERE root_run_id=" + Q(rootWorkflowRunId.ToString("D")) + " ORDER BY depth,created_at_utc");
    public IReadOnlyList<WorkflowStepRunRecord> ListWorkflowStepRuns(Guid workflowRunId) => QueryWorkflowStepRuns("WHERE workflow_run_id=" + Q(workflowRunId.ToString("D")) + " ORDER BY step_order");
    public IReadOnlyList<WorkflowStepRunRecord> ListWorkflowTreeStepRuns(Guid rootWorkflowRunId) => QueryWorkflowStepRuns("WHERE root_workflow_run_id=" + Q(rootWorkflowRunId.ToString("D")) + " ORDER BY workflow_run_id,step_order");
    public IReadOnlyList<TaskRunRecord> ListWorkflowTreeTaskRuns(Guid rootWorkflowRunId) => QueryRuns("WHERE workflow_run_id IN (SELECT id FROM workflow_runs WHERE root_run_id=" + Q(rootWorkflowRunId.ToString("D")) + ") ORDER BY created_at_utc");
    /// <summary>
    /// Walks from the given run up through each ancestor. For every one it counts Running, Stalled
    /// and Cancelling task runs across that ancestor's whole subtree and compares the count with
    /// the ancestor's snapshot `MaxConcurrency`. For example, a parent limited to 2 with 2 active
    /// runs anywhere beneath it blocks a child whose own limit is 5. Ready runs are not counted.
    /// </summary>
    public bool HasWorkflowDispatchCapacity(Guid workflowRunId)
    {
        var run = GetWorkflowRun(workflowRunId);
        // Only a RUNNING workflow run can have capacity; a missing run also returns false.
        if (run is null || run.Status != "RUNNING") return false;

        var runsInTree = new List<WorkflowRunRecord>();
        for (var current = run; current is not null; current = current.ParentWorkflowRunId is { } parentId ? GetWorkflowRun(parentId) : null)
            runsInTree.Add(current);

        foreach (var current in runsInTree)
        {
            var definition = ElnoRaJson.Deserialize<WorkflowDefinition>(current.SnapshotJson);
            var runIds = SqlGuidList(GetWorkflowSubtreeRunIds(current.Id));
            var nonterminal = I(_database.Query(
                "SELECT COUNT(*) AS count FROM task_runs WHERE workflow_run_id IN (" + runIds + ") AND status IN (" +
                $"{(int)TaskRunStatus.Running},{(int)TaskRunStatus.Stalled}," +
                $"{(int)TaskRunStatus.Cancelling});").Single()["count"]);
            if (nonterminal >= definition.MaxConcurrency) return false;
        }

        return true;
    }

    /// <summary>
    /// Only status and the two timestamps are loaded; other record fields keep their defaults in
    /// the summary input.
    /// </summary>
    public TaskUsageSummary GetTaskUsageSummary(DateTimeOffset nowUtc) => TaskRunUsage.Summarize(_database.Query("SELECT status,started_at_utc,finished_at_utc FROM task_runs;").Select(row => new TaskRunRecord { Status = (TaskRunStatus)I(row["status"]), StartedAtUtc = ParseNullableTime(row["started_at_utc"]), FinishedAtUtc = ParseNullableTime(row["finished_at_utc"]) }).ToArray(), nowUtc);
    public TaskRunRecord? GetRun(Guid id) => QueryRuns("WHERE id=" + Q(id.ToString("D"))).SingleOrDefault();
    public TaskRunSnapshot GetSnapshot(Guid taskRunId) => ElnoRaJson.Deserialize<TaskRunSnapshot>(_database.Query("SELECT snapshot_json FROM task_run_snapshots WHERE task_run_id=" + Q(taskRunId.ToString("D")) + ";").Single()["snapshot_json"]);
    /// <summary>
    /// Applies only to terminal runs, and writes nothing when there is neither inline VBA nor
    /// module source to remove. Both copies of the snapshot are blanked in one transaction. Because
    /// it opens its own `BEGIN IMMEDIATE`, it cannot be called while another transaction is open on
    /// the connection.
    /// </summary>
    public void RedactInlineSourceFromCompletedRun(Guid taskRunId)
    {
        var run = GetRun(taskRunId);
        if (run is null || !TaskStateMachine.IsTerminal(run.Status)) return;
        var snapshot = GetSnapshot(taskRunId);
        var taskHasInlineMacro = snapshot.Task.MacroSource == MacroSourceKind.InlineVba &&
            !string.IsNullOrEmpty(snapshot.Task.InlineVbaCode);
        var snapshotHasModuleSources = snapshot.ResolvedVbaModules.Any(item => !string.IsNullOrEmpty(item.SourceCode));
        if (!taskHasInlineMacro && !snapshotHasModuleSources) return;
        var redactedSnapshot = snapshot with
        {
            Task = snapshot.Task with { InlineVbaCode = "" },
            ResolvedVbaModules = snapshot.ResolvedVbaModules
                .Select(item => item with { SourceCode = "" })
                .ToArray()
        };
        var redactedSnapshotJson = ElnoRaJson.Serialize(redactedSnapshot);
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                var id = Q(taskRunId.ToString("D"));
                _database.Execute(
                    $"UPDATE task_runs SET snapshot_json={Q(redactedSnapshotJson)} WHERE id={id};" +
                    "UPDATE task_run_snapshots" +
                    $" SET snapshot_json={Q(redactedSnapshotJson)} WHERE task_run_id={id};");
                _database.Execute("COMMIT;");
            }
            catch
            {
                TryRollback();
                throw;
            }
        }
        // After the commit, the checkpoint with TRUNCATE copies the write-ahead log into the
        // database file and asks SQLite to truncate the log holding the pre-redaction pages.
        _database.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
    }
    /// <summary>
    /// Compare-and-set: the update matches only while the row still has the `expected` status, and
    /// `changes()` reports the rows the last statement touched on this connection. False therefore
    /// means the status had already moved or the id is absent. Entering Running stamps the start
    /// time and increments `attempt_number`; a terminal target stamps `finished_at_utc`.
    /// `available_at_utc` defaults to now, and the error message is passed through
    /// `SecretRedactor.Redact` before it is stored.
    /// </summary>
    public bool Transition(Guid taskRunId, TaskRunStatus expected, TaskRunStatus target, string? errorCode = null, string? errorMessage = null, DateTimeOffset? availableAtUtc = null) { TaskStateMachine.Ensure(expected, target); var startedSet = target == TaskRunStatus.Running ? ",started_at_utc=" + Q(Now()) + ",attempt_number=attempt_number+1" : ""; var finishedSet = TaskStateMachine.IsTerminal(target) ? ",finished_at_utc=" + Q(Now()) : ""; _database.Execute("UPDATE task_runs SET" + $" status={(int)target},available_at_utc={Q(Iso(availableAtUtc ?? DateTimeOffset.UtcNow))}," + $" error_code={QN(errorCode)},error_message={QN(SecretRedactor.Redact(errorMessage))}," + $" row_version=row_version+1{startedSet}{finishedSet} WHERE id={Q(taskRunId.ToString("D"))}" + $" AND status={(int)expected};"); return I(_database.Query("SELECT changes() AS changed;").Single()["changed"]) > 0; }
    public bool TransitionWithEvent(Guid taskRunId, TaskRunStatus expected, TaskRunStatus target, TaskEventRecord taskEvent, string? errorCode = null, string? errorMessage = null, DateTimeOffset? availableAtUtc = null) => TransitionWithEvents(taskRunId, expected, target, new[] { taskEvent }, errorCode, errorMessage, availableAtUtc);
    public bool TransitionWithEvents(Guid taskRunId, TaskRunStatus expected, TaskRunStatus target, IReadOnlyList<TaskEventRecord> taskEvents, string? errorCode = null, string? errorMessage = null, DateTimeOffset? availableAtUtc = null)
    {
        ArgumentNullException.ThrowIfNull(taskEvents);
        // At least one event is required and null entries are rejected, so a successful transition
        // is always recorded with its events.
        if (taskEvents.Count == 0 || taskEvents.Any(item => item is null)) throw new ArgumentException("A status transition requires at least one valid event.", nameof(taskEvents));
        // Illegal status pairs throw here, before the lock is taken or any savepoint is opened.
        TaskStateMachine.Ensure(expected, target);
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT transition_with_event;");
            var transactionOpen = true;
            try
            {
                // When the compare-and-set misses, the savepoint is released with nothing written
                // and no events are added.
                if (!Transition(taskRunId, expected, target, errorCode, errorMessage, availableAtUtc)) { _database.Execute("RELEASE SAVEPOINT transition_with_event;"); transactionOpen = false; return false; }
                // Each event's `TaskRunId` is overwritten with the transitioned run's id before it
                // is stored.
                foreach (var item in taskEvents) AddEvent(item with { TaskRunId = taskRunId });
                _database.Execute("RELEASE SAVEPOINT transition_with_event;");
                transactionOpen = false;
                return true;
            }
            catch { if (transactionOpen) { _database.Execute("ROLLBACK TO SAVEPOINT transition_with_event;"); _database.Execute("RELEASE SAVEPOINT transition_with_event;"); } throw; }
        }
    }
}
