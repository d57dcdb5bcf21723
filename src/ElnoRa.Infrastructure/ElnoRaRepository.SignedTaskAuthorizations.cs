/*
 * Persists the signed-task binding and authorization records in SQLite and reads them back, one
 * table per record kind, with each record's full serialized JSON kept next to the columns used to
 * look it up. A migration creates the tables and adds triggers that reject every UPDATE and
 * DELETE, so rows can only be inserted and read. Binding profiles come first, then authorizations,
 * which reference their profile and package. QueueSignedTaskRun then spends one authorized run at
 * a time, counting earlier consumption events against the run limit. Multi-row writes take
 * _transactionGate and a named savepoint so that either all of their rows land or none do.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// Registers the schema script with ApplyAdditiveMigration under
    /// SignedTaskBindingAuthorizationMigrationVersion. Every CREATE uses IF NOT EXISTS, so running
    /// the script again against an existing database leaves the tables, indexes and triggers as
    /// they are. The partial unique index allows at most one event with event_type 1 for each
    /// authorization and task run, counting only rows whose task_run_id is set. The trigger pairs
    /// make profiles, entries, authorizations, events, run snapshots and remote registrations
    /// insert-only, so any later change means writing new rows.
    /// </summary>
    private void ApplySignedTaskBindingAuthorizationMigration()
    {
        ApplyAdditiveMigration(
            SignedTaskBindingAuthorizationMigrationVersion,
            """
            CREATE TABLE IF NOT EXISTS signed_task_binding_profiles(
                binding_profile_id TEXT PRIMARY KEY,
                device_id TEXT NOT NULL,
                device_key_id TEXT NOT NULL,
                package_hash TEXT NOT NULL,
                task_definition_id TEXT NOT NULL,
                task_definition_hash TEXT NOT NULL,
                binding_profile_hash TEXT NOT NULL UNIQUE,
                status INTEGER NOT NULL,
                validation_code TEXT NOT NULL,
                profile_json TEXT NOT NULL,
                created_at_utc TEXT NOT NULL,
                validated_at_utc TEXT NOT NULL,
                FOREIGN KEY(package_hash) REFERENCES signed_task_packages(package_hash)
                    ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS signed_task_binding_entries(
                binding_profile_id TEXT NOT NULL,
                slot_key TEXT NOT NULL,
                local_value TEXT NOT NULL,
                entry_json TEXT NOT NULL,
                PRIMARY KEY(binding_profile_id,slot_key),
                FOREIGN KEY(binding_profile_id)
                    REFERENCES signed_task_binding_profiles(binding_profile_id)
                    ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS signed_task_authorizations(
                authorization_id TEXT PRIMARY KEY,
                device_id TEXT NOT NULL,
                device_key_id TEXT NOT NULL,
                package_hash TEXT NOT NULL,
                binding_profile_id TEXT NOT NULL,
                binding_profile_hash TEXT NOT NULL,
                task_definition_id TEXT NOT NULL,
                task_definition_hash TEXT NOT NULL,
                authorization_seal_hash TEXT NOT NULL UNIQUE,
                manual_allowed INTEGER NOT NULL,
                scheduled_allowed INTEGER NOT NULL,
                unattended_allowed INTEGER NOT NULL,
                remote_allowed INTEGER NOT NULL,
                valid_from_utc TEXT NOT NULL,
                valid_until_utc TEXT NOT NULL,
                max_runs INTEGER NULL,
                authorization_json TEXT NOT NULL,
                created_at_utc TEXT NOT NULL,
                FOREIGN KEY(package_hash) REFERENCES signed_task_packages(package_hash)
                    ON DELETE RESTRICT,
                FOREIGN KEY(binding_profile_id)
                    REFERENCES signed_task_binding_profiles(binding_profile_id)
                    ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS signed_task_authorization_events(
                event_id TEXT PRIMARY KEY,
                authorization_id TEXT NOT NULL,
                event_type INTEGER NOT NULL,
                stable_code TEXT NOT NULL,
                reason TEXT NOT NULL,
                task_run_id TEXT NULL,
                event_json TEXT NOT NULL,
                recorded_at_utc TEXT NOT NULL,
                FOREIGN KEY(authorization_id)
                    REFERENCES signed_task_authorizations(authorization_id)
                    ON DELETE RESTRICT
            );
            CREATE UNIQUE INDEX IF NOT EXISTS idx_signed_task_auth_run_consumed
                ON signed_task_authorization_events(authorization_id,task_run_id)
                WHERE event_type=1 AND task_run_id IS NOT NULL;
            CREATE INDEX IF NOT EXISTS idx_signed_task_auth_events
                ON signed_task_authorization_events(authorization_id,recorded_at_utc);
            CREATE TABLE IF NOT EXISTS signed_task_local_tasks(
                package_hash TEXT NOT NULL,
                binding_profile_id TEXT NOT NULL,
                task_definition_guid TEXT NOT NULL UNIQUE,
                created_at_utc TEXT NOT NULL,
                PRIMARY KEY(package_hash,binding_profile_id),
                FOREIGN KEY(package_hash) REFERENCES signed_task_packages(package_hash)
                    ON DELETE RESTRICT,
                FOREIGN KEY(binding_profile_id)
                    REFERENCES signed_task_binding_profiles(binding_profile_id)
                    ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS signed_bound_run_snapshots(
                task_run_id TEXT PRIMARY KEY,
                authorization_id TEXT NOT NULL,
                binding_profile_id TEXT NOT NULL,
                binding_profile_hash TEXT NOT NULL,
                task_definition_id TEXT NOT NULL,
                task_definition_hash TEXT NOT NULL,
                package_hash TEXT NOT NULL,
                device_id TEXT NOT NULL,
                device_key_id TEXT NOT NULL,
                execution_scope INTEGER NOT NULL,
                snapshot_json TEXT NOT NULL,
                created_at_utc TEXT NOT NULL,
                FOREIGN KEY(task_run_id) REFERENCES task_runs(id) ON DELETE RESTRICT,
                FOREIGN KEY(authorization_id)
                    REFERENCES signed_task_authorizations(authorization_id)
                    ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS signed_remote_task_registrations(
                registration_id TEXT PRIMARY KEY,
                authorization_id TEXT NOT NULL,
                device_id TEXT NOT NULL,
                task_definition_id TEXT NOT NULL,
                binding_profile_hash TEXT NOT NULL,
                eligible INTEGER NOT NULL,
                reason_code TEXT NOT NULL,
                registration_json TEXT NOT NULL,
                registered_at_utc TEXT NOT NULL,
                valid_until_utc TEXT NOT NULL,
                FOREIGN KEY(authorization_id)
                    REFERENCES signed_task_authorizations(authorization_id)
                    ON DELETE RESTRICT
            );
            CREATE TRIGGER IF NOT EXISTS trg_signed_binding_profiles_no_update
                BEFORE UPDATE ON signed_task_binding_profiles
                BEGIN SELECT RAISE(ABORT,'signed binding profiles are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_binding_profiles_no_delete
                BEFORE DELETE ON signed_task_binding_profiles
                BEGIN SELECT RAISE(ABORT,'signed binding profiles are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_binding_entries_no_update
                BEFORE UPDATE ON signed_task_binding_entries
                BEGIN SELECT RAISE(ABORT,'signed binding entries are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_binding_entries_no_delete
                BEFORE DELETE ON signed_task_binding_entries
                BEGIN SELECT RAISE(ABORT,'signed binding entries are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_authorizations_no_update
                BEFORE UPDATE ON signed_task_authorizations
                BEGIN SELECT RAISE(ABORT,'signed task authorizations are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_authorizations_no_delete
                BEFORE DELETE ON signed_task_authorizations
                BEGIN SELECT RAISE(ABORT,'signed task authorizations are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_authorization_events_no_update
                BEFORE UPDATE ON signed_task_authorization_events
                BEGIN SELECT RAISE(ABORT,'signed authorization events are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_authorization_events_no_delete
                BEFORE DELETE ON signed_task_authorization_events
                BEGIN SELECT RAISE(ABORT,'signed authorization events are append-only'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_bound_runs_no_update
                BEFORE UPDATE ON signed_bound_run_snapshots
                BEGIN SELECT RAISE(ABORT,'signed bound run snapshots are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_bound_runs_no_delete
                BEFORE DELETE ON signed_bound_run_snapshots
                BEGIN SELECT RAISE(ABORT,'signed bound run snapshots are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_remote_registrations_no_update
                BEFORE UPDATE ON signed_remote_task_registrations
                BEGIN SELECT RAISE(ABORT,'remote task registrations are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_remote_registrations_no_delete
                BEFORE DELETE ON signed_remote_task_registrations
                BEGIN SELECT RAISE(ABORT,'remote task registrations are immutable'); END;
            """);
    }

    /// <summary>
    /// Stores a binding profile together with one entry row per slot, holding the device-local
    /// value for that slot. The rows are written in a single savepoint, so a failure partway leaves
    /// no partial profile behind.
    /// </summary>
    public void SaveSignedTaskBindingProfile(
        SignedTaskBindingProfileV1 profile,
        IReadOnlyDictionary<string, string> localValues)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(localValues);
        // Validation runs before the lock is taken, so an invalid profile is rejected without
        // touching the database.
        SignedTaskBindingAuthorizationValidator.Validate(profile, allowPlaceholderHash: true);
        // The set of slot keys, compared ordinally, must equal the set of dictionary keys exactly.
        // For example, entries {"a","b"} with local values keyed {"a"} or {"a","b","c"} both
        // throw. Each supplied value must also be non-blank.
        if (!profile.Entries.Select(entry => entry.SlotKey).ToHashSet(StringComparer.Ordinal)
            .SetEquals(localValues.Keys)
            || localValues.Values.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidDataException("Binding local values do not match the signed profile.");
        }

        // Holding the gate keeps other gated writers from running their statements between this
        // savepoint and its release.
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT save_signed_binding_profile;");
            try
            {
                // A plain INSERT, so saving a profile whose id or binding_profile_hash already
                // exists fails on the key constraint. The update trigger also rules out
                // overwriting an existing profile.
                _database.Execute(
                    "INSERT INTO signed_task_binding_profiles(binding_profile_id,device_id,device_key_id,package_hash,task_definition_id,task_definition_hash,binding_profile_hash,status,validation_code,profile_json,created_at_utc,validated_at_utc) VALUES(" +
                    Q(profile.BindingProfileId) + "," + Q(profile.DeviceId) + "," + Q(profile.DeviceKeyId) + "," +
                    Q(profile.PackageHash) + "," + Q(profile.TaskDefinitionId) + "," + Q(profile.TaskDefinitionHash) + "," +
                    $"{Q(profile.BindingProfileHash)},{(int)profile.Status}," + Q(profile.ValidationCode) + "," +
                    Q(ElnoRaJson.Serialize(profile)) + "," + Q(profile.CreatedAt) + "," + Q(profile.ValidatedAt) + ");");
                // If Entries lists the same slot key twice, the hash-set check above still passes.
                // The second insert then breaks the (binding_profile_id, slot_key) primary key and
                // the whole profile rolls back.
                foreach (var entry in profile.Entries)
                {
                    _database.Execute(
                        "INSERT INTO signed_task_binding_entries(binding_profile_id,slot_key,local_value,entry_json) VALUES(" +
                        Q(profile.BindingProfileId) + "," + Q(entry.SlotKey) + "," +
                        Q(localValues[entry.SlotKey]) + "," + Q(ElnoRaJson.Serialize(entry)) + ");");
                }
                _database.Execute("RELEASE SAVEPOINT save_signed_binding_profile;");
            }
            catch
            {
                // ROLLBACK TO undoes the writes but keeps the savepoint open on the stack. The
                // RELEASE that follows removes it before the exception is rethrown.
                _database.Execute("ROLLBACK TO SAVEPOINT save_signed_binding_profile;");
                _database.Execute("RELEASE SAVEPOINT save_signed_binding_profile;");
                throw;
            }
        }
    }

    /// <summary>
    /// Returns the profile deserialized from its stored JSON rather than rebuilt from the columns,
    /// or null when no row has that id.
    /// </summary>
    public SignedTaskBindingProfileV1? GetSignedTaskBindingProfile(string bindingProfileId)
    {
        var row = _database.Query(
            "SELECT profile_json FROM signed_task_binding_profiles WHERE binding_profile_id=" +
            Q(bindingProfileId) + " LIMIT 1;").SingleOrDefault();
        return row is null
            ? null
            : ElnoRaJson.Deserialize<SignedTaskBindingProfileV1>(row["profile_json"]);
    }

    /// <summary>
    /// A null packageHash lists every profile; otherwise only that package's profiles are listed.
    /// Rows are sorted by the stored created_at_utc text, newest first.
    /// </summary>
    public IReadOnlyList<SignedTaskBindingProfileV1> ListSignedTaskBindingProfiles(
        string? packageHash = null)
        => _database.Query(
            "SELECT profile_json FROM signed_task_binding_profiles" +
            (packageHash is null ? "" : " WHERE package_hash=" + Q(packageHash)) +
            " ORDER BY created_at_utc DESC;")
            .Select(row => ElnoRaJson.Deserialize<SignedTaskBindingProfileV1>(row["profile_json"]))
            .ToArray();

    /// <summary>
    /// Returns slot key to local value with ordinal key matching. An unknown profile id yields an
    /// empty dictionary, not null.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetSignedTaskBindingLocalValues(
        string bindingProfileId)
        => _database.Query(
            "SELECT slot_key,local_value FROM signed_task_binding_entries WHERE binding_profile_id=" +
            Q(bindingProfileId) + " ORDER BY slot_key;")
            .ToDictionary(row => row["slot_key"], row => row["local_value"], StringComparer.Ordinal);

    /// <summary>
    /// Records an authorization and its Granted event together, so no authorization row exists
    /// without the event that grants it.
    /// </summary>
    public void SaveSignedTaskAuthorization(SignedTaskAuthorizationV1 authorization)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        // Validation happens before the lock, so invalid input never opens a savepoint.
        SignedTaskBindingAuthorizationValidator.Validate(authorization, allowPlaceholderHash: true);
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT save_signed_authorization;");
            try
            {
                // The four allowed flags are written as separate integer columns. A null MaxRuns
                // is stored as SQL NULL, which QueueSignedTaskRun treats as no run limit.
                _database.Execute(
                    "INSERT INTO signed_task_authorizations(authorization_id,device_id,device_key_id,package_hash,binding_profile_id,binding_profile_hash,task_definition_id,task_definition_hash,authorization_seal_hash,manual_allowed,scheduled_allowed,unattended_allowed,remote_allowed,valid_from_utc,valid_until_utc,max_runs,authorization_json,created_at_utc) VALUES(" +
                    Q(authorization.AuthorizationId) + "," + Q(authorization.DeviceId) + "," +
                    Q(authorization.DeviceKeyId) + "," + Q(authorization.PackageHash) + "," +
                    Q(authorization.BindingProfileId) + "," + Q(authorization.BindingProfileHash) + "," +
                    Q(authorization.TaskDefinitionId) + "," + Q(authorization.TaskDefinitionHash) + "," +
                    $"{Q(authorization.AuthorizationSealHash)},{B(authorization.ManualAllowed)}," +
                    $"{B(authorization.ScheduledAllowed)},{B(authorization.UnattendedAllowed)}," +
                    $"{B(authorization.RemoteAllowed)}," + Q(authorization.ValidFrom) + "," +
                    Q(authorization.ValidUntil) + "," +
                    $"{(authorization.MaxRuns is null ? "NULL" : authorization.MaxRuns.Value.ToString())}," +
                    Q(ElnoRaJson.Serialize(authorization)) + "," + Q(authorization.CreatedAt) + ");");
                // The Granted event takes its timestamp from the authorization's CreatedAt. If
                // that text cannot be parsed, DateTimeOffset.Parse throws and the authorization
                // insert above is rolled back too.
                InsertSignedTaskAuthorizationEvent(new SignedTaskAuthorizationEventV1
                {
                    AuthorizationId = authorization.AuthorizationId,
                    EventType = SignedTaskAuthorizationEventType.Granted,
                    StableCode = "TASK_AUTHORIZATION_GRANTED",
                    Reason = "Exact local authorization grant recorded.",
                    RecordedAtUtc = DateTimeOffset.Parse(authorization.CreatedAt)
                });
                _database.Execute("RELEASE SAVEPOINT save_signed_authorization;");
            }
            catch
            {
                _database.Execute("ROLLBACK TO SAVEPOINT save_signed_authorization;");
                _database.Execute("RELEASE SAVEPOINT save_signed_authorization;");
                throw;
            }
        }
    }

    /// <summary>
    /// Looks up by authorization id and deserializes authorization_json. Returns null when there is
    /// no match.
    /// </summary>
    public SignedTaskAuthorizationV1? GetSignedTaskAuthorization(string authorizationId)
    {
        var row = _database.Query(
            "SELECT authorization_json FROM signed_task_authorizations WHERE authorization_id=" +
            Q(authorizationId) + " LIMIT 1;").SingleOrDefault();
        return row is null
            ? null
            : ElnoRaJson.Deserialize<SignedTaskAuthorizationV1>(row["authorization_json"]);
    }

    /// <summary>
    /// Same filter and newest-first ordering as ListSignedTaskBindingProfiles, applied to
    /// authorizations.
    /// </summary>
    public IReadOnlyList<SignedTaskAuthorizationV1> ListSignedTaskAuthorizations(
        string? packageHash = null)
        => _database.Query(
            "SELECT authorization_json FROM signed_task_authorizations" +
            (packageHash is null ? "" : " WHERE package_hash=" + Q(packageHash)) +
            " ORDER BY created_at_utc DESC;")
            .Select(row => ElnoRaJson.Deserialize<SignedTaskAuthorizationV1>(row["authorization_json"]))
            .ToArray();

    /// <summary>
    /// Appends a single event under the same gate that the savepoint-based writers use. The insert
    /// itself checks the event and redacts its reason.
    /// </summary>
    public void RecordSignedTaskAuthorizationEvent(SignedTaskAuthorizationEventV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (_transactionGate) InsertSignedTaskAuthorizationEvent(value);
    }

    /// <summary>
    /// Events are returned oldest first. event_id breaks ties between events recorded at the same
    /// instant, which keeps the order stable across calls.
    /// </summary>
    public IReadOnlyList<SignedTaskAuthorizationEventV1> ListSignedTaskAuthorizationEvents(
        string authorizationId)
        => _database.Query(
            "SELECT event_json FROM signed_task_authorization_events WHERE authorization_id=" +
            Q(authorizationId) + " ORDER BY recorded_at_utc,event_id;")
            .Select(row => ElnoRaJson.Deserialize<SignedTaskAuthorizationEventV1>(row["event_json"]))
            .ToArray();

    /// <summary>
    /// Links a package and binding profile pair to the local task definition created for it. The
    /// primary key allows only one link per pair, and the unique guid column stops one task
    /// definition from being linked to two pairs. Writes a single row and does not take
    /// _transactionGate.
    /// </summary>
    public void SaveSignedTaskLocalTask(
        string packageHash,
        string bindingProfileId,
        Guid taskDefinitionGuid,
        DateTimeOffset createdAtUtc)
        => _database.Execute(
            "INSERT INTO signed_task_local_tasks(package_hash,binding_profile_id,task_definition_guid,created_at_utc) VALUES(" +
            $"{Q(packageHash)},{Q(bindingProfileId)},{Q(taskDefinitionGuid.ToString("D"))},{Q(Iso(createdAtUtc))});");

    /// <summary>
    /// The "D" format used when saving is what Guid.Parse reads back here. Returns null when the
    /// pair has no linked task.
    /// </summary>
    public Guid? GetSignedTaskLocalTask(string packageHash, string bindingProfileId)
    {
        var row = _database.Query(
            "SELECT task_definition_guid FROM signed_task_local_tasks WHERE package_hash=" +
            Q(packageHash) + " AND binding_profile_id=" + Q(bindingProfileId) + " LIMIT 1;").SingleOrDefault();
        return row is null ? null : Guid.Parse(row["task_definition_guid"]);
    }

    /// <summary>
    /// Creates one task run against an authorization and spends one of its runs. The limit check,
    /// run creation, snapshot and consumption event all happen inside one gated savepoint. Because
    /// the check and the insert share that savepoint, two callers that both use the gate cannot
    /// each pass the check for the last remaining run.
    /// </summary>
    public Guid QueueSignedTaskRun(
        Guid localTaskId,
        SignedTaskAuthorizationV1 authorization,
        SignedBoundRunSnapshotV1 snapshot)
    {
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT queue_signed_task_run;");
            try
            {
                // Counts the authorization's RunConsumed events so far. Every successful call here
                // adds exactly one such event.
                var consumedCount = _database.Query(
                    "SELECT COUNT(*) AS total FROM signed_task_authorization_events WHERE authorization_id=" +
                    Q(authorization.AuthorizationId) + $" AND event_type={(int)SignedTaskAuthorizationEventType.RunConsumed};")
                    .Select(row => I(row["total"])).Single();
                // With MaxRuns 3, three consumed events make this throw, while two allow a third
                // run. A null MaxRuns skips the check entirely.
                if (authorization.MaxRuns is { } max && consumedCount >= max)
                {
                    throw new SignedProtocolException("TASK_AUTHORIZATION_EXPIRED", "TaskAuthorization run limit is exhausted.");
                }
                // The run is queued before the snapshot is written because
                // signed_bound_run_snapshots.task_run_id is a foreign key to task_runs(id).
                var id = QueueTask(localTaskId);
                // The caller's snapshot is copied with the new run id, so the snapshot row, its
                // JSON and the event below all carry the same id.
                var boundSnapshot = snapshot with { TaskRunId = id.ToString("D") };
                _database.Execute(
                    "INSERT INTO signed_bound_run_snapshots(task_run_id,authorization_id,binding_profile_id,binding_profile_hash,task_definition_id,task_definition_hash,package_hash,device_id,device_key_id,execution_scope,snapshot_json,created_at_utc) VALUES(" +
                    Q(boundSnapshot.TaskRunId) + "," + Q(boundSnapshot.AuthorizationId) + "," +
                    Q(boundSnapshot.BindingProfileId) + "," + Q(boundSnapshot.BindingProfileHash) + "," +
                    Q(boundSnapshot.TaskDefinitionId) + "," + Q(boundSnapshot.TaskDefinitionHash) + "," +
                    Q(boundSnapshot.PackageHash) + "," + Q(boundSnapshot.DeviceId) + "," +
                    $"{Q(boundSnapshot.DeviceKeyId)},{(int)boundSnapshot.Scope}," +
                    Q(ElnoRaJson.Serialize(boundSnapshot)) + "," + Q(Iso(boundSnapshot.CreatedAtUtc)) + ");");
                // This event is what the count above reads on later calls. The partial unique
                // index also blocks a second consumption event for the same run.
                InsertSignedTaskAuthorizationEvent(new SignedTaskAuthorizationEventV1
                {
                    AuthorizationId = authorization.AuthorizationId,
                    EventType = SignedTaskAuthorizationEventType.RunConsumed,
                    StableCode = "TASK_AUTHORIZATION_RUN_CONSUMED",
                    Reason = "One authorized run was atomically created.",
                    TaskRunId = id.ToString("D"),
                    RecordedAtUtc = boundSnapshot.CreatedAtUtc
                });
                _database.Execute("RELEASE SAVEPOINT queue_signed_task_run;");
                return id;
            }
            catch
            {
                // Any failure, including the run-limit exception, rolls back everything written
                // since the savepoint before the exception is rethrown.
                _database.Execute("ROLLBACK TO SAVEPOINT queue_signed_task_run;");
                _database.Execute("RELEASE SAVEPOINT queue_signed_task_run;");
                throw;
            }
        }
    }

    /// <summary>
    /// Returns the snapshot stored for a run, or null for runs not created through
    /// QueueSignedTaskRun.
    /// </summary>
    public SignedBoundRunSnapshotV1? GetSignedBoundRunSnapshot(Guid taskRunId)
    {
        var row = _database.Query(
            "SELECT snapshot_json FROM signed_bound_run_snapshots WHERE task_run_id=" +
            Q(taskRunId.ToString("D")) + " LIMIT 1;").SingleOrDefault();
        return row is null
            ? null
            : ElnoRaJson.Deserialize<SignedBoundRunSnapshotV1>(row["snapshot_json"]);
    }

    /// <summary>
    /// Validates the registration, then stores it in one insert without taking the gate. The
    /// indexed columns come from Payload, while registration_json holds the whole registration
    /// object.
    /// </summary>
    public void SaveRemoteTaskRegistration(RemoteTaskRegistrationV1 registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        SignedTaskBindingAuthorizationValidator.Validate(registration);
        _database.Execute(
            "INSERT INTO signed_remote_task_registrations(registration_id,authorization_id,device_id,task_definition_id,binding_profile_hash,eligible,reason_code,registration_json,registered_at_utc,valid_until_utc) VALUES(" +
            Q(registration.Payload.RegistrationId) + "," + Q(registration.Payload.AuthorizationId) + "," +
            Q(registration.Payload.DeviceId) + "," + Q(registration.Payload.TaskDefinitionId) + "," +
            Q(registration.Payload.BindingProfileHash) + "," +
            $"{B(registration.Payload.Eligible)},{Q(registration.Payload.ReasonCode)}," +
            Q(ElnoRaJson.Serialize(registration)) + "," + Q(registration.Payload.RegisteredAt) + "," +
            Q(registration.Payload.ValidUntil) + ");");
    }

    /// <summary>
    /// Lists every stored registration with no filter, newest registered_at_utc text first.
    /// </summary>
    public IReadOnlyList<RemoteTaskRegistrationV1> ListRemoteTaskRegistrations()
        => _database.Query("SELECT registration_json FROM signed_remote_task_registrations ORDER BY registered_at_utc DESC;")
            .Select(row => ElnoRaJson.Deserialize<RemoteTaskRegistrationV1>(row["registration_json"]))
            .ToArray();

    /// <summary>
    /// Shared by the three event writers, each of which holds _transactionGate when it calls this.
    /// The reason is redacted before anything is checked or written.
    /// </summary>
    private void InsertSignedTaskAuthorizationEvent(SignedTaskAuthorizationEventV1 value)
    {
        // Because the JSON is serialized from this redacted copy, both the reason column and
        // event_json hold the redacted text.
        var redacted = value with { Reason = SecretRedactor.Redact(value.Reason) };
        // Rejects a blank authorization id, a blank stable code, or a default RecordedAtUtc.
        // EventId is not checked here, so only the primary key constraint catches a duplicate or
        // missing one.
        if (string.IsNullOrWhiteSpace(redacted.AuthorizationId) ||
            string.IsNullOrWhiteSpace(redacted.StableCode) || redacted.RecordedAtUtc == default)
        {
            throw new InvalidDataException("Authorization event is invalid.");
        }
        _database.Execute(
            "INSERT INTO signed_task_authorization_events(event_id,authorization_id,event_type,stable_code,reason,task_run_id,event_json,recorded_at_utc) VALUES(" +
            Q(redacted.EventId) + "," + Q(redacted.AuthorizationId) + "," +
            $"{(int)redacted.EventType},{Q(redacted.StableCode)},{Q(redacted.Reason)}," +
            $"{QN(redacted.TaskRunId)}," + Q(ElnoRaJson.Serialize(redacted)) + "," +
            Q(Iso(redacted.RecordedAtUtc)) + ");");
    }
}
