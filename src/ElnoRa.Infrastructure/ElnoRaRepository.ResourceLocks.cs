/*
 * Manages lease-based ownership of named resources and numbered engine slots in the resource_locks
 * table, explains a run's failure from its stored events, and repairs scheduler and workflow state
 * after an interruption. Ownership is keyed by the triple of task run id, attempt id and fence
 * token; the short overloads pass the run id for all three. Acquisition, renewal and recovery take
 * _transactionGate and open BEGIN IMMEDIATE, so the purge of expired leases, the conflict check
 * and the writes land in one write transaction. Ownership checks compare stored expiry with a
 * caller-supplied instant, and releases delete matching rows. Recovery ends by advancing workflow
 * trees under a savepoint until a full pass changes nothing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Linq;
using System.Runtime.InteropServices;
using ElnoRa.Core;
using ElnoRa.Contracts;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// Explains one persisted failure from the durable event journal. Missing
    /// historical rows intentionally return null so callers do not invent a
    /// recommendation for a run that lacks evidence.
    /// </summary>
    public TaskFailureExplanation? ExplainTaskFailure(Guid taskRunId)
    {
        // An unknown run returns null before any events are read.
        TaskRunRecord? run = GetRun(taskRunId);
        if (run is null) return null;
        // Reads at most 1000 events; "first" below means first in the order ListEvents returns
        // them.
        IReadOnlyList<TaskEventRecord> events = ListEvents(taskRunId, 1000);
        // Evidence is picked in three tiers: the first event with a category, pattern id or
        // Drareria decision, else the first with an error code, else the first event of any kind.
        // With no events, source is null and every field falls back to empty, zero, false or null.
        TaskEventRecord? source = events.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.ErrorCategory) ||
                                                               !string.IsNullOrWhiteSpace(item.ErrorPatternId) ||
                                                               !string.IsNullOrWhiteSpace(item.DrareriaDecisionId))
                                      ?? events.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.ErrorCode))
                                      ?? events.FirstOrDefault();
        // HasFailure depends only on the run status, so a run in another status can still carry a
        // source event and filled-in fields.
        bool hasFailure = run.Status is TaskRunStatus.Failed or TaskRunStatus.Blocked or
                          TaskRunStatus.TimedOut or TaskRunStatus.FailedRecovery;
        // The run's own error code and message take precedence over the event's; all other fields
        // come only from the source event.
        return new TaskFailureExplanation
        {
            TaskRunId = taskRunId,
            Status = run.Status,
            HasFailure = hasFailure,
            ErrorCode = run.ErrorCode ?? source?.ErrorCode ?? "",
            Summary = run.ErrorMessage ?? source?.ErrorMessage ?? "",
            Category = source?.ErrorCategory ?? "",
            PatternId = source?.ErrorPatternId ?? "",
            Fingerprint = source?.ErrorFingerprint ?? "",
            DrareriaDecisionId = source?.DrareriaDecisionId ?? "",
            DrareriaPolicyVersion = source?.DrareriaPolicyVersion ?? 0,
            DrareriaScore = source?.DrareriaScore ?? 0,
            DrareriaHardGatePassed = source?.DrareriaHardGatePassed ?? false,
            DrareriaStatePath = source?.DrareriaStatePath ?? [],
            DrareriaReasonCodes = source?.DrareriaReasonCodes ?? [],
            DrareriaSelectedRecovery = source?.DrareriaSelectedRecovery ?? "",
            DrareriaAllowsAutomaticRetry = source?.DrareriaAllowsAutomaticRetry ?? false,
            RecommendedState = source?.RecommendedState ?? "",
            RecommendedAction = source?.RecommendedAction ?? "",
            CurrentFile = source?.CurrentFile ?? "",
            OfficePid = source?.OfficePid,
            AttemptId = source?.AttemptId,
            DetectedAtUtc = source?.TimestampUtc,
            EvidenceEventCode = source?.EventCode ?? ""
        };
    }

    /// <summary>
    /// Locks taken through this overload match only later calls that pass the same run id as
    /// attempt id and fence token.
    /// </summary>
    public bool TryAcquireResources(Guid taskRunId, IReadOnlyList<string> resourceKeys, TimeSpan lease, out Guid? owner)
    {
        return TryAcquireResources(taskRunId, taskRunId, taskRunId, resourceKeys, lease, out owner);
    }

    /// <summary>
    /// All keys are taken or none. An empty key list returns true and writes nothing; empty ids or
    /// a non-positive lease return false; a conflict returns false with owner set to the run
    /// holding the conflicting key.
    /// </summary>
    public bool TryAcquireResources(Guid taskRunId, Guid attemptId, Guid fenceToken,
        IReadOnlyList<string> resourceKeys, TimeSpan lease, out Guid? owner)
    {
        // owner stays null on every path except a conflict.
        owner = null;
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty ||
            lease <= TimeSpan.Zero) return false;
        if (resourceKeys.Count == 0) return true;
        // Both times are computed before the gate is taken, so any wait for the gate counts
        // against the lease.
        string now = Now(), expires = Iso(DateTimeOffset.UtcNow + lease);
        lock (_transactionGate)
        {
            // BEGIN IMMEDIATE takes the write lock up front, so no other connection can insert a
            // conflicting lock between the read below and the inserts.
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                // Expired leases are purged first so a lapsed holder never blocks. The string
                // comparison depends on Now and Iso producing text that sorts in time order.
                _database.Execute($"DELETE FROM resource_locks WHERE lease_expires_utc<{Q(now)};");
                // Rows held by this exact triple are excluded, so re-acquiring one's own keys
                // succeeds and refreshes them; rows of the same run under another attempt or fence
                // still conflict.
                var locks = _database.Query("SELECT resource_key,task_run_id,attempt_id,fence_token FROM resource_locks WHERE NOT (" +
                    $"task_run_id={Q(taskRunId.ToString("D"))} AND attempt_id={Q(attemptId.ToString("D"))} AND fence_token={Q(fenceToken.ToString("D"))});");
                foreach (string key in resourceKeys)
                {
                    // WindowsResourceKey.Conflicts decides a clash rather than plain equality, so
                    // keys with different text can still collide; the first clashing row in query
                    // order names the owner.
                    var conflict = locks.FirstOrDefault(row => WindowsResourceKey.Conflicts(key, row["resource_key"]));
                    if (conflict is not null)
                    {
                        owner = Guid.Parse(conflict["task_run_id"]);
                        // The rollback also undoes the purge of expired rows.
                        _database.Execute("ROLLBACK;");
                        return false;
                    }
                }
                // The UPDATE after INSERT OR IGNORE rewrites every row with that exact key, so a
                // row the insert left in place takes the new owner fields and expiry while keeping
                // its acquired_at_utc. A key listed twice is simply written twice.
                foreach (string key in resourceKeys)
                    _database.Execute($"INSERT OR IGNORE INTO resource_locks(resource_key,task_run_id,attempt_id,fence_token,lease_expires_utc,acquired_at_utc)" +
                                      $" VALUES({Q(key)},{Q(taskRunId.ToString("D"))},{Q(attemptId.ToString("D"))},{Q(fenceToken.ToString("D"))},{Q(expires)},{Q(now)});" +
                                      $"UPDATE resource_locks SET task_run_id={Q(taskRunId.ToString("D"))},attempt_id={Q(attemptId.ToString("D"))},fence_token={Q(fenceToken.ToString("D"))},lease_expires_utc={Q(expires)}" +
                                      $" WHERE resource_key={Q(key)};");
                _database.Execute("COMMIT;");
                return true;
            }
            catch { TryRollback(); throw; }
        }
    }

    public bool TryAcquireEngineSlot(Guid taskRunId, string engine, int capacity, TimeSpan lease)
    {
        // Passes the run id as attempt id and fence token, as the resource overload does.
        return TryAcquireEngineSlot(taskRunId, taskRunId, taskRunId, engine, capacity, lease);
    }

    /// <summary>
    /// Claims one numbered slot below capacity for the engine. Only an engine that normalizes to
    /// "excel_vba" is accepted, and capacity must lie in 1..10000.
    /// </summary>
    public bool TryAcquireEngineSlot(Guid taskRunId, Guid attemptId, Guid fenceToken,
        string engine, int capacity, TimeSpan lease)
    {
        string normalized = DrareriaEngineIds.Normalize(engine);
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty ||
            normalized != "excel_vba" || capacity is < 1 or > 10000 ||
            lease <= TimeSpan.Zero) return false;
        string now = Now(), expires = Iso(DateTimeOffset.UtcNow + lease);
        // Slot keys are this prefix plus a four-digit index, e.g.
        // "DRARERIA_ENGINE_SLOT_EXCEL_VBA_0002".
        string prefix = "DRARERIA_ENGINE_SLOT_" + normalized.ToUpperInvariant() + "_";
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                _database.Execute($"DELETE FROM resource_locks WHERE lease_expires_utc<{Q(now)};");
                // GLOB with four "?" matches exactly four characters after the prefix, so only
                // slot keys are read, not ordinary resource keys.
                var owned = _database.Query($"SELECT resource_key FROM resource_locks WHERE task_run_id={Q(taskRunId.ToString("D"))} AND attempt_id={Q(attemptId.ToString("D"))} AND fence_token={Q(fenceToken.ToString("D"))} AND resource_key GLOB {Q(prefix + "????")};");
                // A triple that already holds a slot renews it instead of taking a second one.
                if (owned.Count > 0)
                {
                    // A held slot is valid only if its suffix parses with NumberStyles.None (no
                    // sign or spaces) and is below capacity; e.g. a held 0003 with capacity 2 is
                    // invalid.
                    bool valid = owned.Any(row => int.TryParse(row["resource_key"][prefix.Length..],
                        NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index < capacity);
                    // Holding two or more slots, or one outside capacity, fails and changes
                    // nothing, not even the purge.
                    if (owned.Count != 1 || !valid)
                    {
                        _database.Execute("ROLLBACK;");
                        return false;
                    }
                    // Only the expiry moves; the slot index stays the same.
                    _database.Execute($"UPDATE resource_locks SET lease_expires_utc={Q(expires)} WHERE task_run_id={Q(taskRunId.ToString("D"))} AND attempt_id={Q(attemptId.ToString("D"))} AND fence_token={Q(fenceToken.ToString("D"))} AND resource_key GLOB {Q(prefix + "????")};");
                    _database.Execute("COMMIT;");
                    return true;
                }
                // Occupied slots cover every holder; expired ones were already purged above.
                var occupied = _database.Query($"SELECT resource_key FROM resource_locks WHERE resource_key GLOB {Q(prefix + "????")};")
                    .Select(row => row["resource_key"]).ToHashSet(StringComparer.Ordinal);
                // The lowest free index wins: with capacity 3 and 0000 and 0002 taken, the key
                // ends in 0001. Null when every index below capacity is taken.
                string? key = Enumerable.Range(0, capacity)
                    .Select(index => prefix + index.ToString("D4", CultureInfo.InvariantCulture))
                    .FirstOrDefault(candidate => !occupied.Contains(candidate));
                if (key is null)
                {
                    _database.Execute("ROLLBACK;");
                    return false;
                }
                // A plain INSERT suffices because the chosen key was just seen free inside this
                // transaction.
                _database.Execute($"INSERT INTO resource_locks(resource_key,task_run_id,attempt_id,fence_token,lease_expires_utc,acquired_at_utc)" +
                                  $" VALUES({Q(key)},{Q(taskRunId.ToString("D"))},{Q(attemptId.ToString("D"))},{Q(fenceToken.ToString("D"))},{Q(expires)},{Q(now)});");
                _database.Execute("COMMIT;");
                return true;
            }
            catch { TryRollback(); throw; }
        }
    }

    public bool OwnsEngineSlot(Guid taskRunId, string engine, DateTimeOffset evaluatedAtUtc)
    {
        // int.MaxValue as capacity means any parseable slot index counts.
        return OwnsEngineSlot(taskRunId, engine, int.MaxValue, evaluatedAtUtc);
    }

    /// <summary>
    /// Checks by run id alone, ignoring attempt and fence, and reads without the gate or a
    /// transaction. Expired rows are not purged here; expiry strictly after evaluatedAtUtc filters
    /// them instead.
    /// </summary>
    public bool OwnsEngineSlot(Guid taskRunId, string engine, int currentCapacity,
        DateTimeOffset evaluatedAtUtc)
    {
        string normalized = DrareriaEngineIds.Normalize(engine);
        if (taskRunId == Guid.Empty || evaluatedAtUtc == default || currentCapacity < 1 ||
            normalized != "excel_vba") return false;
        string prefix = "DRARERIA_ENGINE_SLOT_" + normalized.ToUpperInvariant() + "_";
        return _database.Query($"SELECT resource_key,lease_expires_utc FROM resource_locks WHERE task_run_id={Q(taskRunId.ToString("D"))} AND resource_key GLOB {Q(prefix + "????")};")
            .Any(row => ParseTime(row["lease_expires_utc"]) > evaluatedAtUtc &&
                        int.TryParse(row["resource_key"][prefix.Length..], NumberStyles.None,
                            CultureInfo.InvariantCulture, out int index) &&
                        index < currentCapacity);
    }

    /// <summary>
    /// Same test limited to the exact triple, so an attempt whose fence no longer matches reads as
    /// not owning.
    /// </summary>
    public bool OwnsEngineSlot(Guid taskRunId, Guid attemptId, Guid fenceToken,
        string engine, int currentCapacity, DateTimeOffset evaluatedAtUtc)
    {
        string normalized = DrareriaEngineIds.Normalize(engine);
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty ||
            evaluatedAtUtc == default || currentCapacity < 1 ||
            normalized != "excel_vba") return false;
        string prefix = "DRARERIA_ENGINE_SLOT_" + normalized.ToUpperInvariant() + "_";
        return _database.Query($"SELECT resource_key,lease_expires_utc FROM resource_locks WHERE task_run_id={Q(taskRunId.ToString("D"))} AND attempt_id={Q(attemptId.ToString("D"))} AND fence_token={Q(fenceToken.ToString("D"))} AND resource_key GLOB {Q(prefix + "????")};")
            .Any(row => ParseTime(row["lease_expires_utc"]) > evaluatedAtUtc &&
                        int.TryParse(row["resource_key"][prefix.Length..], NumberStyles.None,
                            CultureInfo.InvariantCulture, out int index) &&
                        index < currentCapacity);
    }

    /// <summary>
    /// Deletes every slot row of the run whatever its attempt; an empty id or another engine is a
    /// silent no-op.
    /// </summary>
    public void ReleaseEngineSlot(Guid taskRunId, string engine)
    {
        string normalized = DrareriaEngineIds.Normalize(engine);
        if (taskRunId == Guid.Empty || normalized != "excel_vba") return;
        string prefix = "DRARERIA_ENGINE_SLOT_" + normalized.ToUpperInvariant() + "_";
        _database.Execute($"DELETE FROM resource_locks WHERE task_run_id={Q(taskRunId.ToString("D"))} AND resource_key GLOB {Q(prefix + "????")};");
    }

    /// <summary>
    /// Deletes only the slot rows of this triple, leaving other attempts' slots alone.
    /// </summary>
    public void ReleaseEngineSlot(Guid taskRunId, Guid attemptId, Guid fenceToken, string engine)
    {
        string normalized = DrareriaEngineIds.Normalize(engine);
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty ||
            normalized != "excel_vba") return;
        string prefix = "DRARERIA_ENGINE_SLOT_" + normalized.ToUpperInvariant() + "_";
        _database.Execute($"DELETE FROM resource_locks WHERE task_run_id={Q(taskRunId.ToString("D"))} AND attempt_id={Q(attemptId.ToString("D"))} AND fence_token={Q(fenceToken.ToString("D"))} AND resource_key GLOB {Q(prefix + "????")};");
    }

    /// <summary>
    /// Removes every lock of the run, slot rows included since they share the table.
    /// </summary>
    public void ReleaseResources(Guid taskRunId) => _database.Execute($"DELETE FROM resource_locks WHERE task_run_id={Q(taskRunId.ToString("D"))};");

    /// <summary>
    /// Deletes this triple's ordinary locks and slot rows alike; empty ids do nothing.
    /// </summary>
    public void ReleaseResources(Guid taskRunId, Guid attemptId, Guid fenceToken)
    {
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty) return;
        _database.Execute($"DELETE FROM resource_locks WHERE task_run_id={Q(taskRunId.ToString("D"))} AND attempt_id={Q(attemptId.ToString("D"))} AND fence_token={Q(fenceToken.ToString("D"))};");
    }

    /// <summary>
    /// True only if every requested key has a row for the run whose normalized key equals the
    /// normalized request and whose expiry is after evaluatedAtUtc. Attempt and fence are ignored;
    /// an empty list yields true after the id checks.
    /// </summary>
    public bool OwnsResources(Guid taskRunId, IReadOnlyList<string> resourceKeys, DateTimeOffset evaluatedAtUtc)
    {
        if (taskRunId == Guid.Empty || evaluatedAtUtc == default) return false;
        if (resourceKeys.Count == 0) return true;
        string runId = taskRunId.ToString("D");
        var locks = _database.Query($"SELECT resource_key,task_run_id,lease_expires_utc FROM resource_locks WHERE task_run_id={Q(runId)};");
        return resourceKeys.All(key => locks.Any(row => row["task_run_id"] == runId &&
            WindowsResourceKey.Normalize(row["resource_key"]) == WindowsResourceKey.Normalize(key) &&
            ParseTime(row["lease_expires_utc"]) > evaluatedAtUtc));
    }

    /// <summary>
    /// Requires the triple to be the run's current attempt first, then applies the per-key test to
    /// rows of that triple only.
    /// </summary>
    public bool OwnsAttemptResources(Guid taskRunId, Guid attemptId, Guid fenceToken,
        IReadOnlyList<string> resourceKeys, DateTimeOffset evaluatedAtUtc)
    {
        if (!OwnsCurrentAttempt(taskRunId, attemptId, fenceToken) || evaluatedAtUtc == default) return false;
        // An empty list yields true only after the current-attempt check has passed.
        if (resourceKeys.Count == 0) return true;
        string runId = taskRunId.ToString("D");
        string persistedAttemptId = attemptId.ToString("D");
        string persistedFence = fenceToken.ToString("D");
        var locks = _database.Query($"SELECT resource_key,task_run_id,attempt_id,fence_token,lease_expires_utc FROM resource_locks WHERE task_run_id={Q(runId)} AND attempt_id={Q(persistedAttemptId)} AND fence_token={Q(persistedFence)};");
        return resourceKeys.All(key => locks.Any(row => row["task_run_id"] == runId &&
            row["attempt_id"] == persistedAttemptId && row["fence_token"] == persistedFence &&
            WindowsResourceKey.Normalize(row["resource_key"]) == WindowsResourceKey.Normalize(key) &&
            ParseTime(row["lease_expires_utc"]) > evaluatedAtUtc));
    }

    /// <summary>
    /// Extends the triple's live leases and records a heartbeat, but only while the triple is
    /// current and still holds every required key. Expiry is measured from timestampUtc, e.g.
    /// 10:00:00 plus 30 seconds gives 10:00:30.
    /// </summary>
    public bool RenewAttemptLease(Guid taskRunId, Guid attemptId, Guid fenceToken,
        IReadOnlyList<string> requiredResourceKeys, TimeSpan lease, DateTimeOffset timestampUtc)
    {
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty ||
            lease <= TimeSpan.Zero || timestampUtc == default) return false;
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                // The check runs inside the same immediate transaction, so ownership cannot change
                // between it and the update.
                if (!OwnsAttemptResources(taskRunId, attemptId, fenceToken, requiredResourceKeys, timestampUtc))
                {
                    _database.Execute("ROLLBACK;");
                    return false;
                }
                string expiresUtc = Iso(timestampUtc + lease);
                // The lease_expires_utc condition keeps locks already expired at timestampUtc from
                // being revived. The heartbeat update is keyed by attempt id and fence, and COMMIT
                // ends the same batch.
                _database.Execute($"UPDATE resource_locks SET lease_expires_utc={Q(expiresUtc)} WHERE task_run_id={Q(taskRunId.ToString("D"))} AND attempt_id={Q(attemptId.ToString("D"))} AND fence_token={Q(fenceToken.ToString("D"))} AND lease_expires_utc>{Q(Iso(timestampUtc))};UPDATE task_attempts SET last_heartbeat_at_utc={Q(Iso(timestampUtc))} WHERE id={Q(attemptId.ToString("D"))} AND fence_token={Q(fenceToken.ToString("D"))};COMMIT;");
                return true;
            }
            catch { TryRollback(); throw; }
        }
    }

    /// <summary>
    /// Current means the attempt row exists for this run with this fence and its attempt_number
    /// equals the run's; an older attempt fails once the run's number moves on.
    /// </summary>
    public bool OwnsCurrentAttempt(Guid taskRunId, Guid attemptId, Guid fenceToken)
    {
        if (taskRunId == Guid.Empty || attemptId == Guid.Empty || fenceToken == Guid.Empty) return false;
        return _database.Query(
            $"SELECT 1 AS found FROM task_attempts AS attempt JOIN task_runs AS run ON run.id=attempt.task_run_id WHERE attempt.id={Q(attemptId.ToString("D"))} AND attempt.fence_token={Q(fenceToken.ToString("D"))} AND attempt.task_run_id={Q(taskRunId.ToString("D"))} AND run.attempt_number=attempt.attempt_number LIMIT 1;")
            .Count == 1;
    }

    /// <summary>
    /// Reconciles scheduler state after an interrupted host process. It only removes expired or
    /// orphaned ownership and makes lost runnable work eligible again through the normal dispatcher gates.
    /// </summary>
    public SchedulerRecoveryReport ReconcileSchedulerState(bool createBackup)
    {
        // The backup is taken before the gate and outside the transaction.
        string backupPath = createBackup ? CreateDatabaseBackup() : "";
        string now = Now();
        int released;
        int returnedAttempt;
        int returnedRetry;
        int skippedWorkflowTask;
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                // Removes expired leases and any lock whose run is no longer dispatching, running or cancelling.
                released = ExecuteAndCountChanges(
                    $"DELETE FROM resource_locks WHERE lease_expires_utc<{Q(now)} OR task_run_id NOT IN (SELECT id FROM task_runs WHERE status IN ({(int)TaskRunStatus.Ready},{(int)TaskRunStatus.Running},{(int)TaskRunStatus.Stalled},{(int)TaskRunStatus.Cancelling}));");
                // Waiting runs become Ready at once with their error fields cleared; row_version
                // is incremented on each status change here.
                returnedAttempt = ExecuteAndCountChanges(
                    $"UPDATE task_runs SET status={(int)TaskRunStatus.Ready},available_at_utc={Q(now)}, error_code=NULL,error_message=NULL,row_version=row_version+1 WHERE status={(int)TaskRunStatus.WaitingForResource};");
                // Retrying runs return to Ready only once their available time has passed; later
                // retries stay Retrying.
                returnedRetry = ExecuteAndCountChanges(
                    $"UPDATE task_runs SET status={(int)TaskRunStatus.Ready},row_version=row_version+1 WHERE status={(int)TaskRunStatus.Retrying} AND available_at_utc<={Q(now)};");
                // Tasks of workflows in a finished status are skipped only if not yet started;
                // Running, Stalled and Cancelling tasks are left as they are.
                skippedWorkflowTask = ExecuteAndCountChanges(
                    $"UPDATE task_runs SET status={(int)TaskRunStatus.Skipped},finished_at_utc={Q(now)}, error_code=NULL,error_message='The owning workflow has ended and was skipped during recovery.', row_version=row_version+1 WHERE workflow_run_id IN (SELECT id FROM workflow_runs WHERE status IN ('SUCCEEDED','FAILED','CANCELLED','SKIPPED')) AND status IN ({(int)TaskRunStatus.Pending},{(int)TaskRunStatus.Ready},{(int)TaskRunStatus.WaitingForResource},{(int)TaskRunStatus.Retrying});");
                _database.Execute("COMMIT;");
            }
            catch { TryRollback(); throw; }
        }
        // Readiness is refreshed after the commit, under its own savepoint.
        RefreshWorkflowReadiness();
        // Each count is the number of rows its statement changed.
        return new SchedulerRecoveryReport
        {
            ReleasedResourceLocks = released,
            WaitingReturnedToReady = returnedAttempt,
            RetryingReturnedToReady = returnedRetry,
            WorkflowTasksSkipped = skippedWorkflowTask,
            BackupPath = backupPath
        };
    }

    public string CreateDatabaseBackup()
    {
        // The directory is created if absent before the backup is written.
        Directory.CreateDirectory(_paths.BackupsDirectory);
        // Local time to the second plus a random GUID keeps two backups made in the same second
        // from sharing a name.
        string path = Path.Combine(_paths.BackupsDirectory, $"elnora-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.db");
        _database.BackupTo(path);
        return path;
    }

    /// <summary>
    /// Persists a worker capability snapshot by engine, replacing any earlier snapshot for that engine.
    /// </summary>
    public void SaveEngineCapability(ElnoRa.Contracts.EngineCheckResult check)
    {
        // The UPDATE after INSERT OR IGNORE rewrites every row with this engine name, so an
        // existing snapshot takes the new time and JSON.
        string now = Now(), json = ElnoRa.Contracts.ElnoRaJson.Serialize(check);
        _database.Execute($"INSERT OR IGNORE INTO engine_capabilities(engine_name,checked_at_utc,json)" +
                          $" VALUES({Q(check.EngineName)},{Q(now)},{Q(json)});" +
                          $"UPDATE engine_capabilities SET checked_at_utc={Q(now)},json={Q(json)} WHERE engine_name={Q(check.EngineName)};");
    }

    /// <summary>Lists the cached engine capability snapshots ordered by engine name.</summary>
    public IReadOnlyList<ElnoRa.Contracts.EngineCheckResult> ListEngineCapabilities() =>
        _database.Query("SELECT json FROM engine_capabilities ORDER BY engine_name;")
            .Select(row => ElnoRa.Contracts.ElnoRaJson.Deserialize<ElnoRa.Contracts.EngineCheckResult>(row["json"])).ToArray();
    /// <summary>
    /// Advances every workflow tree (a null root) inside a named savepoint. Under an outer
    /// transaction the savepoint nests; alone, SQLite starts a transaction that RELEASE commits.
    /// </summary>
    public void RefreshWorkflowReadiness()
    {
        // The scheduler's hot transaction calls this inside BEGIN IMMEDIATE. A nested
        // BEGIN/COMMIT would orphan the outer transaction, so only an outermost caller
        // may own its commit boundary.
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT refresh_workflow_tree;");
            // restorePending stays true until RELEASE succeeds, so a failure in the advance or in
            // the release itself triggers the rollback.
            bool restorePending = true;
            try
            {
                AdvanceWorkflowTreeInternal(null);
                _database.Execute("RELEASE SAVEPOINT refresh_workflow_tree;");
                restorePending = false;
            }
            catch
            {
                if (restorePending)
                {
                    // ROLLBACK TO undoes the changes but keeps the savepoint open; the RELEASE
                    // that follows removes it so an outer transaction can continue.
                    _database.Execute("ROLLBACK TO SAVEPOINT refresh_workflow_tree;");
                    _database.Execute("RELEASE SAVEPOINT refresh_workflow_tree;");
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Advances one workflow tree without draining the global ready frontier.
    /// Synchronous Run must be able to return from its own existential review
    /// while foreign automatic tasks remain runnable, and its timeout path needs
    /// the same bounded cascade before cancelling the exact root version.
    /// </summary>
    private void AdvanceWorkflowTreeInternal(Guid? rootWorkflowRunId)
    {
        // Bounded fixed-point loop: each pass recovers retries, restores resolved reviews,
        // synchronizes step runs and advances each active workflow, returning once a pass changes
        // nothing.
        for (int iteration = 0; iteration < 64; iteration++)
        {
            int changed = RecoverInterruptedWorkflowRetries(rootWorkflowRunId);
            changed += RestoreResolvedReviewTrees(rootWorkflowRunId);

            // A null root leaves the filter empty, so every active workflow is visited.
            string scope = rootWorkflowRunId is { } rootId
                ? " AND root_run_id=" + Q(rootId.ToString("D"))
                : "";
            // Deepest workflows go first, then oldest; ToArray snapshots the list so updates made
            // during the loop do not affect the enumeration.
            foreach (WorkflowRunRecord workflow in QueryWorkflowRuns(
                "WHERE status IN ('PENDING','RUNNING','CANCELLING','FAILING','NEEDS_REVIEW')" +
                scope + " ORDER BY depth DESC,created_at_utc").ToArray())
                changed += SynchronizeWorkflowStepRuns(workflow.Id);
            // Re-queried after synchronization so statuses it changed are seen before advancing.
            foreach (WorkflowRunRecord workflow in QueryWorkflowRuns(
                "WHERE status IN ('PENDING','RUNNING','CANCELLING','FAILING','NEEDS_REVIEW')" +
                scope + " ORDER BY depth DESC,created_at_utc").ToArray())
                changed += AdvanceSingleWorkflow(workflow);
            if (changed == 0) return;
        }
        // Reaching 64 passes with changes still occurring throws; inside RefreshWorkflowReadiness
        // that rolls back to its savepoint.
        throw new InvalidOperationException("The workflow run tree did not converge within the safe iteration count.");
    }
}
