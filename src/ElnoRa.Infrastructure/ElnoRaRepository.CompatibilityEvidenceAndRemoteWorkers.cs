/*
 * Stores compatibility attestations and matrix reports as write-once evidence rows and reads them
 * back with a fresh verification of every row. Loads per-run environment, external action and
 * termination data for stability metrics. Queues remote worker commands idempotently by command
 * id, and creates the remote worker and signed job tables through additive migrations. The save
 * paths check the policy before any database work, then call SaveImmutableEvidence. The list paths
 * deserialize each row and verify it against its stored id and hash. All writes here run under the
 * shared _transactionGate lock, inside either a database transaction or a savepoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// The policy check runs before any transaction opens, so an attestation that fails
    /// verification throws InvalidDataException and writes nothing. Saving the same id again with
    /// the same content hash is a no-op, and saving it with a different hash throws.
    /// </summary>
    public void SaveCompatibilityAttestation(global::ElnoRa.Core.CompatibilityQualificationAttestation attestation)
    {
        ArgumentNullException.ThrowIfNull(attestation);
        if (!global::ElnoRa.Core.CompatibilityQualificationPolicy.Verify(
            attestation))
        {
            throw new global::System.IO.InvalidDataException(
                "Compatibility qualification attestation is invalid or tampered.");
        }

        // The full object goes into attestation_json, and the list method rebuilds attestations
        // only from that column plus the id and hash. The other columns give the listing its
        // ordering by finished_at_utc, and Passed is stored as 1 or 0.
        SaveImmutableEvidence(
            table: "compatibility_qualification_attestations",
            idColumn: "attestation_id",
            id: attestation.AttestationId,
            contentHash: attestation.ContentHash,
            insertSql:
            "INSERT INTO compatibility_qualification_attestations(" +
            "attestation_id,matrix_id,environment_label,environment_fingerprint_id," +
            "product_version,golden_set_id,passed,content_hash,attestation_json," +
            "finished_at_utc) VALUES(" +
            $"{Q(attestation.AttestationId)},{Q(attestation.MatrixId)}," +
            $"{Q(attestation.EnvironmentLabel)},{Q(attestation.Environment.FingerprintId)}," +
            $"{Q(attestation.ProductVersion)},{Q(attestation.GoldenSetId)}," +
            $"{(attestation.Passed ? 1 : 0)},{Q(attestation.ContentHash)}," +
            $"{Q(ElnoRaJson.Serialize(attestation))}," +
            $"{Q(Iso(attestation.FinishedAtUtc))});");
    }

    public IReadOnlyList<global::ElnoRa.Core.CompatibilityQualificationAttestation>
        ListCompatibilityAttestations(int limit = 200)
    {
        // The limit is clamped to 1..5000, so 0 or -5 reads one row and 10000 reads 5000.
        int bounded = Math.Clamp(limit, 1, 5000);
        // Rows come back newest first and each one is verified after it is deserialized. One row
        // that fails makes the whole call throw, so there is no partial list. ToArray runs the
        // query and the checks here rather than when the caller enumerates the result.
        return _database.Query(
                "SELECT attestation_id,content_hash,attestation_json " +
                "FROM compatibility_qualification_attestations " +
                $"ORDER BY finished_at_utc DESC LIMIT {bounded};")
            .Select(row => VerifyAttestation(
                ElnoRaJson.Deserialize<global::ElnoRa.Core.CompatibilityQualificationAttestation>(
                    row["attestation_json"]),
                row["attestation_id"],
                row["content_hash"]))
            .ToArray();
    }

    /// <summary>
    /// Follows the same verify-then-write-once pattern as attestations, using the report policy
    /// check and report_id as the identity.
    /// </summary>
    public void SaveCompatibilityMatrixReport(global::ElnoRa.Core.CompatibilityMatrixReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (!global::ElnoRa.Core.CompatibilityQualificationPolicy.VerifyReport(report))
        {
            throw new global::System.IO.InvalidDataException(
                "Compatibility matrix report is invalid or tampered.");
        }

        SaveImmutableEvidence(
            table: "compatibility_matrix_reports",
            idColumn: "report_id",
            id: report.ReportId,
            contentHash: report.ContentHash,
            insertSql:
            "INSERT INTO compatibility_matrix_reports(" +
            "report_id,matrix_id,passed,content_hash,report_json,generated_at_utc" +
            ") VALUES(" +
            $"{Q(report.ReportId)},{Q(report.MatrixId)},{(report.Passed ? 1 : 0)}," +
            $"{Q(report.ContentHash)},{Q(ElnoRaJson.Serialize(report))}," +
            $"{Q(Iso(report.GeneratedAtUtc))});");
    }

    public IReadOnlyList<global::ElnoRa.Core.CompatibilityMatrixReport> ListCompatibilityMatrixReports(
        int limit = 100)
    {
        // Reports use a smaller cap than attestations, 1..1000, with a default of 100.
        int bounded = Math.Clamp(limit, 1, 1000);
        return _database.Query(
                "SELECT report_id,content_hash,report_json FROM compatibility_matrix_reports " +
                $"ORDER BY generated_at_utc DESC LIMIT {bounded};")
            .Select(row => VerifyMatrixReport(
                ElnoRaJson.Deserialize<global::ElnoRa.Core.CompatibilityMatrixReport>(
                    row["report_json"]),
                row["report_id"],
                row["content_hash"]))
            .ToArray();
    }

    /// <summary>
    /// Maps each run id to the environment fingerprint of its bound snapshot, and uses
    /// "env-unbound" when the fingerprint is blank. The ids argument is placed verbatim inside IN
    /// (...), so the caller must pass an already formatted list. Rows are read oldest first and
    /// later rows overwrite earlier ones, so the newest snapshot for a run wins.
    /// </summary>
    private Dictionary<Guid, string> LoadMetricEnvironments(string ids)
    {
        Dictionary<Guid, string> values = new();
        foreach (IReadOnlyDictionary<string, string> row in _database.Query(
            "SELECT run_id,snapshot_json FROM drareria_bound_run_snapshots WHERE run_id IN (" + ids + ") " +
            "ORDER BY created_at_utc;"))
        {
            BoundRunSnapshot snapshot = ElnoRaJson.Deserialize<BoundRunSnapshot>(row["snapshot_json"]);
            // A single snapshot that fails verification aborts the whole metrics load instead of
            // being skipped.
            if (!DrareriaExecutionContractBuilder.Verify(snapshot))
            {
                throw new System.IO.InvalidDataException(
                    "DRARERIA environment binding is invalid while building metrics.");
            }

            values[Guid.Parse(row["run_id"])] = string.IsNullOrWhiteSpace(snapshot.EnvironmentFingerprintId)
                ? "env-unbound"
                : snapshot.EnvironmentFingerprintId;
        }

        return values;
    }

    /// <summary>
    /// Returns (attempts, succeeded) per action_id across the given runs. For example, three
    /// attempts of which two have Succeeded status yield (3, 2). Actions with no attempts in these
    /// runs are absent from the result, and keys are compared ordinally.
    /// </summary>
    private Dictionary<string, (int, int)> LoadExternalActionAttemptCounts(string ids)
    {
        return _database.Query(
                "SELECT action_id,COUNT(*) AS attempts,SUM(CASE WHEN status=" +
                $"{(int)ExternalActionExecutionStatus.Succeeded} THEN 1 ELSE 0 END)" +
                " AS succeeded FROM external_action_attempts WHERE task_run_id IN (" + ids + ") " +
                "GROUP BY action_id;")
            .ToDictionary(
                row => row["action_id"],
                row => (I(row["attempts"]), I(row["succeeded"])),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Turns task events into termination facts. A PROCESS_TERMINATED event counts as a successful
    /// termination and an OF-PROCESS-001 error counts as a failed one, and all other events are
    /// ignored. A run can contribute several facts, and no ORDER BY is applied.
    /// </summary>
    private global::ElnoRa.Core.StabilityTerminationFact[] LoadTerminationFacts(string ids)
    {
        List<global::ElnoRa.Core.StabilityTerminationFact> facts = new();
        foreach (IReadOnlyDictionary<string, string> row in _database.Query(
            "SELECT task_run_id,json FROM task_events WHERE task_run_id IN (" + ids + ");"))
        {
            global::ElnoRa.Core.TaskEventRecord taskEvent =
                ElnoRaJson.Deserialize<global::ElnoRa.Core.TaskEventRecord>(row["json"]);
            // The event code is checked first, so an event that also carries the error code counts
            // only as a success.
            if (taskEvent.EventCode == "PROCESS_TERMINATED")
            {
                facts.Add(new global::ElnoRa.Core.StabilityTerminationFact
                {
                    RunId = Guid.Parse(row["task_run_id"]),
                    Succeeded = true
                });
            }
            else if (taskEvent.ErrorCode == "OF-PROCESS-001")
            {
                facts.Add(new global::ElnoRa.Core.StabilityTerminationFact
                {
                    RunId = Guid.Parse(row["task_run_id"]),
                    Succeeded = false
                });
            }
        }

        return facts.ToArray();
    }

    /// <summary>
    /// Writes an evidence row once per id. table and idColumn are interpolated directly, so callers
    /// pass fixed literal names. BEGIN IMMEDIATE takes the write lock before the existence check,
    /// so no other connection can insert the same id between the check and the insert. The lock
    /// serializes callers within this process.
    /// </summary>
    private void SaveImmutableEvidence(
        string table,
        string idColumn,
        string id,
        string contentHash,
        string insertSql)
    {
        lock (_transactionGate)
        {
            _database.Execute("BEGIN IMMEDIATE;");
            try
            {
                IReadOnlyDictionary<string, string>? existing = _database.Query(
                        $"SELECT content_hash FROM {table} WHERE {idColumn}={Q(id)};")
                    .SingleOrDefault();
                // A matching hash means the same evidence was already stored, so the transaction
                // commits without writing and retries are harmless. A different hash under the
                // same id throws, and the catch rolls back.
                if (existing is not null)
                {
                    if (!string.Equals(
                        existing["content_hash"],
                        contentHash,
                        StringComparison.Ordinal))
                    {
                        throw new global::System.IO.InvalidDataException(
                            "Immutable P2-A evidence identity was reused with different content.");
                    }

                    _database.Execute("COMMIT;");
                    return;
                }

                // The insert and COMMIT are sent together in one statement batch.
                _database.Execute(insertSql + "COMMIT;");
            }
            catch
            {
                // Every failure, including the reuse error above, rolls back before it is
                // rethrown, so no transaction is left open on the connection.
                TryRollback();
                throw;
            }
        }
    }

    /// <summary>
    /// The policy check alone is not enough. The stored id and hash must also equal the fields
    /// inside the deserialized JSON, so JSON copied under another id, or a changed hash column, is
    /// rejected.
    /// </summary>
    private static global::ElnoRa.Core.StabilityMetricsSnapshot VerifyMetricsSnapshot(
        global::ElnoRa.Core.StabilityMetricsSnapshot snapshot,
        string storedId,
        string storedHash)
    {
        if (!global::ElnoRa.Core.StabilityMetricsPolicy.Verify(snapshot)
            || !string.Equals(storedId, snapshot.SnapshotId, StringComparison.Ordinal)
            || !string.Equals(storedHash, snapshot.ContentHash, StringComparison.Ordinal))
        {
            throw new global::System.IO.InvalidDataException(
                "Persisted stability metrics snapshot is invalid or tampered.");
        }

        return snapshot;
    }

    /// <summary>
    /// Applies the same three checks to attestations: policy validity, an id match and a hash
    /// match.
    /// </summary>
    private static global::ElnoRa.Core.CompatibilityQualificationAttestation VerifyAttestation(
        global::ElnoRa.Core.CompatibilityQualificationAttestation attestation,
        string storedId,
        string storedHash)
    {
        if (!global::ElnoRa.Core.CompatibilityQualificationPolicy.Verify(attestation)
            || !string.Equals(storedId, attestation.AttestationId, StringComparison.Ordinal)
            || !string.Equals(storedHash, attestation.ContentHash, StringComparison.Ordinal))
        {
            throw new global::System.IO.InvalidDataException(
                "Persisted compatibility attestation is invalid or tampered.");
        }

        return attestation;
    }

    /// <summary>
    /// Applies the same three checks to matrix reports, using the report policy check.
    /// </summary>
    private static global::ElnoRa.Core.CompatibilityMatrixReport VerifyMatrixReport(
        global::ElnoRa.Core.CompatibilityMatrixReport report,
        string storedId,
        string storedHash)
    {
        if (!global::ElnoRa.Core.CompatibilityQualificationPolicy.VerifyReport(report)
            || !string.Equals(storedId, report.ReportId, StringComparison.Ordinal)
            || !string.Equals(storedHash, report.ContentHash, StringComparison.Ordinal))
        {
            throw new global::System.IO.InvalidDataException(
                "Persisted compatibility matrix report is invalid or tampered.");
        }

        return report;
    }

    /// <summary>
    /// Migration 22 records every received command, including rejected ones. task_run_id is
    /// nullable and unique: a rejected command has no run, and deleting a run clears the link
    /// instead of the command. The two indexes support newest-first listing overall and per task
    /// definition.
    /// </summary>
    private void ApplyRemoteWorkerMigration()
    {
        ApplyAdditiveMigration(22,
            """
CREATE TABLE IF NOT EXISTS remote_worker_commands(
    command_id TEXT PRIMARY KEY,
    controller_id TEXT NOT NULL,
    device_id TEXT NOT NULL,
    task_definition_id TEXT NOT NULL,
    expected_task_version INTEGER NOT NULL,
    task_run_id TEXT NULL UNIQUE,
    state INTEGER NOT NULL,
    command_digest TEXT NOT NULL,
    issued_at_utc TEXT NOT NULL,
    expires_at_utc TEXT NOT NULL,
    received_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    reason_code TEXT NOT NULL,
    message TEXT NOT NULL,
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE SET NULL
);
CREATE INDEX IF NOT EXISTS idx_remote_worker_commands_received
    ON remote_worker_commands(received_at_utc DESC);
CREATE INDEX IF NOT EXISTS idx_remote_worker_commands_task
    ON remote_worker_commands(task_definition_id,received_at_utc DESC);
""");
    }

    /// <summary>
    /// Queues one task run for a remote command, keyed by CommandId. Validation runs before the
    /// lock, so a malformed request throws without touching the database. A savepoint rather than
    /// BEGIN lets this work whether or not a transaction is already open. A command seen before is
    /// answered from its stored row, and a new command always gets a row, even when it is rejected.
    /// </summary>
    public RemoteWorkerQueueResult QueueRemoteWorkerCommand(RemoteWorkerQueueRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateRemoteWorkerQueueRequest(request);
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT queue_remote_worker_command;");
            try
            {
                IReadOnlyDictionary<string, string>? existing = _database.Query(
                    "SELECT command_digest,task_run_id,state,reason_code,message " +
                    "FROM remote_worker_commands WHERE command_id=" +
                    Q(request.CommandId.ToString("D")) + ";").SingleOrDefault();
                // A replay is answered from the stored row without creating another run or another
                // command row.
                if (existing is not null)
                {
                    RemoteWorkerQueueResult replay = ExistingRemoteWorkerResult(request, existing);
                    _database.Execute("RELEASE SAVEPOINT queue_remote_worker_command;");
                    return replay;
                }

                TaskDefinition? task = GetTask(request.TaskDefinitionId);
                string reason = "";
                string message = "";
                Guid? runId = null;
                // Starts as Rejected, and the first failing check sets the reason. For example, if
                // the task is at version 3 and the request expects 2, the result is
                // TASK_VERSION_MISMATCH and no run is created.
                RemoteWorkerCommandState state = RemoteWorkerCommandState.Rejected;
                if (task is null)
                {
                    reason = "TASK_NOT_FOUND";
                    message = "The referenced local task definition does not exist.";
                }
                else if (!task.Enabled)
                {
                    reason = "TASK_DISABLED";
                    message = "The referenced local task definition is disabled.";
                }
                else if (task.Version != request.ExpectedTaskVersion)
                {
                    reason = "TASK_VERSION_MISMATCH";
                    message = "The referenced local task definition version does not match.";
                }
                else
                {
                    // Only a task that exists, is enabled and matches the expected version reaches
                    // this point. The new Ready run's id is stored on the command row and returned
                    // to the caller.
                    runId = InsertTaskRun(
                        task,
                        null,
                        null,
                        null,
                        TaskRunStatus.Ready,
                        null);
                    state = RemoteWorkerCommandState.Queued;
                }

                string command = request.CommandId.ToString("D");
                // Rejections are stored too, with their reason and message, so a later replay of
                // the same id returns the same rejection.
                _database.Execute(
                    "INSERT INTO remote_worker_commands(command_id,controller_id,device_id," +
                    "task_definition_id,expected_task_version,task_run_id,state,command_digest," +
                    "issued_at_utc,expires_at_utc,received_at_utc,updated_at_utc,reason_code,message" +
                    ") VALUES(" +
                    $"{Q(command)},{Q(request.ControllerId)},{Q(request.DeviceId)}," +
                    $"{Q(request.TaskDefinitionId.ToString("D"))}," +
                    $"{request.ExpectedTaskVersion},{QG(runId)},{(int)state},{Q(request.CommandDigest)}," +
                    $"{Q(Iso(request.IssuedAtUtc))},{Q(Iso(request.ExpiresAtUtc))}," +
                    $"{Q(Iso(request.ReceivedAtUtc))},{Q(Now())},{Q(reason)},{Q(message)});");
                // Only queued commands log an event. task is non-null here because runId is set
                // only in the success branch.
                if (runId is not null)
                {
                    AddEvent(new TaskEventRecord
                    {
                        EventCode = "REMOTE_WORKER_COMMAND_QUEUED",
                        TaskRunId = runId,
                        TaskName = task!.Name,
                        Engine = task.Engine.ToString(),
                        Action = "command=" + command + "; controller=" + request.ControllerId +
                            "; taskDefinition=" + request.TaskDefinitionId.ToString("D") +
                            "; version=" + request.ExpectedTaskVersion
                    });
                }

                _database.Execute("RELEASE SAVEPOINT queue_remote_worker_command;");
                return new RemoteWorkerQueueResult
                {
                    Outcome = runId is null
                        ? RemoteWorkerQueueOutcome.Rejected
                        : RemoteWorkerQueueOutcome.Queued,
                    CommandId = request.CommandId,
                    TaskRunId = runId,
                    ReasonCode = reason,
                    Message = message
                };
            }
            catch
            {
                // Rolling back to the savepoint undoes the run, the command row and the event
                // together. The release afterwards removes the savepoint so that any outer
                // transaction continues as before.
                _database.Execute("ROLLBACK TO SAVEPOINT queue_remote_worker_command;");
                _database.Execute("RELEASE SAVEPOINT queue_remote_worker_command;");
                throw;
            }
        }
    }

    /// <summary>
    /// Limits: both ids must be non-empty, controller ≤ 128 chars, device ≤ 256, version
    /// 1..1,000,000, digest ≤ 128, IssuedAtUtc and ReceivedAtUtc set, and expiry strictly after
    /// issue.
    /// </summary>
    private static void ValidateRemoteWorkerQueueRequest(RemoteWorkerQueueRequest request)
    {
        if (request.CommandId == Guid.Empty
            || request.TaskDefinitionId == Guid.Empty
            || string.IsNullOrWhiteSpace(request.ControllerId)
            || request.ControllerId.Length > 128
            || string.IsNullOrWhiteSpace(request.DeviceId)
            || request.DeviceId.Length > 256
            || request.ExpectedTaskVersion is < 1 or > 1_000_000
            || string.IsNullOrWhiteSpace(request.CommandDigest)
            || request.CommandDigest.Length > 128
            || request.IssuedAtUtc == default
            || request.ExpiresAtUtc <= request.IssuedAtUtc
            || request.ReceivedAtUtc == default)
        {
            throw new global::System.IO.InvalidDataException("Remote Worker queue request is invalid.");
        }
    }

    /// <summary>
    /// Builds the reply for a command id that already has a row. A different digest means the id is
    /// being reused with other content, so the reply is Conflict with no run id.
    /// </summary>
    private static RemoteWorkerQueueResult ExistingRemoteWorkerResult(
        RemoteWorkerQueueRequest request,
        IReadOnlyDictionary<string, string> existing)
    {
        if (!string.Equals(existing["command_digest"], request.CommandDigest, StringComparison.Ordinal))
        {
            return new RemoteWorkerQueueResult
            {
                Outcome = RemoteWorkerQueueOutcome.Conflict,
                CommandId = request.CommandId,
                ReasonCode = "COMMAND_ID_CONFLICT",
                Message = "The command identifier was replayed with different signed content."
            };
        }

        // With a matching digest, a stored Queued state gives Duplicate with the original run id.
        // Any other stored state gives Rejected and repeats the stored reason and message.
        bool duplicate = I(existing["state"]) == (int)RemoteWorkerCommandState.Queued;
        return new RemoteWorkerQueueResult
        {
            Outcome = duplicate ? RemoteWorkerQueueOutcome.Duplicate : RemoteWorkerQueueOutcome.Rejected,
            CommandId = request.CommandId,
            TaskRunId = string.IsNullOrWhiteSpace(existing["task_run_id"])
                ? null
                : Guid.Parse(existing["task_run_id"]),
            ReasonCode = duplicate ? "DUPLICATE" : existing["reason_code"] ?? "COMMAND_REJECTED",
            Message = duplicate
                ? "The command was already queued."
                : existing["message"] ?? "The command was rejected."
        };
    }

    /// <summary>
    /// Creates an append-only signed job store. The ledger holds one row per job, and command_id
    /// and task_run_id are each unique. The CHECK admits only the 'MetadataOnly' result policy. The
    /// triggers abort every UPDATE or DELETE on both tables. ON DELETE RESTRICT blocks deleting a
    /// task run or a ledger row that is still referenced.
    /// </summary>
    private void ApplySignedJobMigration()
    {
        ApplyAdditiveMigration(SignedJobMigrationVersion,
            """
CREATE TABLE IF NOT EXISTS signed_job_ledger(
    job_id TEXT PRIMARY KEY,
    command_id TEXT NOT NULL UNIQUE,
    tenant_id TEXT NOT NULL,
    controller_id TEXT NOT NULL,
    device_id TEXT NOT NULL,
    signer_key_id TEXT NOT NULL,
    content_hash TEXT NOT NULL,
    command_digest TEXT NOT NULL,
    task_definition_id TEXT NOT NULL,
    task_version TEXT NOT NULL,
    task_definition_hash TEXT NOT NULL,
    authorization_id TEXT NOT NULL,
    binding_profile_id TEXT NOT NULL,
    binding_profile_hash TEXT NOT NULL,
    priority TEXT NOT NULL,
    result_policy TEXT NOT NULL CHECK(result_policy='MetadataOnly'),
    status INTEGER NOT NULL,
    task_run_id TEXT NULL UNIQUE,
    stable_code TEXT NOT NULL,
    message TEXT NOT NULL,
    job_json TEXT NOT NULL,
    received_at_utc TEXT NOT NULL,
    accepted_at_utc TEXT NULL,
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS idx_signed_job_ledger_received
    ON signed_job_ledger(received_at_utc DESC);
CREATE INDEX IF NOT EXISTS idx_signed_job_ledger_task
    ON signed_job_ledger(task_definition_id,received_at_utc DESC);
CREATE TABLE IF NOT EXISTS signed_job_events(
    event_id TEXT PRIMARY KEY,
    job_id TEXT NOT NULL,
    event_type TEXT NOT NULL,
    stable_code TEXT NOT NULL,
    task_run_id TEXT NULL,
    event_json TEXT NOT NULL,
    recorded_at_utc TEXT NOT NULL,
    FOREIGN KEY(job_id) REFERENCES signed_job_ledger(job_id) ON DELETE RESTRICT,
    FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS idx_signed_job_events_job
    ON signed_job_events(job_id,recorded_at_utc,event_id);
CREATE TRIGGER IF NOT EXISTS trg_signed_job_ledger_no_update
    BEFORE UPDATE ON signed_job_ledger
    BEGIN SELECT RAISE(ABORT,'signed job ledger is immutable'); END;
CREATE TRIGGER IF NOT EXISTS trg_signed_job_ledger_no_delete
    BEFORE DELETE ON signed_job_ledger
    BEGIN SELECT RAISE(ABORT,'signed job ledger is immutable'); END;
CREATE TRIGGER IF NOT EXISTS trg_signed_job_events_no_update
    BEFORE UPDATE ON signed_job_events
    BEGIN SELECT RAISE(ABORT,'signed job events are append-only'); END;
CREATE TRIGGER IF NOT EXISTS trg_signed_job_events_no_delete
    BEFORE DELETE ON signed_job_events
    BEGIN SELECT RAISE(ABORT,'signed job events are append-only'); END;
""");
    }
}
