/*
 * Brings the SQLite schema forward through numbered migrations, each recorded as a row in
 * schema_migrations so that a version already present is skipped. Every migration takes the
 * _transactionGate lock, opens a BEGIN IMMEDIATE transaction and looks up its version; if found it
 * commits at once and returns, otherwise it applies its changes, inserts its version row and
 * commits, and any exception calls TryRollback and is rethrown. Purely additive schema changes
 * share ApplyAdditiveMigration, while column additions go through AddColumnIfMissing so a column
 * that already exists is left alone. The workflow-tree migration also backfills step runs for
 * historical workflow runs and checks the resulting hierarchy before recording versions 7 and 8.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// Version 16 adds storage for implementation registrations, engine equivalence certificates
    /// and per-decision candidate route snapshots. Each table keeps the full JSON body next to a
    /// content_hash and a few extracted key columns that are used for indexing. The snapshot
    /// table's composite primary key allows one snapshot per route within a decision, and its
    /// cascading foreign key means deleting a decision record also deletes that decision's
    /// snapshots.
    /// </summary>
    private void ApplyDrareriaStageFiveMigration()
    {
        // The registration index starts with capability_id and action_id, so it serves lookups by
        // capability and action that may narrow further by engine and implementation. The
        // certificate index ends with expires_at_utc, so it serves expiry-range filters within one
        // source/target digest pair. Each statement in the script ends with a semicolon, which
        // ApplyAdditiveMigration needs because it appends its own statements directly after the
        // script.
        ApplyAdditiveMigration(
            16,
            """
                      CREATE TABLE IF NOT EXISTS drareria_implementation_registrations(
                          registration_id TEXT PRIMARY KEY,
                          implementation_id TEXT NOT NULL,
                          implementation_version TEXT NOT NULL,
                          engine TEXT NOT NULL,
                          capability_id TEXT NOT NULL,
                          action_id TEXT NOT NULL,
                          content_hash TEXT NOT NULL,
                          registration_json TEXT NOT NULL,
                          verified_at_utc TEXT NOT NULL
                      );
                      CREATE TABLE IF NOT EXISTS drareria_engine_equivalence_certificates(
                          certificate_id TEXT PRIMARY KEY,
                          certificate_version INTEGER NOT NULL,
                          source_registration_digest TEXT NOT NULL,
                          target_registration_digest TEXT NOT NULL,
                          issuer TEXT NOT NULL,
                          key_id TEXT NOT NULL,
                          content_hash TEXT NOT NULL,
                          certificate_json TEXT NOT NULL,
                          issued_at_utc TEXT NOT NULL,
                          expires_at_utc TEXT NOT NULL
                      );
                      CREATE TABLE IF NOT EXISTS drareria_candidate_route_snapshots(
                          decision_id TEXT NOT NULL,
                          route_id TEXT NOT NULL,
                          registration_digest TEXT NOT NULL,
                          certificate_digest TEXT NOT NULL,
                          content_hash TEXT NOT NULL,
                          candidate_json TEXT NOT NULL,
                          created_at_utc TEXT NOT NULL,
                          PRIMARY KEY(decision_id,route_id),
                          FOREIGN KEY(decision_id) REFERENCES drareria_decision_records(decision_id)
                              ON DELETE CASCADE
                      );
                      CREATE INDEX IF NOT EXISTS idx_drareria_registrations_identity
                          ON drareria_implementation_registrations(
                              capability_id,action_id,engine,implementation_id,implementation_version);
                      CREATE INDEX IF NOT EXISTS idx_drareria_certificates_pair
                          ON drareria_engine_equivalence_certificates(
                              source_registration_digest,target_registration_digest,expires_at_utc);
                      """);
    }

    /// <summary>
    /// Version 17 adds execution plans. UNIQUE(run_id,attempt_id) allows at most one plan per run
    /// attempt, and the two cascading foreign keys delete a plan when either its task run or its
    /// decision record is deleted. SQLite has no boolean type, so execution_permitted is stored as
    /// an INTEGER.
    /// </summary>
    private void ApplyDrareriaExecutionPlanMigration()
    {
        ApplyAdditiveMigration(
            17,
            """
                      CREATE TABLE IF NOT EXISTS drareria_execution_plans(
                          plan_id TEXT PRIMARY KEY,
                          run_id TEXT NOT NULL,
                          attempt_id TEXT NOT NULL,
                          decision_id TEXT NOT NULL,
                          execution_permitted INTEGER NOT NULL,
                          content_hash TEXT NOT NULL,
                          plan_json TEXT NOT NULL,
                          created_at_utc TEXT NOT NULL,
                          UNIQUE(run_id,attempt_id),
                          FOREIGN KEY(run_id) REFERENCES task_runs(id) ON DELETE CASCADE,
                          FOREIGN KEY(decision_id) REFERENCES drareria_decision_records(decision_id)
                              ON DELETE CASCADE
                      );
                      CREATE INDEX IF NOT EXISTS idx_drareria_execution_plans_decision
                          ON drareria_execution_plans(decision_id,run_id,attempt_id);
                      """);
    }

    /// <summary>
    /// Version 18 adds model health summaries, drift assessments and promotion approvals, each
    /// stored as JSON plus a content hash. The indexes pair a lookup key with a timestamp (model
    /// and evidence cutoff, current summary hash and assessment time, model and approval time) so
    /// the rows for one key can be read in time order.
    /// </summary>
    private void ApplyDrareriaModelGovernanceMigration()
    {
        ApplyAdditiveMigration(
            18,
            """
                      CREATE TABLE IF NOT EXISTS drareria_model_health_summaries(
                          summary_id TEXT PRIMARY KEY,
                          model_id TEXT NOT NULL,
                          model_hash TEXT NOT NULL,
                          evidence_cutoff_utc TEXT NOT NULL,
                          content_hash TEXT NOT NULL,
                          summary_json TEXT NOT NULL,
                          created_at_utc TEXT NOT NULL
                      );
                      CREATE TABLE IF NOT EXISTS drareria_model_drift_assessments(
                          assessment_id TEXT PRIMARY KEY,
                          baseline_summary_hash TEXT NOT NULL,
                          current_summary_hash TEXT NOT NULL,
                          rollback_required INTEGER NOT NULL,
                          content_hash TEXT NOT NULL,
                          assessment_json TEXT NOT NULL,
                          assessed_at_utc TEXT NOT NULL
                      );
                      CREATE TABLE IF NOT EXISTS drareria_model_promotion_approvals(
                          approval_id TEXT PRIMARY KEY,
                          model_id TEXT NOT NULL,
                          model_hash TEXT NOT NULL,
                          state INTEGER NOT NULL,
                          content_hash TEXT NOT NULL,
                          approval_json TEXT NOT NULL,
                          approved_at_utc TEXT NOT NULL
                      );
                      CREATE INDEX IF NOT EXISTS idx_drareria_model_health_model_cutoff
                          ON drareria_model_health_summaries(model_id,evidence_cutoff_utc);
                      CREATE INDEX IF NOT EXISTS idx_drareria_model_drift_current
                          ON drareria_model_drift_assessments(current_summary_hash,assessed_at_utc);
                      CREATE INDEX IF NOT EXISTS idx_drareria_model_promotion_model
                          ON drareria_model_promotion_approvals(model_id,approved_at_utc);
                      """);
    }

    /// <summary>
    /// Runs a migration script and its schema_migrations insert exactly once for the given version.
    /// The script must end with a semicolon, because the INSERT and the COMMIT are appended to it
    /// and sent in a single Execute call. The version row's timestamp is produced by SQLite's
    /// strftime as an ISO-8601 UTC string with millisecond fractional seconds, rather than by Now()
    /// as in the other migrations.
    /// </summary>
    private void ApplyAdditiveMigration(int version, string sql)
    {
        // The lock serialises callers that share this repository's _transactionGate. BEGIN
        // IMMEDIATE takes SQLite's write lock at once, so no other connection can record the same
        // version between the existence check and the insert.
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                // A matching row means the migration has already been applied. The COMMIT is still
                // needed to end the transaction opened above and release the write lock.
                if (_database.Query(
                    "SELECT 1 AS found FROM schema_migrations" +
                    $" WHERE version={version};").Count > 0)
                {
                    _database.Execute("COMMIT;");
                    return;
                }
                // The DDL, the version row and the COMMIT all run in one batch. If any of them
                // fails, the catch block rolls back the whole batch, so the tables are never left
                // in place without their version row.
                _database.Execute(
                    sql +
                    "INSERT INTO schema_migrations(version,applied_at_utc)" +
                    $" VALUES({version},strftime('%Y-%m-%dT%H:%M:%fZ','now'));" +
                    "COMMIT;");
            }
            catch
            {
                // This rolls back whatever part of the batch has already run before the exception
                // propagates. SQLite DDL is transactional, so any CREATE statements that already
                // ran are undone as well.
                TryRollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Version 11 adds compatibility columns to the VBA module and WPS JS library version tables.
    /// Existing rows take the declared defaults, so older rows read as target platform 0 and an
    /// empty minimum host or WPS version.
    /// </summary>
    private void ApplyMacroLibraryCompatibilityMigration()
    {
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                if (_database.Query(
                    "SELECT 1 AS found FROM schema_migrations WHERE version=11;").Count > 0)
                {
                    _database.Execute("COMMIT;");
                    return;
                }
                // Every NOT NULL column here has a DEFAULT, because SQLite rejects ADD COLUMN ...
                // NOT NULL without a non-null default when the table may already contain rows.
                AddColumnIfMissing("vba_module_versions","target_platform","INTEGER NOT NULL DEFAULT 0");
                AddColumnIfMissing("vba_module_versions","supported_engines","INTEGER NOT NULL DEFAULT 3");
                AddColumnIfMissing("vba_module_versions","minimum_host_version","TEXT NOT NULL DEFAULT ''");
                AddColumnIfMissing("wps_js_library_versions","target_platform","INTEGER NOT NULL DEFAULT 0");
                AddColumnIfMissing("wps_js_library_versions","minimum_wps_version","TEXT NOT NULL DEFAULT ''");
                // The version row and the COMMIT are sent together, so the version is recorded
                // only if all five column checks succeeded.
                _database.Execute(
                    "INSERT INTO schema_migrations(version,applied_at_utc)" +
                    " VALUES(11,strftime('%Y-%m-%dT%H:%M:%fZ','now'));COMMIT;");
            }
            catch
            {
                TryRollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Version 8 turns workflow runs into a tree of at most eight levels (depth 0 to 7) that is
    /// linked through step runs. It adds the linking columns, the workflow_step_runs table, indexes
    /// and integrity triggers, and then converts each existing run into a root. If version 7 is
    /// already recorded, it only validates the data and records version 8. Otherwise it backfills
    /// step runs from each run's snapshot, validates the result and records both 7 and 8 in the
    /// same transaction.
    /// </summary>
    private void ApplyWorkflowTreeMigration()
    {
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                if (_database.Query(
                    "SELECT 1 AS found FROM schema_migrations WHERE version=8;").Count > 0)
                {
                    _database.Execute("COMMIT;");
                    return;
                }
                // This flag is read before any changes are made. It decides whether the legacy
                // step-run backfill, and the version 7 row, are still needed.
                bool currentV7 = _database.Query(
                    "SELECT 1 AS found FROM schema_migrations WHERE version=7;").Count > 0;
                // step_kind selects the step's target. The triggers below accept only 0 (the step
                // runs a task) and 1 (the step runs a child workflow), and any other value is
                // aborted.
                AddColumnIfMissing("workflow_steps", "step_kind",
                    "INTEGER NOT NULL DEFAULT 0");
                AddColumnIfMissing("workflow_steps", "subworkflow_definition_id",
                    "TEXT NULL");
                // These columns place a run in the tree. A root has depth 0, a root_run_id equal
                // to its own id, and no parent. A child at depth n names its parent run at depth
                // n-1 and the parent's step run that spawned it.
                AddColumnIfMissing("workflow_runs", "root_run_id", "TEXT NULL");
                AddColumnIfMissing("workflow_runs", "parent_workflow_run_id", "TEXT NULL");
                AddColumnIfMissing("workflow_runs", "parent_step_run_id", "TEXT NULL");
                AddColumnIfMissing("workflow_runs", "depth", "INTEGER NOT NULL DEFAULT 0");
                AddColumnIfMissing("workflow_runs", "row_version", "INTEGER NOT NULL DEFAULT 0");
                // task_run_id and child_workflow_run_id are UNIQUE but nullable, so each task run
                // or child run belongs to at most one step run while many rows can hold NULL. The
                // partial unique index on parent_step_run_id lets a step spawn at most one child
                // run and skips roots. The tree triggers run AFTER the write, so a new root's
                // self-referencing root_run_id finds its own row. The step-run insert trigger
                // accepts a sub-workflow step with a NULL child, which lets the child be linked by
                // a later update, but the update trigger and the validation queries require the
                // child. The delete trigger blocks removing any run that is still referenced as a
                // parent or as a step's child.
                _database.Execute(
                    """
                    CREATE TABLE IF NOT EXISTS workflow_step_runs(
                        id TEXT PRIMARY KEY,
                        root_workflow_run_id TEXT NOT NULL,
                        workflow_run_id TEXT NOT NULL,
                        workflow_step_id TEXT NOT NULL,
                        step_order INTEGER NOT NULL,
                        step_kind INTEGER NOT NULL,
                        target_definition_id TEXT NOT NULL,
                        task_run_id TEXT NULL UNIQUE,
                        child_workflow_run_id TEXT NULL UNIQUE,
                        status INTEGER NOT NULL,
                        failure_policy INTEGER NOT NULL,
                        snapshot_json TEXT NOT NULL,
                        summary_json TEXT NOT NULL DEFAULT '{}',
                        error_code TEXT NULL,
                        error_message TEXT NULL,
                        created_at_utc TEXT NOT NULL,
                        started_at_utc TEXT NULL,
                        finished_at_utc TEXT NULL,
                        row_version INTEGER NOT NULL DEFAULT 0,
                        UNIQUE(workflow_run_id, workflow_step_id),
                        FOREIGN KEY(workflow_run_id)
                            REFERENCES workflow_runs(id) ON DELETE CASCADE,
                        FOREIGN KEY(task_run_id)
                            REFERENCES task_runs(id) ON DELETE CASCADE,
                        FOREIGN KEY(child_workflow_run_id)
                            REFERENCES workflow_runs(id) ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS idx_workflow_step_runs_workflow_status
                        ON workflow_step_runs(workflow_run_id, status, step_order);
                    CREATE INDEX IF NOT EXISTS idx_workflow_step_runs_root
                        ON workflow_step_runs(root_workflow_run_id, workflow_run_id);
                    CREATE INDEX IF NOT EXISTS idx_workflow_runs_root_depth
                        ON workflow_runs(root_run_id, depth);
                    CREATE UNIQUE INDEX IF NOT EXISTS idx_workflow_runs_parent_step
                        ON workflow_runs(parent_step_run_id)
                        WHERE parent_step_run_id IS NOT NULL;
                    CREATE TRIGGER IF NOT EXISTS trg_workflow_runs_tree_insert
                    AFTER INSERT ON workflow_runs
                    WHEN NEW.depth<0 OR NEW.depth>=8 OR NEW.root_run_id IS NULL
                      OR NOT EXISTS(SELECT 1 FROM workflow_runs AS root
                          WHERE root.id=NEW.root_run_id AND root.depth=0)
                      OR (NEW.depth=0 AND (NEW.root_run_id<>NEW.id
                          OR NEW.parent_workflow_run_id IS NOT NULL
                          OR NEW.parent_step_run_id IS NOT NULL))
                      OR (NEW.depth>0 AND (NEW.parent_workflow_run_id IS NULL
                          OR NEW.parent_step_run_id IS NULL
                          OR NOT EXISTS(SELECT 1 FROM workflow_runs AS parent
                              WHERE parent.id=NEW.parent_workflow_run_id
                                AND parent.root_run_id=NEW.root_run_id
                                AND parent.depth=NEW.depth-1)
                          OR NOT EXISTS(SELECT 1 FROM workflow_step_runs AS parent_step
                              WHERE parent_step.id=NEW.parent_step_run_id
                                AND parent_step.workflow_run_id=NEW.parent_workflow_run_id)))
                    BEGIN
                        SELECT RAISE(ABORT,'invalid workflow run tree link');
                    END;
                    CREATE TRIGGER IF NOT EXISTS trg_workflow_runs_tree_update
                    AFTER UPDATE OF root_run_id,parent_workflow_run_id,parent_step_run_id,depth
                    ON workflow_runs
                    WHEN NEW.depth<0 OR NEW.depth>=8 OR NEW.root_run_id IS NULL
                      OR NOT EXISTS(SELECT 1 FROM workflow_runs AS root
                          WHERE root.id=NEW.root_run_id AND root.depth=0)
                      OR (NEW.depth=0 AND (NEW.root_run_id<>NEW.id
                          OR NEW.parent_workflow_run_id IS NOT NULL
                          OR NEW.parent_step_run_id IS NOT NULL))
                      OR (NEW.depth>0 AND (NEW.parent_workflow_run_id IS NULL
                          OR NEW.parent_step_run_id IS NULL
                          OR NOT EXISTS(SELECT 1 FROM workflow_runs AS parent
                              WHERE parent.id=NEW.parent_workflow_run_id
                                AND parent.root_run_id=NEW.root_run_id
                                AND parent.depth=NEW.depth-1)
                          OR NOT EXISTS(SELECT 1 FROM workflow_step_runs AS parent_step
                              WHERE parent_step.id=NEW.parent_step_run_id
                                AND parent_step.workflow_run_id=NEW.parent_workflow_run_id)))
                    BEGIN
                        SELECT RAISE(ABORT,'invalid workflow run tree link');
                    END;
                    CREATE TRIGGER IF NOT EXISTS trg_workflow_step_runs_target_insert
                    AFTER INSERT ON workflow_step_runs
                    WHEN NEW.step_kind NOT IN (0,1)
                      OR NOT EXISTS(SELECT 1 FROM workflow_runs AS owner
                          WHERE owner.id=NEW.workflow_run_id
                            AND owner.root_run_id=NEW.root_workflow_run_id)
                      OR (NEW.step_kind=0 AND (NEW.task_run_id IS NULL
                          OR NEW.child_workflow_run_id IS NOT NULL
                          OR NOT EXISTS(SELECT 1 FROM task_runs AS task
                              WHERE task.id=NEW.task_run_id
                                AND task.workflow_run_id=NEW.workflow_run_id
                                AND task.workflow_step_id=NEW.workflow_step_id)))
                      OR (NEW.step_kind=1 AND (NEW.task_run_id IS NOT NULL
                          OR (NEW.child_workflow_run_id IS NOT NULL
                              AND NOT EXISTS(SELECT 1 FROM workflow_runs AS child
                                  WHERE child.id=NEW.child_workflow_run_id
                                    AND child.parent_step_run_id=NEW.id
                                    AND child.parent_workflow_run_id=NEW.workflow_run_id
                                    AND child.root_run_id=NEW.root_workflow_run_id))))
                    BEGIN
                        SELECT RAISE(ABORT,'invalid workflow step run target');
                    END;
                    CREATE TRIGGER IF NOT EXISTS trg_workflow_step_runs_target_update
                    AFTER UPDATE OF root_workflow_run_id,workflow_run_id,workflow_step_id,
                        step_kind,task_run_id,child_workflow_run_id
                    ON workflow_step_runs
                    WHEN NEW.step_kind NOT IN (0,1)
                      OR NOT EXISTS(SELECT 1 FROM workflow_runs AS owner
                          WHERE owner.id=NEW.workflow_run_id
                            AND owner.root_run_id=NEW.root_workflow_run_id)
                      OR (NEW.step_kind=0 AND (NEW.task_run_id IS NULL
                          OR NEW.child_workflow_run_id IS NOT NULL
                          OR NOT EXISTS(SELECT 1 FROM task_runs AS task
                              WHERE task.id=NEW.task_run_id
                                AND task.workflow_run_id=NEW.workflow_run_id
                                AND task.workflow_step_id=NEW.workflow_step_id)))
                      OR (NEW.step_kind=1 AND (NEW.task_run_id IS NOT NULL
                          OR NEW.child_workflow_run_id IS NULL
                          OR NOT EXISTS(SELECT 1 FROM workflow_runs AS child
                              WHERE child.id=NEW.child_workflow_run_id
                                AND child.parent_step_run_id=NEW.id
                                AND child.parent_workflow_run_id=NEW.workflow_run_id
                                AND child.root_run_id=NEW.root_workflow_run_id)))
                    BEGIN
                        SELECT RAISE(ABORT,'invalid workflow step run target');
                    END;
                    CREATE TRIGGER IF NOT EXISTS trg_workflow_runs_restrict_tree_delete
                    BEFORE DELETE ON workflow_runs
                    WHEN EXISTS(SELECT 1 FROM workflow_runs AS child
                            WHERE child.parent_workflow_run_id=OLD.id)
                      OR EXISTS(SELECT 1 FROM workflow_step_runs AS parent_step
                            WHERE parent_step.child_workflow_run_id=OLD.id)
                    BEGIN
                        SELECT RAISE(ABORT,'workflow run is still linked in a tree');
                    END;
                    CREATE TRIGGER IF NOT EXISTS trg_task_runs_workflow_link_insert
                    AFTER INSERT ON task_runs
                    WHEN (NEW.workflow_run_id IS NULL) <> (NEW.workflow_step_id IS NULL)
                    BEGIN
                        SELECT RAISE(ABORT,'incomplete task workflow link');
                    END;
                    CREATE TRIGGER IF NOT EXISTS trg_task_runs_workflow_link_update
                    AFTER UPDATE OF workflow_run_id,workflow_step_id ON task_runs
                    WHEN (NEW.workflow_run_id IS NULL) <> (NEW.workflow_step_id IS NULL)
                    BEGIN
                        SELECT RAISE(ABORT,'incomplete task workflow link');
                    END;
                    UPDATE workflow_runs
                        SET root_run_id=id,
                            parent_workflow_run_id=NULL,
                            parent_step_run_id=NULL,
                            depth=0
                        WHERE root_run_id IS NULL OR root_run_id='';
                    """);
                // On this path the step runs were already created when version 7 was applied. Only
                // the newly added tree rules need checking before version 8 is recorded with its
                // own COMMIT.
                if (currentV7)
                {
                    ValidateWorkflowTreeIntegrity();
                    _database.Execute(
                        "INSERT INTO schema_migrations(version,applied_at_utc)" +
                        " VALUES(8," + Q(Now()) + ");");
                    _database.Execute("COMMIT;");
                    return;
                }
                // This runs after the UPDATE that set root_run_id=id on every run that had no
                // root. The step-run insert trigger requires the owning run's root_run_id to equal
                // the step's root_workflow_run_id, and the backfill writes the run's own id into
                // that field.
                BackfillLegacyWorkflowStepRuns();
                // This repeats the hierarchy rule that the workflow_runs triggers enforce on each
                // write. Rows that existed before the triggers were created were never checked by
                // them, so this query catches any such row that is still invalid. LIMIT 1 stops at
                // the first offending row.
                if (_database.Query(
                    """
                    SELECT 1 AS found FROM workflow_runs
                    WHERE root_run_id IS NULL OR root_run_id='' OR depth<0 OR depth>=8
                      OR NOT EXISTS(SELECT 1 FROM workflow_runs AS root
                          WHERE root.id=workflow_runs.root_run_id AND root.depth=0)
                      OR (depth=0 AND (root_run_id<>id OR parent_workflow_run_id IS NOT NULL
                          OR parent_step_run_id IS NOT NULL))
                      OR (depth>0 AND (parent_workflow_run_id IS NULL
                          OR parent_step_run_id IS NULL
                          OR NOT EXISTS(SELECT 1 FROM workflow_runs AS parent
                              WHERE parent.id=workflow_runs.parent_workflow_run_id
                                AND parent.root_run_id=workflow_runs.root_run_id
                                AND parent.depth=workflow_runs.depth-1)
                          OR NOT EXISTS(SELECT 1 FROM workflow_step_runs AS parent_step
                              WHERE parent_step.id=workflow_runs.parent_step_run_id
                                AND parent_step.workflow_run_id=workflow_runs.parent_workflow_run_id))) LIMIT 1;
                    """).Count > 0)
                {
                    throw new InvalidDataException(
                        "The v7 migration found an invalid workflow run hierarchy.");
                }
                // The step-run target rule is checked again across all rows. Unlike the insert
                // trigger, this check also requires a child run for every sub-workflow step (kind
                // 1).
                if (_database.Query(
                    """
                    SELECT 1 AS found FROM workflow_step_runs AS step
                    WHERE step.step_kind NOT IN (0,1)
                      OR NOT EXISTS(SELECT 1 FROM workflow_runs AS owner
                          WHERE owner.id=step.workflow_run_id
                            AND owner.root_run_id=step.root_workflow_run_id)
                      OR (step.step_kind=0 AND (step.task_run_id IS NULL
                          OR step.child_workflow_run_id IS NOT NULL
                          OR NOT EXISTS(SELECT 1 FROM task_runs AS task
                              WHERE task.id=step.task_run_id
                                AND task.workflow_run_id=step.workflow_run_id
                                AND task.workflow_step_id=step.workflow_step_id)))
                      OR (step.step_kind=1 AND (step.task_run_id IS NOT NULL
                          OR step.child_workflow_run_id IS NULL
                          OR NOT EXISTS(SELECT 1 FROM workflow_runs AS child
                              WHERE child.id=step.child_workflow_run_id
                                AND child.parent_step_run_id=step.id
                                AND child.parent_workflow_run_id=step.workflow_run_id
                                AND child.root_run_id=step.root_workflow_run_id))) LIMIT 1;
                    """).Count > 0)
                {
                    throw new InvalidDataException(
                        "v7 migration found an invalid workflow step-run target.");
                }
                // Every task run that carries both workflow links must now have a step run
                // pointing to it. Otherwise the backfill missed a task whose step no longer
                // appears in its run's snapshot.
                if (_database.Query(
                    """
                    SELECT 1 AS found FROM task_runs AS task
                    WHERE task.workflow_run_id IS NOT NULL AND task.workflow_step_id IS NOT NULL
                      AND NOT EXISTS(SELECT 1 FROM workflow_step_runs AS step
                          WHERE step.task_run_id=task.id) LIMIT 1;
                    """).Count > 0)
                {
                    throw new InvalidDataException(
                        "The v7 migration found historical task runs that cannot be correlated.");
                }
                // The integrity pass runs again, adding the stricter task-link check that requires
                // the step run to match both workflow_run_id and workflow_step_id. A failure
                // throws inside the try block, so every change made by this migration is rolled
                // back.
                ValidateWorkflowTreeIntegrity();
                // Versions 7 and 8 are recorded together because this path performed the work of
                // both.
                _database.Execute(
                    "INSERT INTO schema_migrations(version,applied_at_utc)" +
                    " VALUES(7," + Q(Now()) + ");" +
                    "INSERT INTO schema_migrations(version,applied_at_utc)" +
                    " VALUES(8," + Q(Now()) + ");");
                _database.Execute("COMMIT;");
            }
            catch
            {
                TryRollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Throws InvalidDataException on the first of three rule violations: a broken run hierarchy, a
    /// step run whose target is invalid or missing, or a task run whose workflow link is half set
    /// or has no matching step run. It only reads data, and it is called inside the version 8
    /// transaction so that a failure rolls back that transaction's changes.
    /// </summary>
    private void ValidateWorkflowTreeIntegrity()
    {
        // Example of a valid child: a run at depth 2 with parent P and parent step S passes when P
        // shares its root_run_id and has depth 1, and S is a step run whose workflow_run_id is P.
        // A depth of 8 or more fails this check regardless of its links.
        if (_database.Query(
            """
            SELECT 1 AS found FROM workflow_runs
            WHERE root_run_id IS NULL OR root_run_id='' OR depth<0 OR depth>=8
              OR NOT EXISTS(SELECT 1 FROM workflow_runs AS root
                  WHERE root.id=workflow_runs.root_run_id AND root.depth=0)
              OR (depth=0 AND (root_run_id<>id OR parent_workflow_run_id IS NOT NULL
                  OR parent_step_run_id IS NOT NULL))
              OR (depth>0 AND (parent_workflow_run_id IS NULL
                  OR parent_step_run_id IS NULL
                  OR NOT EXISTS(SELECT 1 FROM workflow_runs AS parent
                      WHERE parent.id=workflow_runs.parent_workflow_run_id
                        AND parent.root_run_id=workflow_runs.root_run_id
                        AND parent.depth=workflow_runs.depth-1)
                  OR NOT EXISTS(SELECT 1 FROM workflow_step_runs AS parent_step
                      WHERE parent_step.id=workflow_runs.parent_step_run_id
                        AND parent_step.workflow_run_id=workflow_runs.parent_workflow_run_id))) LIMIT 1;
            """).Count > 0)
        {
            throw new InvalidDataException(
                "Workflow-tree migration found an invalid run hierarchy.");
        }
        // Kind 0 needs a task run and no child, and that task run must point back to the same
        // workflow run and step. Kind 1 needs a child and no task, and that child must name this
        // step run as its parent step, within the same parent run and root.
        if (_database.Query(
            """
            SELECT 1 AS found FROM workflow_step_runs AS step
            WHERE step.step_kind NOT IN (0,1)
              OR NOT EXISTS(SELECT 1 FROM workflow_runs AS owner
                  WHERE owner.id=step.workflow_run_id
                    AND owner.root_run_id=step.root_workflow_run_id)
              OR (step.step_kind=0 AND (step.task_run_id IS NULL
                  OR step.child_workflow_run_id IS NOT NULL
                  OR NOT EXISTS(SELECT 1 FROM task_runs AS task
                      WHERE task.id=step.task_run_id
                        AND task.workflow_run_id=step.workflow_run_id
                        AND task.workflow_step_id=step.workflow_step_id)))
              OR (step.step_kind=1 AND (step.task_run_id IS NOT NULL
                  OR step.child_workflow_run_id IS NULL
                  OR NOT EXISTS(SELECT 1 FROM workflow_runs AS child
                      WHERE child.id=step.child_workflow_run_id
                        AND child.parent_step_run_id=step.id
                        AND child.parent_workflow_run_id=step.workflow_run_id
                        AND child.root_run_id=step.root_workflow_run_id))) LIMIT 1;
            """).Count > 0)
        {
            throw new InvalidDataException(
                "Workflow-tree migration found an invalid step-run target.");
        }
        // The first condition catches a task that has only one of its two workflow links set. The
        // second catches a fully linked task that no step run claims with the same run and step
        // ids.
        if (_database.Query(
            """
            SELECT 1 AS found FROM task_runs AS task
            WHERE (task.workflow_run_id IS NULL) <> (task.workflow_step_id IS NULL)
              OR (task.workflow_run_id IS NOT NULL
                  AND NOT EXISTS(SELECT 1 FROM workflow_step_runs AS step
                      WHERE step.task_run_id=task.id
                        AND step.workflow_run_id=task.workflow_run_id
                        AND step.workflow_step_id=task.workflow_step_id)) LIMIT 1;
            """).Count > 0)
        {
            throw new InvalidDataException(
                "Workflow-tree migration found an orphan task-run link.");
        }
    }

    /// <summary>
    /// Version 9 adds a run-level summary and result path. Existing rows receive '{}' and the empty
    /// string through the column defaults.
    /// </summary>
    private void ApplyWorkflowResultMigration()
    {
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                if (_database.Query(
                    "SELECT 1 AS found FROM schema_migrations WHERE version=9;").Count > 0)
                {
                    _database.Execute("COMMIT;");
                    return;
                }
                AddColumnIfMissing("workflow_runs", "summary_json",
                    "TEXT NOT NULL DEFAULT '{}'");
                AddColumnIfMissing("workflow_runs", "result_path",
                    "TEXT NOT NULL DEFAULT ''");
                _database.Execute(
                    "INSERT INTO schema_migrations(version,applied_at_utc)" +
                    " VALUES(9," + Q(Now()) + ");");
                _database.Execute("COMMIT;");
            }
            catch
            {
                TryRollback();
                throw;
            }
        }
    }

    private void AddColumnIfMissing(string table, string column, string declaration)
    {
        // Ignoring case in the comparison matches SQLite, which treats column names
        // case-insensitively. A column that differs only in case therefore counts as present.
        if (!_database.Query($"PRAGMA table_info({table});").Any(
            row => string.Equals(row["name"], column, StringComparison.OrdinalIgnoreCase)))
        {
            _database.Execute($"ALTER TABLE {table} ADD COLUMN {column} {declaration};");
        }
    }

    /// <summary>
    /// Creates one step run of kind 0 for every step in each workflow run's stored snapshot
    /// definition. Each step run is matched to the single task run that carries that step's id.
    /// Every backfilled run is treated as a root, so both root_workflow_run_id and workflow_run_id
    /// are the run's own id. Any run that cannot be matched one-to-one throws InvalidDataException,
    /// which aborts the whole version 8 migration.
    /// </summary>
    private void BackfillLegacyWorkflowStepRuns()
    {
        // Runs are visited in creation order. Within each run, its task runs are queried once and
        // then matched against the snapshot's steps in memory.
        foreach (IReadOnlyDictionary<string, string> row in _database.Query(
            "SELECT id,snapshot_json FROM workflow_runs ORDER BY created_at_utc;"))
        {
            // Guid.Parse throws FormatException if an id is malformed, and that exception also
            // rolls the migration back.
            Guid runId = Guid.Parse(row["id"]);
            var snapshot = ElnoRaJson.Deserialize<WorkflowDefinition>(row["snapshot_json"]);
            IReadOnlyList<IReadOnlyDictionary<string, string>> tasks = _database.Query(
                "SELECT id,workflow_step_id,status,created_at_utc,started_at_utc,finished_at_utc,error_code,error_message FROM task_runs WHERE workflow_run_id=" + Q(runId.ToString("D")) + " AND workflow_step_id IS NOT NULL;");
            foreach (WorkflowStep step in snapshot.Steps)
            {
                // Example: if two task runs in one workflow run carry the same step id,
                // matches.Length is 2 and the migration stops. If a step has no task run at all,
                // the length is 0 and it stops as well.
                IReadOnlyDictionary<string, string>[] matches = tasks.Where(
                    row => Guid.Parse(row["workflow_step_id"]) == step.Id).ToArray();
                if (matches.Length != 1)
                {
                    throw new InvalidDataException(
                        "The v7 migration cannot uniquely correlate a historical step: " +
                        runId.ToString("D") + "/" + step.Id.ToString("D"));
                }
                IReadOnlyDictionary<string, string> task = matches[0];
                // The stored integer is converted to the enum and written back as (int)status, so
                // the step run keeps the task's status as the same number.
                var status = (TaskRunStatus)I(task["status"]);
                // The step run copies the task's id, status, error fields and timestamps. Its
                // failure policy is the step's override, or the snapshot's default when the step
                // has none, and its snapshot_json is the serialized step. Nullable columns go
                // through QN, while required ones go through Q.
                _database.Execute(
                    "INSERT INTO workflow_step_runs(" +
                    "id,root_workflow_run_id,workflow_run_id,workflow_step_id,step_order," +
                    "step_kind,target_definition_id,task_run_id,child_workflow_run_id," +
                    "status,failure_policy,snapshot_json,summary_json,error_code," +
                    "error_message,created_at_utc,started_at_utc,finished_at_utc," +
                    "row_version) VALUES(" +
                    Q(Guid.NewGuid().ToString("D")) + "," + Q(runId.ToString("D")) + "," +
                    Q(runId.ToString("D")) + "," + Q(step.Id.ToString("D")) + "," + step.Order + ",0," +
                    Q(step.TaskDefinitionId.ToString("D")) + "," + Q(task["id"]) + ",NULL," +
                    (int)status + "," + (int)(step.FailurePolicyOverride ?? snapshot.DefaultFailurePolicy) + "," +
                    Q(ElnoRaJson.Serialize(step)) + ",'{}'," + QN(task["error_code"]) + "," +
                    QN(task["error_message"]) + "," + Q(task["created_at_utc"]) + "," +
                    QN(task["started_at_utc"]) + "," + QN(task["finished_at_utc"]) + ",0);");
            }
            // Each step has already matched exactly one task, so a larger task count means this
            // run has task runs that no snapshot step names. Example: a snapshot with 3 steps and
            // 4 linked task runs reaches this check and throws.
            if (tasks.Count != snapshot.Steps.Count)
            {
                throw new InvalidDataException(
                    "The v7 migration found workflow " + runId.ToString("D") +
                    " with orphaned task runs.");
            }
        }
    }
}
