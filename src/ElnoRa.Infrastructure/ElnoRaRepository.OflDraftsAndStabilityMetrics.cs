/*
 * Handles two jobs: OFL task-template drafts and stored stability evidence. Catalog entries, fresh
 * drafts and validation all build a throwaway authoring snapshot from a task definition, and
 * validation compiles a document and then checks it against that template. Recorded drafts live in
 * ofl_recorded_drafts. Each write happens under _transactionGate inside a BEGIN IMMEDIATE
 * transaction, and every read goes back through MapRecordedOflDraft, which checks the schema, the
 * hash, a strict parse and whether enabled agrees with the lifecycle. Stability metrics gather the
 * facts for task runs that finished in a window, have StabilityMetricsPolicy calculate a snapshot,
 * and save it as immutable evidence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ElnoRa.Core;
using ElnoRa.Contracts;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// Builds one entry per task from that task's template identity, then sorts by capability id
    /// and action id ordinally, and by task name ignoring culture case; for example two tasks with
    /// the same capability and action are ordered by name.
    /// </summary>
    public IReadOnlyList<OflCatalogEntry> ListOflCatalogEntries()
    {
        return ListTasks().Select(task =>
        {
            var identity = OflRuntimeClosure.GetTemplateIdentity(
                CreateOflAuthoringSnapshot(task));
            return new OflCatalogEntry
            {
                TaskId = task.Id,
                TaskName = task.Name,
                CapabilityId = identity.CapabilityId,
                ActionId = identity.ActionId
            };
        }).OrderBy(item => item.CapabilityId, StringComparer.Ordinal)
            .ThenBy(item => item.ActionId, StringComparer.Ordinal)
            .ThenBy(item => item.TaskName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A missing task throws rather than returning null; the draft comes from a new unsaved
    /// authoring snapshot each call.
    /// </summary>
    public OflIntentDocument CreateOflDraft(Guid taskId)
    {
        var task = GetTask(taskId) ?? throw new InvalidOperationException("Task does not exist.");
        return OflRuntimeClosure.CreateDraft(CreateOflAuthoringSnapshot(task));
    }

    /// <summary>
    /// Validation runs in two stages, and a failing stage returns only its issues. On success only
    /// Succeeded and NormalizedDocument are set, and callers persist that normalized document
    /// rather than the input.
    /// </summary>
    public OflDraftValidationResult ValidateOflDraft(
        Guid taskId,
        OflIntentDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var task = GetTask(taskId) ?? throw new InvalidOperationException("Task does not exist.");
        var snapshot = CreateOflAuthoringSnapshot(task);
        // The compile context borrows the snapshot's generated run id and time, with a fixed
        // manual trigger and fixed policy version strings.
        var compile = OflRunIntentCompiler.Shared.Compile(new OflCompileRequest
        {
            Document = document,
            Context = new OflCompilationContext
            {
                RunId = snapshot.TaskRunId,
                TaskId = snapshot.TaskDefinitionId,
                TriggerSource = "manual",
                CreatedAtUtc = snapshot.CreatedAtUtc,
                EnterprisePolicyVersion = "local-enterprise-policy/1",
                DevicePolicyVersion = "elnora-device-policy/1"
            }
        });
        // Compiler issues are passed through unchanged when compilation fails or yields no run
        // intent.
        if (!compile.Succeeded || compile.RunIntent is null)
        {
            return new OflDraftValidationResult { Issues = compile.Issues };
        }
        // A compiled intent can still fail to match the task's template, which is a separate check
        // from compiling.
        var template = OflRuntimeClosure.ValidateCompiledIntent(
            snapshot,
            compile.RunIntent);
        if (!template.Succeeded)
        {
            // A template mismatch becomes a single issue whose message carries the template
            // check's code.
            return new OflDraftValidationResult
            {
                Issues =
                [
                    new OflValidationIssue
                    {
                        Code = "OFL_TEMPLATE_MISMATCH",
                        Path = "taskTemplate",
                        Message = template.Code
                    }
                ]
            };
        }
        return new OflDraftValidationResult
        {
            Succeeded = true,
            NormalizedDocument = compile.NormalizedDocument
        };
    }

    /// <summary>
    /// The snapshot is never stored: each call gets a new run id and the current UTC time, so it
    /// only carries the task into the OFL helpers.
    /// </summary>
    private static TaskRunSnapshot CreateOflAuthoringSnapshot(TaskDefinition task) => new()
    {
        TaskRunId = Guid.NewGuid(),
        TaskDefinitionId = task.Id,
        Task = task,
        CreatedAtUtc = DateTimeOffset.UtcNow
    };

    /// <summary>
    /// The table enforces schema_version 1, at most one draft per source task run through the
    /// UNIQUE column, and enabled limited to 0 or 1 with a default of 0. The index matches the
    /// ListRecordedOflDrafts ordering.
    /// </summary>
    private void ApplyOflRecordingMigration()
    {
        ApplyAdditiveMigration(
            OflRecordingMigrationVersion,
            "CREATE TABLE IF NOT EXISTS ofl_recorded_drafts(" +
            "id TEXT PRIMARY KEY," +
            "schema_version INTEGER NOT NULL CHECK(schema_version=1)," +
            "source_task_id TEXT NOT NULL," +
            "source_task_run_id TEXT NOT NULL UNIQUE," +
            "source_task_name TEXT NOT NULL," +
            "enabled INTEGER NOT NULL DEFAULT 0 CHECK(enabled IN (0,1))," +
            "document_json TEXT NOT NULL," +
            "document_hash TEXT NOT NULL," +
            "created_at_utc TEXT NOT NULL," +
            "updated_at_utc TEXT NOT NULL" +
            ");" +
            "CREATE INDEX IF NOT EXISTS idx_ofl_recorded_drafts_updated " +
            "ON ofl_recorded_drafts(updated_at_utc DESC,id);");
    }

    /// <summary>
    /// Adds lifecycle_state to the table created by ApplyOflRecordingMigration, so that table must
    /// already exist. This migration records its own version in schema_migrations.
    /// </summary>
    private void ApplyOflDraftLifecycleMigration()
    {
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                // The version check runs inside the immediate transaction. A second run commits
                // and returns without touching any columns.
                var already = _database.Query(
                    "SELECT 1 AS found FROM schema_migrations WHERE version=" +
                    OflDraftLifecycleMigrationVersion + ";");
                if (already.Count > 0)
                {
                    _database.Execute("COMMIT;");
                    return;
                }
                // The column check lets a half-applied earlier attempt continue without failing on
                // a duplicate column.
                AddColumnIfMissing(
                    "ofl_recorded_drafts",
                    "lifecycle_state",
                    "TEXT NOT NULL DEFAULT 'business-draft' " +
                    "CHECK(lifecycle_state IN ('business-draft','validated-not-authorized','reviewed-draft'))");
                // The backfill maps enabled=1 to reviewed-draft and everything else to
                // business-draft. That is exactly the pairing MapRecordedOflDraft demands when it
                // reads a row.
                _database.Execute(
                    "UPDATE ofl_recorded_drafts SET lifecycle_state=" +
                    "CASE WHEN enabled=1 THEN 'reviewed-draft' ELSE 'business-draft' END;" +
                    "INSERT INTO schema_migrations(version,applied_at_utc)" +
                    $" VALUES({OflDraftLifecycleMigrationVersion},{Q(Now())});");
                _database.Execute("COMMIT;");
            }
            catch
            {
                // Rolling back also discards the schema_migrations insert, so the migration runs
                // again next time.
                TryRollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Records at most one draft per task run. A repeat call returns the row already stored, even
    /// if the task has changed since.
    /// </summary>
    public RecordedOflDraft RecordOflDraft(Guid taskRunId)
    {
        if (taskRunId == Guid.Empty) throw new ArgumentException("TaskRun id is required.", nameof(taskRunId));
        var snapshot = GetSnapshot(taskRunId);
        // The snapshot must belong to the requested run and carry a consistent, non-empty task id.
        // Otherwise the stored source ids could point at the wrong task.
        if (snapshot.TaskRunId != taskRunId ||
            snapshot.TaskDefinitionId == Guid.Empty ||
            snapshot.Task.Id != snapshot.TaskDefinitionId)
        {
            throw new InvalidDataException("TaskRun snapshot identity does not match the recording request.");
        }
        var document = OflRuntimeClosure.CreateDraft(snapshot);
        var serialized = OflAuthoringDocumentCodec.Serialize(document);
        // Round-tripping through the codec proves the stored JSON passes the same strict parse
        // that every later read performs.
        var parsed = OflAuthoringDocumentCodec.Parse(serialized);
        if (!parsed.Succeeded || parsed.Document is null)
        {
            throw new InvalidDataException("Generated OFL draft failed strict validation.");
        }
        // The hash is taken over the exact serialized text that gets stored, and
        // MapRecordedOflDraft recomputes it the same way to detect tampering.
        var hash = SignedProtocolCanonicalJson.Sha256Json(serialized);
        var now = DateTimeOffset.UtcNow;
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                // Checking for an existing draft inside the lock and immediate transaction keeps
                // concurrent calls from racing into the UNIQUE constraint on source_task_run_id.
                var existing = QueryRecordedOflDrafts(
                    $"WHERE source_task_run_id={Q(taskRunId.ToString("D"))}")
                    .SingleOrDefault();
                if (existing is not null)
                {
                    _database.Execute("COMMIT;");
                    return existing;
                }
                var id = Guid.NewGuid();
                // A new row starts disabled in business-draft, which satisfies the
                // enabled/lifecycle pairing checked on read.
                _database.Execute(
                    "INSERT INTO ofl_recorded_drafts(" +
                    "id,schema_version,source_task_id,source_task_run_id,source_task_name," +
                    "enabled,lifecycle_state,document_json,document_hash,created_at_utc,updated_at_utc) VALUES(" +
                    $"{Q(id.ToString("D"))},{1}," +
                    $"{Q(snapshot.TaskDefinitionId.ToString("D"))},{Q(taskRunId.ToString("D"))}," +
                    $"{Q(snapshot.Task.Name)},0,{Q("business-draft")}," +
                    $"{Q(serialized)},{Q(hash)},{Q(Iso(now))},{Q(Iso(now))});");
                _database.Execute("COMMIT;");
                // Reading the row back after commit runs it through every integrity check before
                // returning it.
                return GetRecordedOflDraft(id)
                    ?? throw new InvalidDataException("Recorded OFL draft was not persisted.");
            }
            catch
            {
                TryRollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Newest updates come first, with id breaking ties. A single corrupt row makes the whole list
    /// throw.
    /// </summary>
    public IReadOnlyList<RecordedOflDraft> ListRecordedOflDrafts() =>
        QueryRecordedOflDrafts("ORDER BY updated_at_utc DESC,id");

    public RecordedOflDraft? GetRecordedOflDraft(Guid id) =>
        QueryRecordedOflDrafts($"WHERE id={Q(id.ToString("D"))}").SingleOrDefault();

    /// <summary>
    /// Only disabling is accepted: passing true throws before any database work, and enabling
    /// happens only through ReviewRecordedOflDraft.
    /// </summary>
    public RecordedOflDraft SetRecordedOflDraftEnabled(Guid id, bool enabled)
    {
        if (id == Guid.Empty) throw new ArgumentException("Recorded draft id is required.", nameof(id));
        if (enabled) throw new InvalidOperationException(
            "Recorded drafts must be validated and reviewed before enablement.");
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                // The existence check maps rows, so a row that fails integrity checks throws
                // InvalidDataException here instead of being reset.
                if (QueryRecordedOflDrafts($"WHERE id={Q(id.ToString("D"))}").Count == 0)
                    throw new InvalidOperationException("Recorded OFL draft does not exist.");
                // Disabling always resets the lifecycle to business-draft, including from
                // validated-not-authorized.
                _database.Execute(
                    $"UPDATE ofl_recorded_drafts SET enabled=0,lifecycle_state={Q("business-draft")}," +
                    $"updated_at_utc={Q(Now())} WHERE id={Q(id.ToString("D"))};");
                _database.Execute("COMMIT;");
                return GetRecordedOflDraft(id)
                    ?? throw new InvalidDataException("Recorded OFL draft was not persisted.");
            }
            catch { TryRollback(); throw; }
        }
    }

    /// <summary>
    /// Stores a validated document that stays disabled in validated-not-authorized.
    /// </summary>
    public RecordedOflDraft SaveValidatedRecordedOflDraft(Guid id, OflIntentDocument document) =>
        PersistRecordedOflDraft(
            id,
            document,
            OflDraftLifecycleState.ValidatedNotAuthorized,
            enabled: false);

    /// <summary>
    /// This is the only path that stores enabled=1, always paired with reviewed-draft.
    /// </summary>
    public RecordedOflDraft ReviewRecordedOflDraft(Guid id, OflIntentDocument document) =>
        PersistRecordedOflDraft(
            id,
            document,
            OflDraftLifecycleState.ReviewedDraft,
            enabled: true);

    /// <summary>
    /// Validation runs against the current definition of the draft's source task. If that task was
    /// deleted, ValidateOflDraft throws instead of saving.
    /// </summary>
    private RecordedOflDraft PersistRecordedOflDraft(
        Guid id,
        OflIntentDocument document,
        OflDraftLifecycleState lifecycleState,
        bool enabled)
    {
        ArgumentNullException.ThrowIfNull(document);
        var existing = GetRecordedOflDraft(id)
            ?? throw new InvalidOperationException("Recorded OFL draft does not exist.");
        var validation = ValidateOflDraft(existing.SourceTaskId, document);
        if (!validation.Succeeded || validation.NormalizedDocument is null)
        {
            // Only the first ten issue codes go into the message; for example, 12 issues give 10
            // comma-separated codes.
            var issues = string.Join(", ", validation.Issues.Take(10).Select(item => item.Code));
            throw new InvalidDataException("Recorded OFL draft validation failed: " + issues);
        }
        // The normalized document is what gets serialized and hashed, not the caller's document.
        var serialized = OflAuthoringDocumentCodec.Serialize(validation.NormalizedDocument);
        var hash = SignedProtocolCanonicalJson.Sha256Json(serialized);
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                // Existence is checked again under the lock because validation ran outside it and
                // the row may have disappeared in the meantime.
                if (QueryRecordedOflDrafts($"WHERE id={Q(id.ToString("D"))}").Count == 0)
                {
                    throw new InvalidOperationException("Recorded OFL draft does not exist.");
                }
                _database.Execute(
                    $"UPDATE ofl_recorded_drafts SET enabled={(enabled ? 1 : 0)}," +
                    $"lifecycle_state={Q(OflDraftLifecycle.Code(lifecycleState))},document_json={Q(serialized)}," +
                    $"document_hash={Q(hash)},updated_at_utc={Q(Now())} WHERE id={Q(id.ToString("D"))};");
                _database.Execute("COMMIT;");
                return GetRecordedOflDraft(id) ?? throw new InvalidDataException(
                    "Recorded OFL draft was not persisted.");
            }
            catch
            {
                TryRollback();
                throw;
            }
        }
    }

    /// <summary>
    /// The clause is appended verbatim after the FROM, so callers pass a complete WHERE or ORDER BY
    /// fragment.
    /// </summary>
    private IReadOnlyList<RecordedOflDraft> QueryRecordedOflDrafts(string clause) =>
        _database.Query(
            "SELECT id,schema_version,source_task_id,source_task_run_id,source_task_name,enabled,lifecycle_state," +
            $"document_json,document_hash,created_at_utc,updated_at_utc FROM ofl_recorded_drafts {clause};")
            .Select(MapRecordedOflDraft).ToArray();

    /// <summary>
    /// Checks run in order: schema version, hash, strict parse, then the lifecycle pairing. Any
    /// failure throws instead of skipping the row.
    /// </summary>
    private static RecordedOflDraft MapRecordedOflDraft(IReadOnlyDictionary<string, string> row)
    {
        var schemaVersion = I(row["schema_version"]);
        if (schemaVersion != 1)
        {
            throw new InvalidDataException("Recorded OFL draft schema is unsupported.");
        }
        var serialized = row["document_json"]
            ?? throw new InvalidDataException("Recorded OFL draft document is missing.");
        var hash = row["document_hash"]
            ?? throw new InvalidDataException("Recorded OFL draft hash is missing.");
        // A hash mismatch means the stored JSON no longer matches what was written.
        var expectedHash = SignedProtocolCanonicalJson.Sha256Json(serialized);
        if (!string.Equals(hash, expectedHash, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Recorded OFL draft integrity check failed.");
        }
        var parsed = OflAuthoringDocumentCodec.Parse(serialized);
        if (!parsed.Succeeded || parsed.Document is null)
        {
            throw new InvalidDataException("Recorded OFL draft failed strict validation.");
        }
        var enabled = I(row["enabled"]) != 0;
        var lifecycleState = OflDraftLifecycle.Parse(row["lifecycle_state"]);
        // Enabled must be true exactly when the state is reviewed-draft; for example, enabled=1
        // with validated-not-authorized throws.
        if (enabled != (lifecycleState == OflDraftLifecycleState.ReviewedDraft))
        {
            throw new InvalidDataException("Recorded OFL draft lifecycle and enabled state disagree.");
        }
        return new RecordedOflDraft
        {
            SchemaVersion = schemaVersion,
            Id = Guid.Parse(row["id"]),
            SourceTaskId = Guid.Parse(row["source_task_id"]),
            SourceTaskRunId = Guid.Parse(row["source_task_run_id"]),
            SourceTaskName = row["source_task_name"] ?? "",
            Enabled = enabled,
            LifecycleState = lifecycleState,
            Document = parsed.Document,
            DocumentHash = hash,
            CreatedAtUtc = ParseTime(row["created_at_utc"]),
            UpdatedAtUtc = ParseTime(row["updated_at_utc"])
        };
    }
    /// <summary>
    /// Migration 21 creates three evidence tables. Their indexes serve newest-first lookups per
    /// scope, or per matrix and environment.
    /// </summary>
    private void ApplyStabilityEvidenceMigration()
    {
        ApplyAdditiveMigration(21,
            "CREATE TABLE IF NOT EXISTS stability_metric_snapshots(" +
            "snapshot_id TEXT PRIMARY KEY,scope_key TEXT NOT NULL,window_start_utc TEXT NOT NULL,window_end_utc TEXT NOT NULL,content_hash TEXT NOT NULL,snapshot_json TEXT NOT NULL,created_at_utc TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS compatibility_qualification_attestations(" +
            "attestation_id TEXT PRIMARY KEY,matrix_id TEXT NOT NULL,environment_label TEXT NOT NULL,environment_fingerprint_id TEXT NOT NULL,product_version TEXT NOT NULL,golden_set_id TEXT NOT NULL,passed INTEGER NOT NULL,content_hash TEXT NOT NULL,attestation_json TEXT NOT NULL,finished_at_utc TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS compatibility_matrix_reports(" +
            "report_id TEXT PRIMARY KEY,matrix_id TEXT NOT NULL,passed INTEGER NOT NULL,content_hash TEXT NOT NULL,report_json TEXT NOT NULL,generated_at_utc TEXT NOT NULL);" +
            "CREATE INDEX IF NOT EXISTS idx_stability_metrics_window ON stability_metric_snapshots(scope_key,window_end_utc DESC);" +
            "CREATE INDEX IF NOT EXISTS idx_compatibility_attestation_matrix ON compatibility_qualification_attestations(matrix_id,environment_label,finished_at_utc DESC);" +
            "CREATE INDEX IF NOT EXISTS idx_compatibility_matrix_generated ON compatibility_matrix_reports(matrix_id,generated_at_utc DESC);");
    }

    /// <summary>
    /// The window is half-open on finished_at_utc, from start inclusive to end exclusive, so runs
    /// with no finish time never count. Every computed snapshot is also saved before it is
    /// returned.
    /// </summary>
    public StabilityMetricsSnapshot CreateStabilityMetricsSnapshot(DateTimeOffset windowStartUtc,DateTimeOffset windowEndUtc,DateTimeOffset generatedAtUtc,string scopeKey="local")
    {
        var start=Iso(windowStartUtc);var end=Iso(windowEndUtc); var runRows=_database.Query("SELECT id,status,started_at_utc,finished_at_utc,attempt_number FROM task_runs WHERE finished_at_utc>="+Q(start)+" AND finished_at_utc<"+Q(end)+" ORDER BY finished_at_utc,id;"); var ids=runRows.Select(row=>Guid.Parse(row["id"])).ToArray();
        // An empty window still yields a snapshot calculated with no facts, and that snapshot is
        // saved too.
        if(ids.Length==0){var empty=StabilityMetricsPolicy.Calculate(new StabilityMetricsInput{ScopeKey=scopeKey,WindowStartUtc=windowStartUtc,WindowEndUtc=windowEndUtc,GeneratedAtUtc=generatedAtUtc});SaveStabilityMetricsSnapshot(empty);return empty;}
        // One id list feeds every IN query. A run counts as human-reviewed when any
        // needs_review_resolutions row references it.
        var list=SqlGuidList(ids); var reviewedRuns=_database.Query("SELECT task_run_id FROM needs_review_resolutions WHERE task_run_id IN ("+list+");").Select(row=>Guid.Parse(row["task_run_id"])).ToHashSet();var environmentByRun=LoadMetricEnvironments(list);
        // Actions are ordered by run and invocation index, so each run's group keeps its
        // invocation order.
        var actionRows=_database.Query("SELECT action_id,task_run_id,status FROM external_actions WHERE task_run_id IN ("+list+") ORDER BY task_run_id,invocation_index;");
        // Grouping by run supplies the per-run action flags below; runs with no actions have no
        // dictionary entry.
        var actionsByRun=actionRows.GroupBy(row=>Guid.Parse(row["task_run_id"])).ToDictionary(group=>group.Key,group=>(IReadOnlyList<IReadOnlyDictionary<string,string>>)group.ToArray());
        var attemptCounts=LoadExternalActionAttemptCounts(list);
        // An action missing from the attempt counts gets the default (0, 0) tuple.
        var actions=actionRows.Select(row=>{var actionId=row["action_id"];var (attempts,successes)=attemptCounts.GetValueOrDefault(actionId);return new StabilityExternalActionFact{ActionId=actionId,Status=(ExternalActionExecutionStatus)I(row["status"]),AttemptCount=attempts,SucceededReceiptCount=successes};}).ToArray();
        // Attempt numbers are clamped to at least 0, and runs without an environment get
        // "env-unbound". AllExternalActionsSucceeded is true for a run with no actions, so it only
        // means something alongside HasExternalActions.
        var runs=runRows.Select(row=>{var runId=Guid.Parse(row["id"]);var rowActions=actionsByRun.GetValueOrDefault(runId)??Array.Empty<IReadOnlyDictionary<string,string>>();return new StabilityRunFact{RunId=runId,Status=(TaskRunStatus)I(row["status"]),StartedAtUtc=ParseNullableTime(row["started_at_utc"]),FinishedAtUtc=ParseTime(row["finished_at_utc"]),AttemptCount=Math.Max(0,I(row["attempt_number"])),HumanReviewRecorded=reviewedRuns.Contains(runId),EnvironmentFingerprintId=environmentByRun.GetValueOrDefault(runId)??"env-unbound",HasExternalActions=rowActions.Count>0,AllExternalActionsSucceeded=rowActions.All(action=>I(action["status"])==(int)ExternalActionExecutionStatus.Succeeded)};}).ToArray();
        var terminations=LoadTerminationFacts(list);
        // Saving re-verifies the calculated digest, so a snapshot that fails
        // StabilityMetricsPolicy.Verify throws here after it has been computed.
        var snapshot=StabilityMetricsPolicy.Calculate(new StabilityMetricsInput{ScopeKey=scopeKey,WindowStartUtc=windowStartUtc,WindowEndUtc=windowEndUtc,GeneratedAtUtc=generatedAtUtc,Runs=runs,ExternalActions=actions,Terminations=terminations});SaveStabilityMetricsSnapshot(snapshot);return snapshot;
    }

    public void SaveStabilityMetricsSnapshot(StabilityMetricsSnapshot snapshot)
    {
        // An unverifiable snapshot is rejected before anything is written.
        ArgumentNullException.ThrowIfNull(snapshot);if(!StabilityMetricsPolicy.Verify(snapshot))throw new InvalidDataException("Stability metrics snapshot digest is invalid.");
        // The row's id and content hash go to SaveImmutableEvidence, and created_at_utc stores the
        // snapshot's GeneratedAtUtc rather than the insert time.
        SaveImmutableEvidence("stability_metric_snapshots","snapshot_id",snapshot.SnapshotId,snapshot.ContentHash,"INSERT INTO stability_metric_snapshots(snapshot_id,scope_key,window_start_utc,window_end_utc,content_hash,snapshot_json,created_at_utc) VALUES("+Q(snapshot.SnapshotId)+","+Q(snapshot.ScopeKey)+","+Q(Iso(snapshot.WindowStartUtc))+","+Q(Iso(snapshot.WindowEndUtc))+","+Q(snapshot.ContentHash)+","+Q(ElnoRaJson.Serialize(snapshot))+","+Q(Iso(snapshot.GeneratedAtUtc))+");");
    }

    /// <summary>
    /// The limit is clamped to 1..3650, so 0 becomes 1 and 5000 becomes 3650. Each row is
    /// deserialized and checked against its stored id and hash, newest window end first.
    /// </summary>
    public IReadOnlyList<StabilityMetricsSnapshot> ListStabilityMetricsSnapshots(int limit=30)=>_database.Query("SELECT snapshot_id,content_hash,snapshot_json FROM stability_metric_snapshots ORDER BY window_end_utc DESC,created_at_utc DESC LIMIT "+Math.Clamp(limit,1,3650)+";").Select(row=>VerifyMetricsSnapshot(ElnoRaJson.Deserialize<StabilityMetricsSnapshot>(row["snapshot_json"]),row["snapshot_id"],row["content_hash"])).ToArray();
}
