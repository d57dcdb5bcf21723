/*
 * Stores and reloads DRARERIA control records (candidate route snapshots, stage-five execution
 * plans, recovery actions and commands, and circuits) in tables that keep each record's JSON next
 * to identity and hash columns. Each write first checks the record's own digest or seal. Each
 * record read deserializes the JSON and requires the columns, the JSON and its digest to agree,
 * throwing InvalidDataException otherwise. Plan reads also reload the decision, model,
 * registrations and certificate the plan refers to and cross-check them. Recovery commands change
 * only by a compare-and-set on revision and hash, and circuits by an upsert inside a savepoint
 * under _transactionGate.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;
using System.Text.Json;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    public IReadOnlyList<DrareriaCandidateRouteSnapshot> ListDrareriaCandidateRouteSnapshots(string decisionId)
    {
        // A blank or whitespace id returns an empty list rather than querying; otherwise the
        // trimmed id is matched and rows come back sorted by route_id.
        if (string.IsNullOrWhiteSpace(decisionId)) return Array.Empty<DrareriaCandidateRouteSnapshot>();
        return _database.Query(
                "SELECT decision_id,route_id,registration_digest,certificate_digest,content_hash," +
                "candidate_json FROM drareria_candidate_route_snapshots WHERE decision_id=" +
                Q(decisionId.Trim()) + " ORDER BY route_id;")
            .Select(row =>
            {
                // The JSON column is the source of truth. The plain columns are only accepted if
                // they repeat its decision, route, registration, certificate and content hash
                // exactly.
                var value = ElnoRaJson.Deserialize<DrareriaCandidateRouteSnapshot>(row["candidate_json"]);
                // One bad row throws for the whole call, so a caller never receives a partial list
                // that silently skips a tampered snapshot.
                if (!DrareriaCandidateRouteSnapshotBuilder.Verify(value) ||
                    row["decision_id"] != value.DecisionId ||
                    row["route_id"] != value.Candidate.RouteId ||
                    row["registration_digest"] != value.RegistrationDigest ||
                    row["certificate_digest"] != value.CertificateDigest ||
                    row["content_hash"] != value.ContentHash)
                    throw new InvalidDataException(
                        "Stored DRARERIA candidate snapshot identity or digest is invalid.");
                return value;
            }).ToArray();
    }

    public void AddDrareriaStageFiveExecutionPlan(DrareriaStageFiveExecutionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The plan's seal is checked before anything is serialized, so an invalid plan never
        // reaches the table.
        if (!DrareriaStageFiveExecutionPlanner.Verify(plan))
            throw new ArgumentException("DRARERIA stage-5 execution plan seal is invalid.", nameof(plan));
        var runId = plan.Decision.RunId; var attemptId = plan.Decision.AttemptId;
        var json = ElnoRaJson.Serialize(plan);
        // created_at_utc comes from the decision's RecordedAtUtc rather than the clock, so writing
        // the same plan again produces identical column values.
        InsertImmutableJson("drareria_execution_plans", "plan_id", plan.PlanId, plan.ContentHash, json,
            "run_id,attempt_id,decision_id,execution_permitted,content_hash,plan_json,created_at_utc",
            $"{Q(runId.ToString("D"))},{Q(attemptId.ToString("D"))},{Q(plan.Decision.DecisionId)},{B(plan.ExecutionPermitted)},{Q(plan.ContentHash)},{Q(json)},{Q(Iso(plan.Decision.RecordedAtUtc))}");
    }

    public DrareriaStageFiveExecutionPlan GetDrareriaStageFiveExecutionPlan(Guid runId, Guid attemptId)
    {
        // Plans are keyed by the run and attempt pair. SingleOrDefault throws if more than one row
        // matches, and no row yields null.
        var row = _database.Query("SELECT plan_id,run_id,attempt_id,decision_id,content_hash,plan_json FROM drareria_execution_plans WHERE run_id=" + Q(runId.ToString("D")) + " AND attempt_id=" + Q(attemptId.ToString("D")) + ";").SingleOrDefault();
        if (row is null) return null;
        var plan = ElnoRaJson.Deserialize<DrareriaStageFiveExecutionPlan>(row["plan_json"]);
        // Each artifact the plan refers to is reloaded through its own checked reader, so the
        // stored plan is compared with independently stored records and not only with its own
        // embedded copies.
        var decision = GetDrareriaDecision(plan.Decision.DecisionId);
        var model = GetDrareriaModel(plan.Model.ModelId);
        var source = FindDrareriaImplementationRegistration(plan.SourceRegistrationDigest);
        var target = FindDrareriaImplementationRegistration(plan.TargetRegistrationDigest);
        // A certificate is looked up only for a cross-engine route that names a non-empty
        // certificate digest; same-engine routes leave it null.
        var certificate = plan.Candidate.IsCrossEngineRoute && plan.EquivalenceCertificateDigest.Length > 0
            ? FindDrareriaEngineEquivalenceCertificate(plan.EquivalenceCertificateDigest) : null;
        // This is true only when the plan permits execution on a cross-engine route and the
        // certificate is absent or binds different source or target registrations. A cross-engine
        // plan with ExecutionPermitted false may therefore have no certificate.
        var crossEngineBindingMismatch = plan.ExecutionPermitted && plan.Candidate.IsCrossEngineRoute &&
            (certificate is null ||
             certificate.SourceRegistrationDigest != source?.ContentHash ||
             certificate.TargetRegistrationDigest != target?.ContentHash);
        // Whenever a certificate was loaded, its source and target digests must equal the reloaded
        // registrations' content hashes. This check applies whether or not execution is permitted.
        var sameEngineCertificateInvalid = certificate is not null &&
            (certificate.SourceRegistrationDigest != source?.ContentHash ||
             certificate.TargetRegistrationDigest != target?.ContentHash);
        // The decision is compared in canonical form, so differences in JSON layout alone do not
        // fail the check. The target registration must match the candidate on capability, action,
        // engine, implementation id and version, and asset hash.
        if (!DrareriaStageFiveExecutionPlanner.Verify(plan) ||
            row["plan_id"] != plan.PlanId || row["run_id"]!=runId.ToString("D") || row["attempt_id"]!=attemptId.ToString("D") ||
            row["decision_id"] != plan.Decision.DecisionId || row["content_hash"] != plan.ContentHash ||
            decision is null ||
            DrareriaCanonicalDigest.Canonicalize(decision) != DrareriaCanonicalDigest.Canonicalize(plan.Decision) ||
            model is null || model.ContentHash != plan.Model.ContentHash ||
            source is null || target is null ||
            target.CapabilityId != plan.Candidate.CapabilityId ||
            target.ActionId != plan.Candidate.ActionId ||
            target.Engine != plan.Candidate.Engine ||
            target.ImplementationId != plan.Candidate.ImplementationId ||
            target.ImplementationVersion != plan.Candidate.ImplementationVersion ||
            target.AssetHash != plan.Candidate.AssetHash ||
            crossEngineBindingMismatch || sameEngineCertificateInvalid)
            throw new InvalidDataException("Stored DRARERIA execution plan identity or digest is invalid.");
        return plan;
    }

    /// <summary>
    /// Registrations are found by content hash, not by id. A missing row gives null, which
    /// GetDrareriaStageFiveExecutionPlan treats as invalid.
    /// </summary>
    private DrareriaImplementationRegistration FindDrareriaImplementationRegistration(string contentHash)
    {
        var row = _database.Query("SELECT registration_id,content_hash,registration_json FROM drareria_implementation_registrations WHERE content_hash=" + Q(contentHash) + ";").SingleOrDefault();
        return row is null ? null : ReadDrareriaImplementationRegistration(row);
    }

    /// <summary>
    /// Also keyed by content hash. ReadDrareriaEngineEquivalenceCertificate rejects a row whose
    /// certificate fails its checks instead of returning null.
    /// </summary>
    private EngineEquivalenceCertificate FindDrareriaEngineEquivalenceCertificate(string contentHash)
    {
        var row = _database.Query("SELECT certificate_id,content_hash,certificate_json FROM drareria_engine_equivalence_certificates WHERE content_hash=" + Q(contentHash) + ";").SingleOrDefault();
        return row is null ? null : ReadDrareriaEngineEquivalenceCertificate(row);
    }

    public void AddDrareriaRecoveryAction(DrareriaRecoveryActionRecord action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The action's digest is verified before it is stored. The enum Action goes in as its
        // integer value and Status as its name, while CompletedAtUtc may be absent.
        if (!DrareriaControlLedger.Verify(action))
            throw new ArgumentException("DRARERIA recovery action digest is invalid.", nameof(action));
        var json = ElnoRaJson.Serialize(action);
        InsertImmutableJson("drareria_recovery_actions", "action_id", action.ActionId,
            action.ContentHash, json, "task_run_id,attempt_id,action_type,status,content_hash,action_json," +
            "created_at_utc,completed_at_utc",
            $"{Q(action.TaskRunId.ToString("D"))},{Q(action.AttemptId.ToString("D"))},{(int)action.Action}," +
            $"{Q(action.Status.ToString())},{Q(action.ContentHash)},{Q(json)},{Q(Iso(action.CreatedAtUtc))}," +
            QN(action.CompletedAtUtc));
    }

    /// <summary>
    /// Append and Add behave identically; both go through the same verification and insert.
    /// </summary>
    public void AppendDrareriaRecoveryAction(DrareriaRecoveryActionRecord action) => AddDrareriaRecoveryAction(action);

    public DrareriaRecoveryActionRecord GetDrareriaRecoveryAction(string actionId)
    {
        // Blank ids return null. The trimmed id is used both in the query and as the expected id
        // passed to the row reader.
        if (string.IsNullOrWhiteSpace(actionId)) return null;
        var row = _database.Query("SELECT action_id,task_run_id,attempt_id,content_hash,action_json " +
            "FROM drareria_recovery_actions WHERE action_id=" + Q(actionId.Trim()) + ";").SingleOrDefault();
        // Passing null for the run and attempt means only the action id and the row's own columns
        // and digest are checked.
        return row is null ? null : ReadDrareriaRecoveryAction(row, actionId.Trim(), null, null);
    }

    public IReadOnlyList<DrareriaRecoveryActionRecord> ListDrareriaRecoveryActions(
        Guid taskRunId, Guid? attemptId = null)
    {
        // Without an attempt id, every action of the task run is returned. created_at_utc orders
        // them, and action_id breaks ties so equal timestamps still give a stable order.
        var filter = attemptId.HasValue ? " AND attempt_id=" + Q(attemptId.Value.ToString("D")) : "";
        return _database.Query(
                "SELECT action_id,task_run_id,attempt_id,content_hash,action_json " +
                "FROM drareria_recovery_actions WHERE task_run_id=" + Q(taskRunId.ToString("D")) + filter +
                " ORDER BY created_at_utc,action_id;")
            .Select(row => ReadDrareriaRecoveryAction(row, row["action_id"], taskRunId, attemptId))
            .ToArray();
    }

    /// <summary>
    /// At most one command per task run and target attempt number is expected; SingleOrDefault
    /// throws if there are more.
    /// </summary>
    public DrareriaRecoveryCommand GetDrareriaRecoveryCommand(Guid taskRunId, int targetAttemptNumber)
    {
        var row = _database.Query("SELECT command_id,task_run_id,content_hash,command_json " +
            "FROM drareria_recovery_commands WHERE task_run_id=" + Q(taskRunId.ToString("D")) +
            $" AND target_attempt_number={targetAttemptNumber};").SingleOrDefault();
        return row is null ? null : ReadDrareriaRecoveryCommand(row, taskRunId, targetAttemptNumber);
    }

    public IReadOnlyList<DrareriaRecoveryCommand> ListDrareriaRecoveryCommands(Guid taskRunId) =>
        _database.Query("SELECT command_id,task_run_id,content_hash,command_json " +
            "FROM drareria_recovery_commands WHERE task_run_id=" + Q(taskRunId.ToString("D")) +
            " ORDER BY target_attempt_number;")
            .Select(row => ReadDrareriaRecoveryCommand(row, taskRunId, null)).ToArray();

    public bool TryTransitionDrareriaRecoveryCommand(
        DrareriaRecoveryCommand expected, DrareriaRecoveryCommand next)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(next);
        // Both sides must carry valid digests and the same command and task run, and the revision
        // must advance by exactly one. For example, expected revision 3 allows only next revision
        // 4.
        if ( !DrareriaControlLedger.Verify(expected) || !DrareriaControlLedger.Verify(next) ||
            expected.CommandId != next.CommandId || expected.TaskRunId != next.TaskRunId ||
            next.Revision != expected.Revision + 1)
            throw new ArgumentException("DRARERIA recovery command transition is invalid.");
        // Holding the gate across both statements keeps another write under the same gate from
        // running between the UPDATE and the changes() read that reports on it.
        lock (_transactionGate)
        {
            var json = ElnoRaJson.Serialize(next);
            // The WHERE clause matches the expected revision and content hash, so the update
            // applies only if the stored command is still exactly the expected one. A concurrent
            // transition or a missing row leaves zero rows changed.
            _database.Execute("UPDATE drareria_recovery_commands SET" +
                $" state={Q(next.State.ToString())},revision={next.Revision}," +
                $" content_hash={Q(next.ContentHash)},command_json={Q(json)}," +
                " updated_at_utc=" + Q(Iso(DateTimeOffset.UtcNow)) +
                " WHERE command_id=" + Q(expected.CommandId) + $" AND revision={expected.Revision}" +
                " AND content_hash=" + Q(expected.ContentHash) + ";");
            // SQLite's changes() counts rows touched by the latest statement. The method returns
            // true only for exactly one updated row and false when the compare-and-set lost.
            return I(_database.Query("SELECT changes() AS changed;").Single()["changed"]) == 1;
        }
    }

    public void UpsertDrareriaCircuit(DrareriaCircuitRecord circuit)
    {
        ArgumentNullException.ThrowIfNull(circuit);
        // The incoming circuit's digest is verified before any database work.
        if (!DrareriaControlLedger.Verify(circuit))
            throw new ArgumentException("DRARERIA circuit digest is invalid.", nameof(circuit));
        lock (_transactionGate)
        {
            // The savepoint groups the read and the insert or update, so a failure partway through
            // rolls back only this upsert's work.
            _database.Execute("SAVEPOINT upsert_drareria_circuit;");
            // This stays true until a RELEASE succeeds. The finally block uses it to roll back on
            // any exception thrown before then.
            var ownedTransaction = true;
            try
            {
                var current = _database.Query(
                    "SELECT circuit_json FROM drareria_circuits WHERE circuit_key=" + Q(circuit.CircuitKey) + ";").SingleOrDefault();
                if (current is null)
                {
                    // A new circuit is accepted only if its hash equals that of a freshly created
                    // closed record for the same key, threshold and time. Any other first state is
                    // rejected.
                    var initial = DrareriaControlLedger.CreateClosed(
                        circuit.CircuitKey, circuit.FailureThreshold, circuit.UpdatedAtUtc);
                    if (!string.Equals(circuit.ContentHash, initial.ContentHash, StringComparison.Ordinal))
                        throw new InvalidDataException("A DRARERIA circuit must start closed at revision one.");
                    InsertDrareriaCircuit(circuit);
                    _database.Execute("RELEASE SAVEPOINT upsert_drareria_circuit;");
                    ownedTransaction = false;
                    return;
                }
                var existing = ElnoRaJson.Deserialize<DrareriaCircuitRecord>(current["circuit_json"]);
                if (!DrareriaControlLedger.Verify(existing))
                    throw new InvalidDataException("Stored DRARERIA circuit digest is invalid.");
                // Same revision counts as a replay: the stored and incoming hashes must match, and
                // nothing is written.
                if (circuit.Revision == existing.Revision)
                    EnsureSameHash("drareria_circuits", existing.ContentHash, circuit.ContentHash);
                else
                {
                    // A different revision must be a valid transition from the stored record
                    // before the row is overwritten.
                    ValidateDrareriaCircuitTransition(existing, circuit);
                    var json = ElnoRaJson.Serialize(circuit);
                    _database.Execute("UPDATE drareria_circuits SET state=" + Q(circuit.State.ToString()) + "," +
                        $"consecutive_failures={circuit.ConsecutiveFailures}," +
                        "content_hash=" + Q(circuit.ContentHash) + ",circuit_json=" + Q(json) +
                        ",updated_at_utc=" + Q(Iso(circuit.UpdatedAtUtc)) +
                        " WHERE circuit_key=" + Q(circuit.CircuitKey) + ";");
                }
                _database.Execute("RELEASE SAVEPOINT upsert_drareria_circuit;");
                ownedTransaction = false;
            }
            finally
            {
                if (ownedTransaction)
                {
                    // ROLLBACK TO undoes the work but leaves the savepoint open, so it is released
                    // afterwards to leave no savepoint behind.
                    _database.Execute("ROLLBACK TO SAVEPOINT upsert_drareria_circuit;");
                    _database.Execute("RELEASE SAVEPOINT upsert_drareria_circuit;");
                }
            }
        }
    }

    public DrareriaCircuitRecord GetDrareriaCircuit(string circuitKey)
    {
        if (string.IsNullOrWhiteSpace(circuitKey)) return null;
        // Keys are trimmed and lower-cased before lookup. The stored key column and the key inside
        // the JSON must both equal that normalized form.
        var normalized = circuitKey.Trim().ToLowerInvariant();
        var row = _database.Query(
            "SELECT circuit_key,content_hash,circuit_json FROM drareria_circuits WHERE circuit_key=" +
            Q(normalized) + ";").SingleOrDefault();
        if (row is null) return null;
        var value = ElnoRaJson.Deserialize<DrareriaCircuitRecord>(row["circuit_json"]);
        if (value.CircuitKey != normalized || row["circuit_key"] != normalized ||
            row["content_hash"] != value.ContentHash || !DrareriaControlLedger.Verify(value))
            throw new InvalidDataException("Stored DRARERIA circuit identity or digest is invalid.");
        return value;
    }

    /// <summary>
    /// Schema version 1 decisions are hashed with the historical algorithm and checked with the
    /// historical identity verifier. Other versions use the canonical SHA-256, and version 2 is
    /// fully verified.
    /// </summary>
    private static DrareriaDecisionRecord ReadDrareriaDecision(IReadOnlyDictionary<string, string> row,
        string expectedDecisionId, Guid? expectedRunId)
    {
        var value = ElnoRaJson.Deserialize<DrareriaDecisionRecord>(row["decision_json"]);
        var digest = value.SchemaVersion == 1
            ? DrareriaRouteDecisionAlgorithm.HistoricalContentHash(value)
            : DrareriaCanonicalDigest.Sha256(value);
        if (value.DecisionId != expectedDecisionId || row["decision_id"] != expectedDecisionId ||
            row["run_id"] != value.RunId.ToString("D") || row["attempt_id"] != value.AttemptId.ToString("D") ||
            row["content_hash"] != digest ||
            (value.SchemaVersion == 2
                ? !DrareriaRouteDecisionAlgorithm.Verify(value)
                : !DrareriaRouteDecisionAlgorithm.VerifyHistoricalIdentity(value)) ||
            expectedRunId.HasValue && value.RunId != expectedRunId.Value)
            throw new InvalidDataException("Stored DRARERIA decision identity or digest is invalid.");
        return value;
    }

    private static DrareriaImplementationRegistration ReadDrareriaImplementationRegistration(
        IReadOnlyDictionary<string, string> row)
    {
        var value = ElnoRaJson.Deserialize<DrareriaImplementationRegistration>(row["registration_json"]);
        // The id and content hash columns must repeat the JSON values, and the registration must
        // pass the contract builder's verification.
        if (row["registration_id"] != value.RegistrationId ||
            row["content_hash"] != value.ContentHash ||
            !DrareriaStageFiveContractBuilder.Verify(value))
            throw new InvalidDataException("Stored DRARERIA implementation registration is invalid.");
        return value;
    }

    private static EngineEquivalenceCertificate ReadDrareriaEngineEquivalenceCertificate(
        IReadOnlyDictionary<string, string> row)
    {
        var value = ElnoRaJson.Deserialize<EngineEquivalenceCertificate>(
            row["certificate_json"]);
        // An empty or whitespace signature is rejected before the seal itself is checked.
        if (row["certificate_id"] != value.CertificateId ||
            row["content_hash"] != value.ContentHash ||
            string.IsNullOrWhiteSpace(value.Signature) ||
            !DrareriaStageFiveContractBuilder.VerifySeal(value))
            throw new InvalidDataException(
                "Stored DRARERIA engine equivalence certificate is invalid.");
        return value;
    }

    private static DrareriaRecoveryActionRecord ReadDrareriaRecoveryAction(
        IReadOnlyDictionary<string, string> row, string expectedActionId, Guid? expectedTaskRunId,
        Guid? expectedAttemptId)
    {
        var value = ElnoRaJson.Deserialize<DrareriaRecoveryActionRecord>(row["action_json"]);
        // Because && binds tighter than ||, each optional expectation applies only when it is
        // provided, while the id, column and digest checks always apply.
        if (value.ActionId != expectedActionId || row["action_id"] != expectedActionId ||
            row["task_run_id"] != value.TaskRunId.ToString("D") ||
            row["attempt_id"] != value.AttemptId.ToString("D") ||
            row["content_hash"] != value.ContentHash || expectedTaskRunId is not null &&
                value.TaskRunId != expectedTaskRunId ||
            expectedAttemptId is not null && value.AttemptId != expectedAttemptId ||
            !DrareriaControlLedger.Verify(value))
            throw new InvalidDataException("Stored DRARERIA recovery action identity or digest is invalid.");
        return value;
    }

    private static DrareriaRecoveryCommand ReadDrareriaRecoveryCommand(
        IReadOnlyDictionary<string, string> row, Guid expectedTaskRunId,
        int? expectedTargetAttemptNumber)
    {
        var value = ElnoRaJson.Deserialize<DrareriaRecoveryCommand>(row["command_json"]);
        // The task run id is always enforced. The target attempt number is checked only when a
        // specific one was requested.
        if (row["command_id"] != value.CommandId ||
            row["task_run_id"] != value.TaskRunId.ToString("D") ||
            row["content_hash"] != value.ContentHash || value.TaskRunId != expectedTaskRunId ||
            expectedTargetAttemptNumber is not null &&
                value.TargetAttemptNumber != expectedTargetAttemptNumber ||
            !DrareriaControlLedger.Verify(value))
            throw new InvalidDataException("Stored DRARERIA recovery command identity or digest is invalid.");
        return value;
    }

    /// <summary>
    /// This only validates and returns nothing. The row's identity and digest columns must match
    /// the receipt, and each non-null expectation must match too.
    /// </summary>
    private static void EnsureArtifactReceiptRow(DrareriaArtifactReceipt receipt,
        IReadOnlyDictionary<string, string> row, string? expectedReceiptId, Guid? expectedTaskRunId,
        Guid? expectedAttemptId)
    {
        if (row["receipt_id"] != receipt.ReceiptId || row["task_run_id"] != receipt.TaskRunId.ToString("D") ||
            row["attempt_id"] != receipt.AttemptId.ToString("D") ||
            row["receipt_digest"] != receipt.ReceiptDigest ||
            expectedReceiptId is not null && receipt.ReceiptId != expectedReceiptId ||
            expectedTaskRunId is not null && receipt.TaskRunId != expectedTaskRunId ||
            expectedAttemptId is not null && receipt.AttemptId != expectedAttemptId)
            throw new InvalidDataException("Stored artifact receipt identity or digest is invalid.");
    }

    public long CountTableRows(string table)
    {
        // The table name is concatenated into the SQL text, so only names on this fixed list are
        // accepted. Any other name, compared ordinally, throws ArgumentOutOfRangeException.
        if (!new[] { "drareria_run_intent_snapshots", "drareria_bound_run_snapshots", "drareria_model_snapshots",
            "drareria_admission_results", "drareria_decision_records", "artifact_receipts",
            "drareria_recovery_actions", "drareria_recovery_commands", "drareria_circuits", "drareria_implementation_registrations", "drareria_engine_equivalence_certificates", "drareria_candidate_route_snapshots", "drareria_model_health_summaries", "drareria_model_drift_assessments", "drareria_model_promotion_approvals", "external_actions", "external_action_attempts" }
            .Contains(table, StringComparer.Ordinal)) throw new ArgumentOutOfRangeException(nameof(table));
        return L(_database.Query("SELECT COUNT(*) AS count FROM " + table + ";").Single()["count"]);
    }

    /// <summary>
    /// Disposing the repository disposes the underlying database it holds.
    /// </summary>
    public void Dispose() => _database.Dispose();
}
