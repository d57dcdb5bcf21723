/*
 * Opens a SQLite database through NativeSqliteConnection and brings its schema up to the latest
 * recorded migration version. The constructor opens one connection that every method of the
 * partial class shares. Initialize first makes sure the schema_migrations ledger exists and checks
 * which versions it already holds. If an existing database lacks any of them, it takes a backup,
 * then runs a baseline script that creates the core tables and records the early versions. After
 * that it calls each versioned migration in ascending order, and explicit transactions such as the
 * fencing migration are serialized on _transactionGate.
 */
using System;
using System.Text.Json;
using System.Security.Cryptography;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Licensing;
using Native = ElnoRa.Infrastructure.NativeSqliteConnection;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    private const int CapabilityCatalogCacheLimit = 64;

    /// <summary>
    /// Set once in the constructor after paths.EnsureCreated has run, and kept for the repository's
    /// lifetime.
    /// </summary>
    private readonly ElnoRaPaths _paths;
    /// <summary>
    /// The single connection used by every query and transaction in this class; SQLite transactions
    /// belong to a connection, so concurrent callers must not interleave BEGIN and COMMIT on it.
    /// </summary>
    private readonly Native _database;
    /// <summary>
    /// These public constants match the version literals that Initialize checks for (23 to 29) and
    /// the schema_migrations rows those migrations record, so a changed number must be changed in
    /// both places.
    /// </summary>
    public const int OflRecordingMigrationVersion = 28;
    public const int OflDraftLifecycleMigrationVersion = 29;

    public const int SignedJobMigrationVersion = 25;
    public const int SignedResultMigrationVersion = 26;
    public const int SignedResultPortableImportMigrationVersion = 27;
    public const int SignedTaskBindingAuthorizationMigrationVersion = 24;
    public const int SignedTaskPackageMigrationVersion = 23;
    /// <summary>
    /// Held around every explicit BEGIN...COMMIT on _database so two threads cannot start a
    /// transaction on the shared connection at once, which SQLite rejects as a nested transaction.
    /// </summary>
    private readonly object _transactionGate = new();
    /// <summary>
    /// A separate lock object from _transactionGate, so code holding one does not block code that
    /// locks only the other.
    /// </summary>
    private readonly object _capabilityCatalogCacheGate = new();

    /// <summary>
    /// Opening the connection creates no tables; the schema exists only after Initialize has run.
    /// </summary>
    public ElnoRaRepository(ElnoRaPaths paths)
    {
        paths.EnsureCreated();
        _paths = paths;
        _database = new Native(paths.DatabasePath);
    }

    /// <summary>
    /// Call once after construction and before any other repository method relies on the schema;
    /// each step is guarded by IF NOT EXISTS, INSERT OR IGNORE or a version check so it can rerun
    /// on every start.
    /// </summary>
    public void Initialize()
    {
        // Creating the ledger first lets the checks below run on a brand-new file, where they
        // simply find no rows. foreign_keys and busy_timeout are per-connection settings in
        // SQLite, so they are set before any query; journal_mode=WAL is stored in the database
        // file itself.
        _database.Execute("""
PRAGMA foreign_keys=ON;
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=5000;
PRAGMA secure_delete=ON;
CREATE TABLE IF NOT EXISTS schema_migrations(
    version INTEGER PRIMARY KEY,
    applied_at_utc TEXT NOT NULL
);
""");
        // True when the ledger holds at least one row, meaning an earlier Initialize recorded
        // migrations; a newly created file has an empty ledger and yields false, so it is never
        // backed up.
        var databaseExisted = _database.Query(
                "SELECT 1 AS found FROM schema_migrations LIMIT 1;")
            .Count > 0;
        // Each following query checks for one specific version, from 3 through 29; versions 1 and
        // 2 are not checked because the baseline script records them together with the tables they
        // cover.
        var recoveryTablesReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=3;")
            .Count > 0;
        var attemptColumnsReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=4;")
            .Count > 0;
        var eventLogReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=5;")
            .Count > 0;
        var artifactCatalogReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=6;")
            .Count > 0;
        var workflowTreesReady =
            _database.Query("SELECT 1 AS found FROM schema_migrations WHERE version=7;")
                .Count > 0;
        var workflowResultsReady =
            _database.Query("SELECT 1 AS found FROM schema_migrations WHERE version=8;")
                .Count > 0;
        var macroLibraryCompatibilityReady =
            _database.Query("SELECT 1 AS found FROM schema_migrations WHERE version=9;")
                .Count > 0;
        var macroLibraryVersionControlReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=10;")
            .Count > 0;
        var migrationElevenReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=11;")
            .Count > 0;
        var drareriaSnapshotsReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=12;")
            .Count > 0;
        var drareriaDecisionRecordsReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=13;")
            .Count > 0;
        var drareriaControlReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=14;")
            .Count > 0;
        var drareriaRecoveryCommandsReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=15;")
            .Count > 0;
        var drareriaStageFiveReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=16;")
            .Count > 0;
        var drareriaExecutionPlanReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=17;")
            .Count > 0;
        var drareriaModelGovernanceReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=18;")
            .Count > 0;
        var attemptFencingReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=19;")
            .Count > 0;
        var externalActionReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=20;")
            .Count > 0;
        var stabilityEvidenceReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=21;")
            .Count > 0;
        var remoteWorkerReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=22;")
            .Count > 0;
        var signedTaskPackageReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=23;")
            .Count > 0;
        var signedTaskBindingAuthorizationReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=24;")
            .Count > 0;
        var signedJobReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=25;")
            .Count > 0;
        var signedResultReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=26;")
            .Count > 0;
        var signedResultPortableImportReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=27;")
            .Count > 0;
        var oflRecordingReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=28;")
            .Count > 0;
        var oflDraftLifecycleReady = _database.Query(
                "SELECT 1 AS found FROM schema_migrations WHERE version=29;")
            .Count > 0;

        // A backup is taken only for a database that already has a ledger yet lacks at least one
        // of versions 3 to 29, and it happens before any DDL below can alter the file. For
        // example, a ledger holding 1 through 18 leaves attemptFencingReady false and triggers the
        // backup, while a ledger holding every version up to 29 skips it.
        if (databaseExisted &&
            (!recoveryTablesReady ||
             !attemptColumnsReady ||
             !eventLogReady ||
             !artifactCatalogReady ||
             !workflowTreesReady ||
             !workflowResultsReady ||
             !macroLibraryCompatibilityReady ||
             !macroLibraryVersionControlReady ||
             !migrationElevenReady ||
             !drareriaSnapshotsReady ||
             !drareriaDecisionRecordsReady ||
             !drareriaControlReady ||
             !drareriaRecoveryCommandsReady ||
             !drareriaStageFiveReady ||
             !drareriaExecutionPlanReady ||
             !drareriaModelGovernanceReady ||
             !attemptFencingReady ||
             !externalActionReady ||
             !stabilityEvidenceReady ||
             !remoteWorkerReady ||
             !signedTaskPackageReady ||
             !signedTaskBindingAuthorizationReady ||
             !signedJobReady ||
             !signedResultReady ||
             !signedResultPortableImportReady ||
             !oflRecordingReady ||
             !oflDraftLifecycleReady))
        {
            CreateDatabaseBackup();
        }

        _database.Execute("""
PRAGMA foreign_keys=ON;
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=5000;
PRAGMA secure_delete=ON;
CREATE TABLE IF NOT EXISTS schema_migrations(
    version INTEGER PRIMARY KEY,
    applied_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS task_definitions(
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    engine INTEGER NOT NULL,
    enabled INTEGER NOT NULL,
    version INTEGER NOT NULL,
    json TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS task_inputs(
    task_definition_id TEXT NOT NULL,
    ordinal INTEGER NOT NULL,
    path TEXT NOT NULL,
    PRIMARY KEY(task_definition_id, ordinal),
    FOREIGN KEY(task_definition_id) REFERENCES task_definitions(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS workflows(
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    enabled INTEGER NOT NULL,
    json TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS workflow_steps(
    id TEXT PRIMARY KEY,
    workflow_id TEXT NOT NULL,
    task_definition_id TEXT NOT NULL,
    step_kind INTEGER NOT NULL DEFAULT 0,
    subworkflow_definition_id TEXT NULL,
    step_order INTEGER NOT NULL,
    json TEXT NOT NULL,
    FOREIGN KEY(workflow_id) REFERENCES workflows(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS schedules(
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    enabled INTEGER NOT NULL,
    next_fire_utc TEXT NULL,
    json TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS schedule_fires(
    schedule_id TEXT NOT NULL,
    scheduled_fire_time_utc TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    PRIMARY KEY(schedule_id, scheduled_fire_time_utc)
);
CREATE TABLE IF NOT EXISTS workflow_runs(
    id TEXT PRIMARY KEY,
    workflow_definition_id TEXT NOT NULL,
    schedule_id TEXT NULL,
    status TEXT NOT NULL,
    snapshot_json TEXT NOT NULL,
    summary_json TEXT NOT NULL DEFAULT '{}',
    result_path TEXT NOT NULL DEFAULT '',
    root_run_id TEXT NULL,
    parent_workflow_run_id TEXT NULL,
    parent_step_run_id TEXT NULL,
    depth INTEGER NOT NULL DEFAULT 0,
    row_version INTEGER NOT NULL DEFAULT 0,
    created_at_utc TEXT NOT NULL,
    finished_at_utc TEXT NULL
);
CREATE TABLE IF NOT EXISTS task_runs(
    id TEXT PRIMARY KEY,
    workflow_run_id TEXT NULL,
    workflow_step_id TEXT NULL,
    schedule_id TEXT NULL,
    task_name TEXT NOT NULL,
    engine INTEGER NOT NULL,
    status INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL,
    started_at_utc TEXT NULL,
    finished_at_utc TEXT NULL,
    attempt_number INTEGER NOT NULL DEFAULT 0,
    available_at_utc TEXT NOT NULL,
    snapshot_json TEXT NOT NULL,
    error_code TEXT NULL,
    error_message TEXT NULL,
    row_version INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS task_run_snapshots(
    task_run_id TEXT PRIMARY KEY,
    snapshot_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS cancellation_requests(
    task_run_id TEXT PRIMARY KEY,
    workflow_run_id TEXT NULL,
    requested_at_utc TEXT NOT NULL,
    reason TEXT NOT NULL,
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS needs_review_resolutions(
    task_run_id TEXT PRIMARY KEY,
    resolution INTEGER NOT NULL,
    note TEXT NOT NULL,
    resolved_by TEXT NOT NULL,
    resolved_at_utc TEXT NOT NULL,
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS task_artifacts(
    id TEXT PRIMARY KEY,
    task_run_id TEXT NOT NULL,
    attempt_id TEXT NOT NULL,
    relative_path TEXT NOT NULL,
    staged_path TEXT NOT NULL,
    committed_path TEXT NOT NULL,
    size_bytes INTEGER NOT NULL,
    sha256 TEXT NOT NULL,
    status INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL,
    committed_at_utc TEXT NOT NULL,
    UNIQUE(task_run_id, committed_path),
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS task_attempts(
    id TEXT PRIMARY KEY,
    fence_token TEXT NOT NULL DEFAULT '',
    task_run_id TEXT NOT NULL,
    attempt_number INTEGER NOT NULL,
    worker_pid INTEGER NOT NULL,
    worker_start_ticks INTEGER NOT NULL,
    office_pid INTEGER NULL,
    office_start_ticks INTEGER NULL,
    started_at_utc TEXT NOT NULL,
    last_heartbeat_at_utc TEXT NULL,
    runtime_directory TEXT NOT NULL,
    UNIQUE(task_run_id, attempt_number)
);
CREATE TABLE IF NOT EXISTS external_actions(
    action_id TEXT PRIMARY KEY,
    task_run_id TEXT NOT NULL,
    invocation_index INTEGER NOT NULL,
    invocation_total INTEGER NOT NULL,
    plugin_id TEXT NOT NULL,
    plugin_version TEXT NOT NULL,
    plugin_action_id TEXT NOT NULL,
    operation_type INTEGER NOT NULL,
    idempotency_key TEXT NOT NULL UNIQUE,
    request_hash TEXT NOT NULL,
    status INTEGER NOT NULL,
    latest_attempt_id TEXT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    UNIQUE(task_run_id, invocation_index),
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS external_action_attempts(
    action_id TEXT NOT NULL,
    task_run_id TEXT NOT NULL,
    attempt_id TEXT NOT NULL,
    fence_token TEXT NOT NULL,
    status INTEGER NOT NULL,
    process_id INTEGER NULL,
    process_start_ticks INTEGER NULL,
    result_code TEXT NOT NULL,
    result_message TEXT NOT NULL,
    external_reference TEXT NOT NULL,
    evidence_digest TEXT NOT NULL,
    prepared_at_utc TEXT NOT NULL,
    started_at_utc TEXT NULL,
    completed_at_utc TEXT NULL,
    PRIMARY KEY(action_id, attempt_id),
    FOREIGN KEY(action_id) REFERENCES external_actions(action_id)
        ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS task_events(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp_utc TEXT NOT NULL,
    level INTEGER NOT NULL,
    event_code TEXT NOT NULL,
    workflow_run_id TEXT NULL,
    task_run_id TEXT NULL,
    attempt_id TEXT NULL,
    task_name TEXT NOT NULL,
    engine TEXT NOT NULL,
    json TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS resource_locks(
    resource_key TEXT PRIMARY KEY,
    task_run_id TEXT NOT NULL,
    attempt_id TEXT NOT NULL DEFAULT '',
    fence_token TEXT NOT NULL DEFAULT '',
    lease_expires_utc TEXT NOT NULL,
    acquired_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS engine_capabilities(
    engine_name TEXT PRIMARY KEY,
    checked_at_utc TEXT NOT NULL,
    json TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS app_settings(
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS vba_modules(
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL COLLATE NOCASE UNIQUE,
    code_name TEXT NOT NULL COLLATE NOCASE UNIQUE,
    description TEXT NOT NULL,
    current_version INTEGER NOT NULL,
    is_archived INTEGER NOT NULL DEFAULT 0,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS vba_module_versions(
    module_id TEXT NOT NULL,
    version INTEGER NOT NULL,
    source_code TEXT NOT NULL,
    sha256 TEXT NOT NULL,
    change_note TEXT NOT NULL,
    target_platform INTEGER NOT NULL DEFAULT 0,
    supported_engines INTEGER NOT NULL DEFAULT 3,
    minimum_host_version TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    PRIMARY KEY(module_id, version),
    FOREIGN KEY(module_id) REFERENCES vba_modules(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS wps_js_libraries(
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL COLLATE NOCASE UNIQUE,
    description TEXT NOT NULL,
    current_version INTEGER NOT NULL,
    is_archived INTEGER NOT NULL DEFAULT 0,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS wps_js_library_versions(
    library_id TEXT NOT NULL,
    version INTEGER NOT NULL,
    source_code TEXT NOT NULL,
    source_sha256 TEXT NOT NULL,
    macro_workbook_path TEXT NOT NULL,
    macro_workbook_sha256 TEXT NOT NULL,
    change_note TEXT NOT NULL,
    target_platform INTEGER NOT NULL DEFAULT 0,
    minimum_wps_version TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    PRIMARY KEY(library_id, version),
    FOREIGN KEY(library_id) REFERENCES wps_js_libraries(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS plugins(
    id TEXT NOT NULL COLLATE NOCASE,
    version TEXT NOT NULL,
    name TEXT NOT NULL,
    enabled INTEGER NOT NULL,
    validation_status INTEGER NOT NULL,
    install_path TEXT NOT NULL,
    manifest_hash TEXT NOT NULL,
    json TEXT NOT NULL,
    installed_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY(id, version)
);
CREATE INDEX IF NOT EXISTS idx_task_runs_status_available
    ON task_runs(status, available_at_utc);
CREATE INDEX IF NOT EXISTS idx_task_events_run_time
    ON task_events(task_run_id, timestamp_utc DESC);
CREATE INDEX IF NOT EXISTS idx_external_actions_run_status
    ON external_actions(task_run_id, status, invocation_index);
CREATE INDEX IF NOT EXISTS idx_external_action_attempts_attempt
    ON external_action_attempts(task_run_id, attempt_id, status);
CREATE INDEX IF NOT EXISTS idx_cancellation_requests_workflow
    ON cancellation_requests(workflow_run_id, requested_at_utc);
CREATE INDEX IF NOT EXISTS idx_task_artifacts_run
    ON task_artifacts(task_run_id, committed_at_utc);
CREATE INDEX IF NOT EXISTS idx_vba_module_versions_created
    ON vba_module_versions(module_id, version DESC);
CREATE INDEX IF NOT EXISTS idx_wps_js_library_versions_created
    ON wps_js_library_versions(library_id, version DESC);
CREATE INDEX IF NOT EXISTS idx_plugins_id_enabled
    ON plugins(id, enabled, validation_status);
INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc)
    VALUES(1, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc)
    VALUES(2, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc)
    VALUES(3, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc)
    VALUES(4, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc)
    VALUES(5, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc)
    VALUES(6, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc)
    VALUES(10, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
""");
        // These calls follow the ascending order of the version flags checked above, from 7 up to
        // 29, so each script runs against the tables and columns left by the ones before it.
        ApplyWorkflowTreeMigration();
        ApplyWorkflowResultMigration();
        ApplyMacroLibraryCompatibilityMigration();
        ApplyDrareriaSnapshotMigration();
        ApplyDrareriaDecisionMigration();
        ApplyDrareriaControlMigration();
        ApplyDrareriaRecoveryCommandMigration();
        ApplyDrareriaStageFiveMigration();
        ApplyDrareriaExecutionPlanMigration();
        ApplyDrareriaModelGovernanceMigration();
        ApplyAttemptFencingMigration();
        ApplyExternalActionMigration();
        ApplyStabilityEvidenceMigration();
        ApplyRemoteWorkerMigration();
        ApplySignedTaskPackageMigration();
        ApplySignedTaskBindingAuthorizationMigration();
        ApplySignedJobMigration();
        ApplySignedResultMigration();
        ApplyOflRecordingMigration();
        ApplyOflDraftLifecycleMigration();
    }

    /// <summary>
    /// Records version 20 for the external action tables that track each plugin invocation of a
    /// task run and each attempt at it.
    /// </summary>
    private void ApplyExternalActionMigration()
    {
        // By the time this runs, the baseline script has already created both tables and both
        // indexes on every database. The IF NOT EXISTS clauses are what let this script succeed,
        // so its definitions must stay identical to the baseline's; a differing definition here
        // would be silently skipped wherever the table already exists.
        ApplyAdditiveMigration(
            20,
            """
CREATE TABLE IF NOT EXISTS external_actions(
    action_id TEXT PRIMARY KEY,
    task_run_id TEXT NOT NULL,
    invocation_index INTEGER NOT NULL,
    invocation_total INTEGER NOT NULL,
    plugin_id TEXT NOT NULL,
    plugin_version TEXT NOT NULL,
    plugin_action_id TEXT NOT NULL,
    operation_type INTEGER NOT NULL,
    idempotency_key TEXT NOT NULL UNIQUE,
    request_hash TEXT NOT NULL,
    status INTEGER NOT NULL,
    latest_attempt_id TEXT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    UNIQUE(task_run_id, invocation_index),
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS external_action_attempts(
    action_id TEXT NOT NULL,
    task_run_id TEXT NOT NULL,
    attempt_id TEXT NOT NULL,
    fence_token TEXT NOT NULL,
    status INTEGER NOT NULL,
    process_id INTEGER NULL,
    process_start_ticks INTEGER NULL,
    result_code TEXT NOT NULL,
    result_message TEXT NOT NULL,
    external_reference TEXT NOT NULL,
    evidence_digest TEXT NOT NULL,
    prepared_at_utc TEXT NOT NULL,
    started_at_utc TEXT NULL,
    completed_at_utc TEXT NULL,
    PRIMARY KEY(action_id, attempt_id),
    FOREIGN KEY(action_id) REFERENCES external_actions(action_id)
        ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_external_actions_run_status
    ON external_actions(task_run_id, status, invocation_index);
CREATE INDEX IF NOT EXISTS idx_external_action_attempts_attempt
    ON external_action_attempts(task_run_id, attempt_id, status);
""");
    }

    private void ApplyAttemptFencingMigration()
    {
        // Historical rows receive a fence derived from their existing authority.
        // New schema version 19 becomes authoritative only after this succeeds.
        lock (_transactionGate)
        {
            // BEGIN IMMEDIATE takes SQLite's write lock at the start. No other connection can
            // write between the version check and the backfill, and two processes cannot both find
            // version 19 missing and both apply it.
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                // The version is checked again inside the transaction rather than trusting the
                // flag read earlier in Initialize. COMMIT then ends the otherwise empty
                // transaction and releases the write lock before returning.
                if (_database.Query(
                        "SELECT 1 AS found FROM schema_migrations WHERE version=19;")
                    .Count > 0)
                {
                    _database.Execute("COMMIT;");
                    return;
                }

                // The baseline script already gives newly created tables these columns, which
                // makes each addition conditional. The empty-string default marks rows that the
                // backfill below still has to fill.
                AddColumnIfMissing(
                    "task_attempts",
                    "fence_token",
                    "TEXT NOT NULL DEFAULT ''");
                AddColumnIfMissing(
                    "resource_locks",
                    "attempt_id",
                    "TEXT NOT NULL DEFAULT ''");
                AddColumnIfMissing(
                    "resource_locks",
                    "fence_token",
                    "TEXT NOT NULL DEFAULT ''");
                // The order of these statements matters. Attempts get their fence first (their own
                // id), then each lock gets the id of its run's highest-numbered attempt, and only
                // then is the fence copied through that attempt_id. For example, a lock on run R
                // with attempts A1 (number 1) and A2 (number 2) ends with attempt_id A2 and
                // fence_token A2. A lock whose run has no attempt keeps '' in both columns through
                // COALESCE. The ledger row and COMMIT sit in the same script, so version 19 is
                // recorded only if every earlier statement succeeded.
                _database.Execute("""
UPDATE task_attempts SET fence_token=id WHERE fence_token='';
UPDATE resource_locks
   SET attempt_id=COALESCE((
         SELECT attempt.id FROM task_attempts AS attempt
          WHERE attempt.task_run_id=resource_locks.task_run_id
          ORDER BY attempt.attempt_number DESC LIMIT 1), '')
 WHERE attempt_id='';
UPDATE resource_locks
   SET fence_token=COALESCE((
         SELECT attempt.fence_token FROM task_attempts AS attempt
          WHERE attempt.id=resource_locks.attempt_id), '')
 WHERE fence_token='';
CREATE INDEX IF NOT EXISTS
    idx_resource_locks_attempt_fence ON resource_locks(
        task_run_id,attempt_id,fence_token);
INSERT INTO schema_migrations(version,applied_at_utc)
    VALUES(19,strftime('%Y-%m-%dT%H:%M:%fZ','now'));
COMMIT;
""");
                return;
            }
            catch
            {
                // A failure anywhere before COMMIT undoes the added columns and any partial
                // backfill and leaves no version 19 row, so the next Initialize retries the whole
                // migration; rethrowing lets the caller see the original exception.
                TryRollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Version 12 adds run snapshots: a run-level intent snapshot and per-attempt bound snapshots
    /// linked to it by intent_hash.
    /// </summary>
    private void ApplyDrareriaSnapshotMigration()
    {
        // run_id alone is the key of the intent table, so a run has at most one intent snapshot,
        // while bound snapshots allow one row per run and attempt. Both cascade away when their
        // task_runs row is deleted. The separate attempt_id index exists because the composite
        // primary key leads with run_id and cannot serve lookups by attempt alone.
        ApplyAdditiveMigration(
            12,
            """
CREATE TABLE IF NOT EXISTS drareria_run_intent_snapshots(
    run_id TEXT PRIMARY KEY,
    schema_version INTEGER NOT NULL,
    content_hash TEXT NOT NULL,
    snapshot_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    FOREIGN KEY(run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS drareria_bound_run_snapshots(
    run_id TEXT NOT NULL,
    attempt_id TEXT NOT NULL,
    schema_version INTEGER NOT NULL,
    intent_hash TEXT NOT NULL,
    content_hash TEXT NOT NULL,
    snapshot_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    PRIMARY KEY(run_id,attempt_id),
    FOREIGN KEY(run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_drareria_bound_attempt
    ON drareria_bound_run_snapshots(attempt_id);
""");
    }

    /// <summary>
    /// Version 13 adds model snapshots, routing decision records and per-route admission results.
    /// </summary>
    private void ApplyDrareriaDecisionMigration()
    {
        // Model snapshots are keyed by model_id alone, so storing a new model_version for the same
        // id needs a different key rather than a second row. Each admission result belongs to one
        // decision and one route, and deleting either the decision or the task run removes it
        // through its two cascading foreign keys.
        ApplyAdditiveMigration(
            13,
            """
CREATE TABLE IF NOT EXISTS drareria_model_snapshots(
    model_id TEXT PRIMARY KEY,
    model_version TEXT NOT NULL,
    content_hash TEXT NOT NULL,
    evidence_cutoff_utc TEXT NOT NULL,
    snapshot_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS drareria_decision_records(
    decision_id TEXT PRIMARY KEY,
    run_id TEXT NOT NULL,
    attempt_id TEXT NOT NULL,
    mode INTEGER NOT NULL,
    actual_route_id TEXT NOT NULL,
    recommended_route_id TEXT NOT NULL,
    intent_hash TEXT NOT NULL,
    bound_hash TEXT NOT NULL,
    model_hash TEXT NOT NULL,
    content_hash TEXT NOT NULL,
    decision_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    FOREIGN KEY(run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS drareria_admission_results(
    decision_id TEXT NOT NULL,
    run_id TEXT NOT NULL,
    attempt_id TEXT NOT NULL,
    route_id TEXT NOT NULL,
    admitted INTEGER NOT NULL,
    content_hash TEXT NOT NULL,
    result_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    PRIMARY KEY(decision_id,route_id),
    FOREIGN KEY(decision_id) REFERENCES drareria_decision_records(decision_id)
        ON DELETE CASCADE,
    FOREIGN KEY(run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_drareria_decisions_run_attempt
    ON drareria_decision_records(run_id,attempt_id,created_at_utc);
CREATE INDEX IF NOT EXISTS idx_drareria_admissions_run_attempt
    ON drareria_admission_results(run_id,attempt_id);
""");
    }

    /// <summary>
    /// Version 14 adds artifact receipts, recovery actions and circuit state.
    /// </summary>
    private void ApplyDrareriaControlMigration()
    {
        // The UNIQUE(task_run_id,attempt_id) constraint allows one artifact receipt per attempt,
        // so a second commit for the same attempt fails instead of adding a row. drareria_circuits
        // has no foreign key to task_runs, so circuit state is keyed only by circuit_key and
        // survives the deletion of any run.
        ApplyAdditiveMigration(
            14,
            """
CREATE TABLE IF NOT EXISTS artifact_receipts(
    receipt_id TEXT PRIMARY KEY,
    task_run_id TEXT NOT NULL,
    attempt_id TEXT NOT NULL,
    receipt_digest TEXT NOT NULL,
    receipt_json TEXT NOT NULL,
    committed_at_utc TEXT NOT NULL,
    UNIQUE(task_run_id,attempt_id),
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS drareria_recovery_actions(
    action_id TEXT PRIMARY KEY,
    task_run_id TEXT NOT NULL,
    attempt_id TEXT NOT NULL,
    action_type INTEGER NOT NULL,
    status TEXT NOT NULL,
    content_hash TEXT NOT NULL,
    action_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    completed_at_utc TEXT NULL,
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS drareria_circuits(
    circuit_key TEXT PRIMARY KEY,
    state TEXT NOT NULL,
    consecutive_failures INTEGER NOT NULL,
    content_hash TEXT NOT NULL,
    circuit_json TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_artifact_receipts_run
    ON artifact_receipts(task_run_id,attempt_id);
CREATE INDEX IF NOT EXISTS idx_drareria_recovery_run_attempt
    ON drareria_recovery_actions(task_run_id,attempt_id,created_at_utc);
""");
    }

    /// <summary>
    /// Version 15 adds recovery commands, each carrying a state, a revision counter and a content
    /// hash.
    /// </summary>
    private void ApplyDrareriaRecoveryCommandMigration()
    {
        // UNIQUE(task_run_id,target_attempt_number) allows at most one command per run for each
        // target attempt number. For example, a second command aimed at attempt 3 of the same run
        // fails with a constraint error rather than creating a duplicate, and the index supports
        // lookups by run and state.
        ApplyAdditiveMigration(
            15,
            """
CREATE TABLE IF NOT EXISTS drareria_recovery_commands(
    command_id TEXT PRIMARY KEY,
    task_run_id TEXT NOT NULL,
    source_attempt_id TEXT NOT NULL,
    target_attempt_number INTEGER NOT NULL,
    state TEXT NOT NULL,
    revision INTEGER NOT NULL,
    content_hash TEXT NOT NULL,
    command_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    UNIQUE(task_run_id,target_attempt_number),
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_drareria_recovery_commands_run_state
    ON drareria_recovery_commands(task_run_id,state,target_attempt_number);
""");
    }
}
