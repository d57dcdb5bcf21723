/*
 * Records remote signed jobs in a local ledger, turns the admitted ones into task runs, and
 * defines the schema for signed results. QueueSignedJob first validates the request. Then, under
 * _transactionGate and one SQL savepoint, it settles replays through ExistingSignedJobResult and
 * the remote_worker_commands table, and only after that calls the admission callback. It writes
 * the command row, the ledger row and the job event together, so a thrown exception rolls back all
 * of them. Admitted jobs also get a Ready task run, a bound run snapshot and a RunConsumed
 * authorization event, whose count caps later runs. The read methods return ledger data, and
 * ListTerminalSignedJobRunsWithoutResult also checks it against signed_result_packages, a table
 * created by the migrations here.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
   /// <summary>
   /// Returns Conflict, Duplicate, Rejected or Queued. evaluateAdmission runs only when the request
   /// is valid and no earlier record exists for its command id or job id. It runs inside the lock
   /// and the savepoint, so anything it throws is rolled back and rethrown like any other failure.
   /// </summary>
   public RemoteWorkerQueueResult QueueSignedJob(
      SignedJobLedgerRequestV1 request,
      Func<SignedJobAdmissionV1> evaluateAdmission)
   {
      ArgumentNullException.ThrowIfNull(request);
      ArgumentNullException.ThrowIfNull(evaluateAdmission);
      // Validation runs before the lock, so a malformed request throws without touching the
      // database. It also guarantees the Remote extension that the next line dereferences.
      ValidateSignedJobLedgerRequest(request);
      var job = request.Job;
      var remote = job.TransportExtension!.Remote;
      // The lock serializes queueing calls on this repository instance, so the existence checks
      // and the inserts below cannot interleave with another caller's.
      lock (_transactionGate)
      {
         // Everything up to the release is one savepoint. The catch block rolls back to it, so a
         // failure partway through leaves no command, ledger row, task run or authorization event
         // behind.
         _database.Execute("SAVEPOINT queue_signed_job;");
         try
         {
            // Matches by command id or job id and prefers a command-id hit. If one row holds the
            // command id and another holds the job id, the CASE sorts the command row first and
            // LIMIT 1 keeps it.
            var existing = _database.Query(
               "SELECT job_id,content_hash,task_run_id,status,stable_code,message FROM signed_job_ledger WHERE command_id="
               + Q(request.CommandId.ToString("D")) + " OR job_id=" + Q(job.JobId)
               + " ORDER BY CASE WHEN command_id="
               + Q(request.CommandId.ToString("D")) + " THEN 0 ELSE 1 END LIMIT 1;")
               .SingleOrDefault();
            // Any earlier ledger row, accepted or rejected, ends the call here. A replay never
            // reaches admission and never consumes another run.
            if (existing is not null)
            {
               var result = ExistingSignedJobResult(request, existing);
               _database.Execute("RELEASE SAVEPOINT queue_signed_job;");
               return result;
            }
            // A command id that is in remote_worker_commands but has no ledger row is refused as a
            // conflict rather than queued a second time.
            if (_database.Query("SELECT 1 AS found FROM remote_worker_commands WHERE command_id="
               + Q(request.CommandId.ToString("D")) + " LIMIT 1;").Count > 0)
            {
               _database.Execute("RELEASE SAVEPOINT queue_signed_job;");
               return new RemoteWorkerQueueResult
               {
                  Outcome = RemoteWorkerQueueOutcome.Conflict,
                  CommandId = request.CommandId,
                  ReasonCode = "JOB_REPLAY_REJECTED",
                  Message = "CommandId already exists in the frozen v22 ledger without a v25 SignedJob record."
               };
            }
            // Admission is evaluated only after both replay checks. Run limits and the local task
            // state can still turn an allowed result into a rejection below.
            var admission = evaluateAdmission();
            Guid? taskRunId = null;
            var stableState = RemoteWorkerCommandState.Rejected;
            if (admission.Allowed)
            {
               // An allowed admission that lacks an authorization or a local task throws, which
               // rolls back the savepoint.
               var authorization = admission.Authorization
                  ?? throw new InvalidDataException("Allowed SignedJob admission requires an authorization.");
               var localTaskId = admission.LocalTaskId
                  ?? throw new InvalidDataException("Allowed SignedJob admission requires a local task.");
               // Counts the RunConsumed events already recorded for this authorization. Each
               // queued job adds one below, inside the same savepoint, so the count and the
               // created runs stay in step.
               var runs = _database.Query("SELECT COUNT(*) AS total FROM signed_task_authorization_events WHERE authorization_id="
                  + Q(authorization.AuthorizationId) + " AND event_type="
                  + ((int)SignedTaskAuthorizationEventType.RunConsumed).ToString() + ";")
                  .Select(row => I(row["total"])).Single();
               // Example: MaxRuns 3 with 3 consumed events rejects the job with
               // TASK_AUTHORIZATION_EXPIRED. With 2 events it proceeds, and the new event brings
               // the count to 3. A null MaxRuns never limits.
               if (authorization.MaxRuns is { } maxRuns && runs >= maxRuns)
               {
                  admission = admission with
                  {
                     Allowed = false,
                     StableCode = "TASK_AUTHORIZATION_EXPIRED",
                     Message = "TaskAuthorization run limit is exhausted."
                  };
               }
               else
               {
                  // A missing task throws instead of being recorded as a rejection, so no ledger
                  // row is written and a retry is evaluated afresh. A disabled task, by contrast,
                  // is stored as a rejection.
                  var task = GetTask(localTaskId)
                     ?? throw new SignedProtocolException("JOB_LOCAL_GATE_REJECTED", "Materialized local task is unavailable.");
                  if (!task.Enabled)
                     admission = admission with
                     {
                        Allowed = false,
                        StableCode = "JOB_LOCAL_GATE_REJECTED",
                        Message = "Materialized local task is disabled."
                     };
                  else
                  {
                     // Only this branch sets taskRunId. From here on, whether it has a value is
                     // what separates a queued job from a rejected one in every insert and in the
                     // returned outcome.
                     taskRunId = InsertTaskRun(task, null, null, null, TaskRunStatus.Ready, null);
                     var snapshot = new SignedBoundRunSnapshotV1
                     {
                        TaskRunId = taskRunId.Value.ToString("D"),
                        AuthorizationId = authorization.AuthorizationId,
                        BindingProfileId = authorization.BindingProfileId,
                        BindingProfileHash = authorization.BindingProfileHash,
                        TaskDefinitionId = authorization.TaskDefinitionId,
                        TaskDefinitionHash = authorization.TaskDefinitionHash,
                        PackageHash = authorization.PackageHash,
                        DeviceId = authorization.DeviceId,
                        DeviceKeyId = authorization.DeviceKeyId,
                        Scope = SignedTaskExecutionScope.Remote,
                        CreatedAtUtc = request.ReceivedAtUtc
                     };
                     // The snapshot fixes the authorization, binding profile, task definition,
                     // package and device values that the run was created under, keyed by the new
                     // task run id.
                     InsertSignedBoundRunSnapshot(snapshot);
                     InsertSignedTaskAuthorizationEvent(new SignedTaskAuthorizationEventV1
                     {
                        AuthorizationId = authorization.AuthorizationId,
                        EventType = SignedTaskAuthorizationEventType.RunConsumed,
                        StableCode = "TASK_AUTHORIZATION_RUN_CONSUMED",
                        Reason = "One remote SignedJob run was atomically created.",
                        TaskRunId = taskRunId.Value.ToString("D"),
                        RecordedAtUtc = request.ReceivedAtUtc
                     });
                     stableState = RemoteWorkerCommandState.Queued;
                  }
               }
            }
            // The redacted message is stored in both tables and returned, whether the job was
            // queued or rejected.
            var message = SecretRedactor.Redact(admission.Message);
            var commandText = request.CommandId.ToString("D");
            // The leading segment of TaskVersion goes into expected_task_version: "3.1" gives 3,
            // and a first segment that is not an integer, such as "v3", falls back to 1.
            var attempt = int.TryParse(job.TaskRef.TaskVersion.Split('.')[0], out var version) ? version : 1;
            // Rejected jobs are written too, with Rejected state and a NULL task run, so a later
            // replay of the same command finds them and returns the stored rejection.
            _database.Execute("INSERT INTO remote_worker_commands(command_id,controller_id,device_id,task_definition_id,expected_task_version,task_run_id,state,command_digest,issued_at_utc,expires_at_utc,received_at_utc,updated_at_utc,reason_code,message) VALUES("
               + $"{Q(commandText)},{Q(remote.ControllerId)},{Q(job.Target.DeviceId)},"
               + $"{Q(job.TaskRef.TaskDefinitionId)},{attempt},{QG(taskRunId)},"
               + $"{(int)stableState},{Q(request.CommandDigest)},{Q(job.Validity.IssuedAt)},"
               + $"{Q(job.Validity.ExpiresAt)},{Q(Iso(request.ReceivedAtUtc))},{Q(Now())},"
               + $"{Q(admission.StableCode)},{Q(message)});");
            // The ledger keeps the whole serialized job, which GetSignedJobResultSource later
            // deserializes. accepted_at_utc is filled only when a task run was created, and is
            // NULL otherwise.
            _database.Execute("INSERT INTO signed_job_ledger(job_id,command_id,tenant_id,controller_id,device_id,signer_key_id,content_hash,command_digest,task_definition_id,task_version,task_definition_hash,authorization_id,binding_profile_id,binding_profile_hash,priority,result_policy,status,task_run_id,stable_code,message,job_json,received_at_utc,accepted_at_utc) VALUES("
               + $"{Q(job.JobId)},{Q(commandText)},{Q(remote.TenantId)},{Q(remote.ControllerId)},"
               + $"{Q(job.Target.DeviceId)},{Q(job.SignerKeyId)},{Q(request.JobContentHash)},"
               + $"{Q(request.CommandDigest)},{Q(job.TaskRef.TaskDefinitionId)},{Q(job.TaskRef.TaskVersion)},"
               + $"{Q(job.TaskRef.TaskDefinitionHash)},{Q(job.AuthorizationRef.AuthorizationId)},"
               + $"{Q(job.AuthorizationRef.BindingProfileId)},{Q(job.AuthorizationRef.BindingProfileHash)},"
               + $"{Q(job.ExecutionPolicy.Priority)},{Q(job.ExecutionPolicy.ResultPolicy)},{(int)stableState},"
               + $"{QG(taskRunId)},{Q(admission.StableCode)},{Q(message)},"
               + $"{Q(ElnoRaJson.Serialize(job))},{Q(Iso(request.ReceivedAtUtc))},"
               + $"{(taskRunId.HasValue ? Q(Iso(request.ReceivedAtUtc)) : "NULL")});");
            InsertSignedJobEvent(job.JobId, taskRunId.HasValue ? "QUEUED" : "REJECTED",
               admission.StableCode, taskRunId, request.ReceivedAtUtc, message);
            if (taskRunId.HasValue)
            {
               // The local task name is looked up again for the event text and defaults to
               // "SignedJob" when GetTask returns null.
               AddEvent(new TaskEventRecord
               {
                  EventCode = "REMOTE_WORKER_COMMAND_QUEUED",
                  TaskRunId = taskRunId,
                  TaskName = GetTask(admission.LocalTaskId!.Value)?.Name ?? "SignedJob",
                  Action = $"job={job.JobId}; command={commandText}; controller={remote.ControllerId}; "
                     + $"taskDefinition={job.TaskRef.TaskDefinitionId}; "
                     + $"authorization={job.AuthorizationRef.AuthorizationId}"
               });
            }
            _database.Execute("RELEASE SAVEPOINT queue_signed_job;");
            return new RemoteWorkerQueueResult
            {
               Outcome = taskRunId.HasValue
                  ? RemoteWorkerQueueOutcome.Queued
                  : RemoteWorkerQueueOutcome.Rejected,
               CommandId = request.CommandId,
               TaskRunId = taskRunId,
               ReasonCode = admission.StableCode,
               Message = message
            };
         }
         catch
         {
            // Rolling back to the savepoint undoes this call's writes. The release then drops the
            // savepoint itself before the exception propagates to the caller.
            _database.Execute("ROLLBACK TO SAVEPOINT queue_signed_job;");
            _database.Execute("RELEASE SAVEPOINT queue_signed_job;");
            throw;
         }
      }
   }

   /// <summary>
   /// Reads one ledger row by job id, or returns null when none exists. The stored integer status
   /// is turned back into its state name in upper case, so the Queued state written for admitted
   /// jobs reads as "QUEUED".
   /// </summary>
   public SignedJobLedgerRecordV1? GetSignedJobLedger(string jobId)
   {
      var row = _database.Query(
         "SELECT job_id,command_id,content_hash,task_definition_hash,authorization_id,"
         + "binding_profile_hash,status,task_run_id,stable_code,received_at_utc FROM "
         + "signed_job_ledger WHERE job_id=" + Q(jobId) + " LIMIT 1;").SingleOrDefault();
      if (row is null)
         return null;
      return new SignedJobLedgerRecordV1
      {
         JobId = row["job_id"],
         CommandId = row["command_id"],
         ContentHash = row["content_hash"],
         TaskDefinitionHash = row["task_definition_hash"],
         AuthorizationId = row["authorization_id"],
         BindingProfileHash = row["binding_profile_hash"],
         Status = ((RemoteWorkerCommandState)I(row["status"])).ToString().ToUpperInvariant(),
         TaskRunId = row["task_run_id"],
         StableCode = row["stable_code"],
         ReceivedAtUtc = DateTimeOffset.Parse(row["received_at_utc"])
      };
   }

   /// <summary>
   /// Writes the snapshot's fields as columns and its full JSON alongside them. It is called only
   /// from QueueSignedJob while that method's savepoint is open.
   /// </summary>
   private void InsertSignedBoundRunSnapshot(SignedBoundRunSnapshotV1 snapshot)
   {
      _database.Execute("INSERT INTO signed_bound_run_snapshots(task_run_id,authorization_id,"
         + "binding_profile_id,binding_profile_hash,task_definition_id,task_definition_hash,"
         + "package_hash,device_id,device_key_id,execution_scope,snapshot_json,created_at_utc) "
         + "VALUES(" + Q(snapshot.TaskRunId) + "," + Q(snapshot.AuthorizationId) + ","
         + Q(snapshot.BindingProfileId) + "," + Q(snapshot.BindingProfileHash) + ","
         + Q(snapshot.TaskDefinitionId) + "," + Q(snapshot.TaskDefinitionHash) + ","
         + $"{Q(snapshot.PackageHash)},{Q(snapshot.DeviceId)},{Q(snapshot.DeviceKeyId)},"
         + $"{(int)snapshot.Scope},{Q(ElnoRaJson.Serialize(snapshot))},"
         + Q(Iso(snapshot.CreatedAtUtc)) + ");");
   }

   /// <summary>
   /// Appends one job event with a fresh id, made of "job-event-" followed by a 32-digit hex GUID.
   /// The same values are stored both as columns and as serialized JSON.
   /// </summary>
   private void InsertSignedJobEvent(
      string jobId,
      string eventType,
      string stableCode,
      Guid? taskRunId,
      DateTimeOffset recordedAtUtc,
      string message)
   {
      var eventId = "job-event-" + Guid.NewGuid().ToString("N");
      var json = ElnoRaJson.Serialize(new
      {
         eventId,
         jobId,
         eventType,
         stableCode,
         taskRunId = taskRunId?.ToString("D"),
         message,
         recordedAtUtc
      });
      _database.Execute("INSERT INTO signed_job_events(event_id,job_id,event_type,stable_code,"
         + "task_run_id,event_json,recorded_at_utc) VALUES(" + $"{Q(eventId)},{Q(jobId)},{Q(eventType)},"
         + $"{Q(stableCode)},{QG(taskRunId)},{Q(json)},{Q(Iso(recordedAtUtc))});");
   }

   /// <summary>
   /// Throws SIGNED_PROTOCOL_CONTRACT_INVALID in each of these cases: the Remote extension is
   /// missing, CommandId is empty, or the extension's command id differs ordinally from the
   /// lower-case hyphenated CommandId. It also throws when the receive time is unset, the command
   /// digest is not exactly 43 characters, or the content hash differs from the one recomputed from
   /// the job.
   /// </summary>
   private static void ValidateSignedJobLedgerRequest(SignedJobLedgerRequestV1 request)
   {
      SignedProtocolValidator.Validate(request.Job);
      var remote = request.Job.TransportExtension?.Remote;
      if (remote is null
         || request.CommandId == Guid.Empty
         || !string.Equals(remote.CommandId, request.CommandId.ToString("D"), StringComparison.Ordinal)
         || request.ReceivedAtUtc == default
         || request.CommandDigest.Length != 43
         || request.JobContentHash != SignedProtocolDigests.ComputeJobContentHash(request.Job))
      {
         throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID",
            "SignedJob ledger request is invalid.");
      }
      // This runs after the content hash has already matched the recomputed value, and
      // additionally checks that the value has the form of a SHA-256 digest.
      SignedProtocolValidator.RequireSha256Digest(request.JobContentHash, "JobContentHash");
   }

   /// <summary>
   /// Classifies a replay against the stored row. A different content hash or job id means an id is
   /// being reused for other signed content, which is a conflict. The command id itself is not
   /// compared, so a row found only by job id, with matching content, takes the same path as a
   /// command-id match.
   /// </summary>
   private static RemoteWorkerQueueResult ExistingSignedJobResult(
      SignedJobLedgerRequestV1 request,
      IReadOnlyDictionary<string, string> existing)
   {
      if (!string.Equals(existing["content_hash"], request.JobContentHash, StringComparison.Ordinal)
         || !string.Equals(existing["job_id"], request.Job.JobId, StringComparison.Ordinal))
      {
         return new RemoteWorkerQueueResult
         {
            Outcome = RemoteWorkerQueueOutcome.Conflict,
            CommandId = request.CommandId,
            ReasonCode = "JOB_CONTENT_REPLACED",
            Message = "CommandId or JobId was replayed with different signed content."
         };
      }
      // Only the Queued state counts as accepted, and QueueSignedJob writes only Queued or
      // Rejected. An accepted replay therefore reports Duplicate with its task run, and any other
      // state reports Rejected with the stored code and message.
      var accepted = I(existing["status"]) == (int)RemoteWorkerCommandState.Queued;
      return new RemoteWorkerQueueResult
      {
         Outcome = accepted ? RemoteWorkerQueueOutcome.Duplicate : RemoteWorkerQueueOutcome.Rejected,
         CommandId = request.CommandId,
         TaskRunId = string.IsNullOrWhiteSpace(existing["task_run_id"])
            ? null : Guid.Parse(existing["task_run_id"]),
         ReasonCode = accepted ? "DUPLICATE" : existing["stable_code"] ?? "JOB_LOCAL_GATE_REJECTED",
         Message = accepted ? "The SignedJob was already queued." : existing["message"] ?? "The SignedJob was rejected."
      };
   }
   /// <summary>
   /// Creates the signed result tables in one additive migration, then applies the portable import
   /// migration. Triggers abort any UPDATE or DELETE on packages, events, receipts and links.
   /// result_policy accepts only MetadataOnly, and a result, package hash and outcome can be
   /// receipted once. A job, command, result or task run can appear in at most one link.
   /// </summary>
   private void ApplySignedResultMigration()
   {
      ApplyAdditiveMigration(SignedResultMigrationVersion, """
      CREATE TABLE IF NOT EXISTS signed_result_packages(
          result_id TEXT PRIMARY KEY,
          package_hash TEXT NOT NULL UNIQUE,
          result_content_hash TEXT NOT NULL UNIQUE,
          job_id TEXT NULL UNIQUE,
          command_id TEXT NULL UNIQUE,
          device_id TEXT NOT NULL,
          device_signer_key_id TEXT NOT NULL,
          task_run_id TEXT NOT NULL UNIQUE,
          attempt_id TEXT NOT NULL,
          task_definition_id TEXT NOT NULL,
          task_definition_hash TEXT NOT NULL,
          authorization_id TEXT NOT NULL,
          binding_profile_hash TEXT NOT NULL,
          final_status TEXT NOT NULL,
          stable_result_code TEXT NOT NULL,
          artifact_manifest_hash TEXT NOT NULL,
          evidence_bundle_hash TEXT NOT NULL,
          external_action_receipt_hash TEXT NULL,
          result_policy TEXT NOT NULL CHECK(result_policy='MetadataOnly'),
          result_json TEXT NOT NULL,
          manifest_json TEXT NOT NULL,
          evidence_json TEXT NOT NULL,
          artifact_manifest_json TEXT NOT NULL,
          external_action_receipts_json TEXT NOT NULL,
          signature_jws TEXT NOT NULL,
          origin TEXT NOT NULL,
          created_at_utc TEXT NOT NULL,
          recorded_at_utc TEXT NOT NULL,
          FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE RESTRICT
      );
      CREATE INDEX IF NOT EXISTS idx_signed_result_packages_recorded
          ON signed_result_packages(recorded_at_utc DESC,result_id);
      CREATE INDEX IF NOT EXISTS idx_signed_result_packages_device
          ON signed_result_packages(device_id,recorded_at_utc DESC);
      CREATE TABLE IF NOT EXISTS signed_result_events(
          event_id TEXT PRIMARY KEY,
          result_id TEXT NOT NULL,
          event_type TEXT NOT NULL,
          stable_code TEXT NOT NULL,
          event_json TEXT NOT NULL,
          recorded_at_utc TEXT NOT NULL,
          FOREIGN KEY(result_id) REFERENCES signed_result_packages(result_id) ON DELETE RESTRICT
      );
      CREATE INDEX IF NOT EXISTS idx_signed_result_events_result
          ON signed_result_events(result_id,recorded_at_utc,event_id);
      CREATE TABLE IF NOT EXISTS signed_result_import_receipts(
          receipt_id TEXT PRIMARY KEY,
          result_id TEXT NOT NULL,
          package_hash TEXT NOT NULL,
          outcome TEXT NOT NULL,
          stable_code TEXT NOT NULL,
          recorded_at_utc TEXT NOT NULL,
          FOREIGN KEY(result_id) REFERENCES signed_result_packages(result_id) ON DELETE RESTRICT
      );
      CREATE UNIQUE INDEX IF NOT EXISTS idx_signed_result_receipts_idempotent
          ON signed_result_import_receipts(result_id,package_hash,outcome);
      CREATE TABLE IF NOT EXISTS signed_job_result_links(
          job_id TEXT PRIMARY KEY,
          command_id TEXT NOT NULL UNIQUE,
          result_id TEXT NOT NULL UNIQUE,
          task_run_id TEXT NOT NULL UNIQUE,
          linked_at_utc TEXT NOT NULL,
          FOREIGN KEY(job_id) REFERENCES signed_job_ledger(job_id) ON DELETE RESTRICT,
          FOREIGN KEY(result_id) REFERENCES signed_result_packages(result_id) ON DELETE RESTRICT,
          FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE RESTRICT
      );
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_packages_no_update
          BEFORE UPDATE ON signed_result_packages
          BEGIN SELECT RAISE(ABORT,'signed result packages are immutable'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_packages_no_delete
          BEFORE DELETE ON signed_result_packages
          BEGIN SELECT RAISE(ABORT,'signed result packages are immutable'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_events_no_update
          BEFORE UPDATE ON signed_result_events
          BEGIN SELECT RAISE(ABORT,'signed result events are append-only'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_events_no_delete
          BEFORE DELETE ON signed_result_events
          BEGIN SELECT RAISE(ABORT,'signed result events are append-only'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_import_receipts_no_update
          BEFORE UPDATE ON signed_result_import_receipts
          BEGIN SELECT RAISE(ABORT,'signed result import receipts are immutable'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_import_receipts_no_delete
          BEFORE DELETE ON signed_result_import_receipts
          BEGIN SELECT RAISE(ABORT,'signed result import receipts are immutable'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_job_result_links_no_update
          BEFORE UPDATE ON signed_job_result_links
          BEGIN SELECT RAISE(ABORT,'signed job result links are immutable'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_job_result_links_no_delete
          BEFORE DELETE ON signed_job_result_links
          BEGIN SELECT RAISE(ABORT,'signed job result links are immutable'); END;
      """);
      // Runs after the first migration on every call to this method.
      ApplySignedResultPortableImportMigration();
   }

   /// <summary>
   /// Adds a separate store for imported result packages: the same result columns plus the trusted
   /// signer key id, thumbprint, JWK and verification time. origin and verification_method each
   /// accept a single value, and receipt outcomes are limited to IMPORTED or DUPLICATE.
   /// UNIQUE(result_id,package_hash) lets receipts reference that pair as a composite foreign key.
   /// </summary>
   private void ApplySignedResultPortableImportMigration()
   {
      ApplyAdditiveMigration(SignedResultPortableImportMigrationVersion, """
      CREATE TABLE IF NOT EXISTS signed_result_portable_imports(
          result_id TEXT PRIMARY KEY,
          package_hash TEXT NOT NULL UNIQUE,
          result_content_hash TEXT NOT NULL UNIQUE,
          job_id TEXT NULL UNIQUE,
          command_id TEXT NULL UNIQUE,
          device_id TEXT NOT NULL,
          device_signer_key_id TEXT NOT NULL,
          task_run_id TEXT NOT NULL UNIQUE,
          attempt_id TEXT NOT NULL,
          task_definition_id TEXT NOT NULL,
          task_definition_hash TEXT NOT NULL,
          authorization_id TEXT NOT NULL,
          binding_profile_hash TEXT NOT NULL,
          final_status TEXT NOT NULL,
          stable_result_code TEXT NOT NULL,
          artifact_manifest_hash TEXT NOT NULL,
          evidence_bundle_hash TEXT NOT NULL,
          external_action_receipt_hash TEXT NULL,
          result_policy TEXT NOT NULL CHECK(result_policy='MetadataOnly'),
          result_json TEXT NOT NULL,
          manifest_json TEXT NOT NULL,
          evidence_json TEXT NOT NULL,
          artifact_manifest_json TEXT NOT NULL,
          external_action_receipts_json TEXT NOT NULL,
          signature_jws TEXT NOT NULL,
          origin TEXT NOT NULL CHECK(origin='PACKAGE_IMPORTED'),
          trusted_signer_key_id TEXT NOT NULL,
          trusted_signer_jwk_thumbprint TEXT NOT NULL,
          trusted_signer_jwk_json TEXT NOT NULL,
          verification_method TEXT NOT NULL
              CHECK(verification_method='TRUSTED_DEVICE_JWK_ES256'),
          verified_at_utc TEXT NOT NULL,
          created_at_utc TEXT NOT NULL,
          imported_at_utc TEXT NOT NULL,
          UNIQUE(result_id,package_hash)
      );
      CREATE INDEX IF NOT EXISTS idx_signed_result_portable_imports_recorded
          ON signed_result_portable_imports(imported_at_utc DESC,result_id);
      CREATE INDEX IF NOT EXISTS idx_signed_result_portable_imports_device
          ON signed_result_portable_imports(device_id,imported_at_utc DESC);
      CREATE TABLE IF NOT EXISTS signed_result_portable_import_receipts(
          receipt_id TEXT PRIMARY KEY,
          result_id TEXT NOT NULL,
          package_hash TEXT NOT NULL,
          outcome TEXT NOT NULL CHECK(outcome IN ('IMPORTED','DUPLICATE')),
          stable_code TEXT NOT NULL,
          recorded_at_utc TEXT NOT NULL,
          FOREIGN KEY(result_id,package_hash)
              REFERENCES signed_result_portable_imports(result_id,package_hash)
              ON DELETE RESTRICT
      );
      CREATE UNIQUE INDEX IF NOT EXISTS idx_signed_result_portable_receipts_idempotent
          ON signed_result_portable_import_receipts(result_id,package_hash,outcome);
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_portable_imports_no_update
          BEFORE UPDATE ON signed_result_portable_imports
          BEGIN SELECT RAISE(ABORT,'portable signed result imports are immutable'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_portable_imports_no_delete
          BEFORE DELETE ON signed_result_portable_imports
          BEGIN SELECT RAISE(ABORT,'portable signed result imports are immutable'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_portable_receipts_no_update
          BEFORE UPDATE ON signed_result_portable_import_receipts
          BEGIN SELECT RAISE(ABORT,'portable signed result import receipts are immutable'); END;
      CREATE TRIGGER IF NOT EXISTS trg_signed_result_portable_receipts_no_delete
          BEFORE DELETE ON signed_result_portable_import_receipts
          BEGIN SELECT RAISE(ABORT,'portable signed result import receipts are immutable'); END;
      """);
   }

   /// <summary>
   /// Finds the ledger row that created the given task run and rebuilds the signed job from its
   /// stored JSON, along with the content hash and command digest recorded at queue time. Returns
   /// null when no ledger row names this run.
   /// </summary>
   public SignedJobResultSourceV1? GetSignedJobResultSource(Guid taskRunId)
   {
      var row = _database.Query(
         "SELECT job_json,content_hash,command_digest,task_run_id FROM signed_job_ledger "
         + "WHERE task_run_id=" + Q(taskRunId.ToString("D")) + " LIMIT 1;").SingleOrDefault();
      return row is null ? null : new SignedJobResultSourceV1
      {
         Job = ElnoRaJson.Deserialize<SignedJobV1>(row["job_json"]),
         JobContentHash = row["content_hash"],
         CommandDigest = row["command_digest"],
         TaskRunId = Guid.Parse(row["task_run_id"])
      };
   }

   /// <summary>
   /// Lists task runs created by signed jobs that have no signed result package yet, oldest
   /// received first. ToArray materializes the ids before the filter issues its own queries for
   /// each id. The limit is clamped to 1 through 500: 0 yields at most 1 id, and 800 yields at most
   /// 500.
   /// </summary>
   public IReadOnlyList<Guid> ListTerminalSignedJobRunsWithoutResult(int limit = 50)
      => _database.Query(
         "SELECT task_run_id FROM signed_job_ledger WHERE task_run_id IS NOT NULL "
         + "AND task_run_id NOT IN (SELECT task_run_id FROM signed_result_packages) ORDER BY "
         + "received_at_utc;")
         .Select(row => Guid.Parse(row["task_run_id"]))
         .ToArray()
         .Where(id =>
         {
            // A run id recorded in the ledger can lack a run here, and such an id is skipped.
            var run = GetRun(id);
            // A run is kept only when its status is terminal and none of the at most 1000 events
            // returned by ListEvents is SIGNED_RESULT_SEAL_REJECTED, so runs whose seal was
            // rejected are not offered again.
            return run is not null && TaskStateMachine.IsTerminal(run.Status)
               && !ListEvents(id, 1000).Any(item => item.EventCode == "SIGNED_RESULT_SEAL_REJECTED");
         })
         .Take(Math.Clamp(limit, 1, 500))
         .ToArray();

   /// <summary>
   /// Convenience overload that passes null as the fourth argument of the full SaveSignedResult.
   /// </summary>
   public SignedResultImportReceiptV1 SaveSignedResult(
      SignedResultSubmissionV1 submission,
      string origin,
      DateTimeOffset recordedAtUtc)
      => SaveSignedResult(submission, origin, recordedAtUtc, null);
}
