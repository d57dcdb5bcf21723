/*
 * Stores sealed DRARERIA records as JSON rows with a few indexed columns: bound-run snapshots,
 * model snapshots and their governance evidence, route decisions with their admission results,
 * implementation registrations, equivalence certificates and candidate route snapshots. Every
 * writer checks a record's seal, digest or signature before touching the database, and several
 * writers need earlier rows to exist: a drift assessment needs both health summaries, a promotion
 * approval needs its model, and a candidate snapshot needs its registration. Re-adding an existing
 * key goes through a stored content-hash comparison rather than a second insert. Readers
 * deserialize the JSON, re-verify it, and cross-check the indexed columns against the decoded
 * value, throwing InvalidDataException on any mismatch instead of returning null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository
{
    /// <summary>
    /// Rejects an empty run or attempt id, or a snapshot that fails Verify, before any query runs.
    /// Rows are keyed by the (run_id, attempt_id) pair.
    /// </summary>
    public void AddDrareriaBoundSnapshot(BoundRunSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.RunId == Guid.Empty || snapshot.AttemptId == Guid.Empty || !DrareriaExecutionContractBuilder.Verify(snapshot))
            throw new ArgumentException("DRARERIA bound-run snapshot is invalid.", nameof(snapshot));
        var json = ElnoRaJson.Serialize(snapshot);
        // Guids are written in the hyphenated "D" form here and at insert time.
        // GetDrareriaBoundSnapshot compares the stored column text against the same form, so
        // changing the format on one side would make every stored row read as corrupt.
        var where = "run_id=" + Q(snapshot.RunId.ToString("D")) + " AND attempt_id=" + Q(snapshot.AttemptId.ToString("D"));
        var existing = _database.Query("SELECT content_hash FROM drareria_bound_run_snapshots WHERE " + where + ";").SingleOrDefault();
        // When a row already exists for this run and attempt, its stored content_hash is compared
        // with EnsureSameHash and the method returns without writing. Adding the same snapshot
        // twice therefore changes nothing.
        if (existing is not null) { EnsureSameHash("drareria_bound_run_snapshots", existing["content_hash"], snapshot.ContentHash); return; }
        _database.Execute("INSERT INTO drareria_bound_run_snapshots(run_id,attempt_id,schema_version,intent_hash,content_hash,snapshot_json,created_at_utc)" +
            $" VALUES({Q(snapshot.RunId.ToString("D"))},{Q(snapshot.AttemptId.ToString("D"))},{snapshot.SchemaVersion},{Q(snapshot.IntentSnapshotHash)},{Q(snapshot.ContentHash)},{Q(json)},{Q(Iso(snapshot.CreatedAtUtc))});");
    }

    /// <summary>
    /// Returns null only when no row exists. A row whose decoded ids, column text, content_hash or
    /// Verify result disagree with the request throws instead, so callers can tell a tampered row
    /// apart from a missing one.
    /// </summary>
    public BoundRunSnapshot? GetDrareriaBoundSnapshot(Guid runId, Guid attemptId)
    {
        var row = _database.Query("SELECT run_id,attempt_id,content_hash,snapshot_json FROM drareria_bound_run_snapshots WHERE run_id=" + Q(runId.ToString("D")) + " AND attempt_id=" + Q(attemptId.ToString("D")) + ";").SingleOrDefault();
        if (row is null) return null;
        var value = ElnoRaJson.Deserialize<BoundRunSnapshot>(row["snapshot_json"]);
        if (value.RunId != runId || value.AttemptId != attemptId || row["run_id"] != runId.ToString("D") || row["attempt_id"] != attemptId.ToString("D") ||
            row["content_hash"] != value.ContentHash || !DrareriaExecutionContractBuilder.Verify(value)) throw new InvalidDataException("Stored DRARERIA bound snapshot identity or digest is invalid.");
        return value;
    }

    public void SaveDrareriaModel(DrareriaModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Seal is run on a copy with ModelId and ContentHash blanked, so the supplied values
        // cannot feed into their own check. Both must then equal the recomputed ones under ordinal
        // comparison, which means a model's id is whatever Seal derives and cannot be chosen by
        // the caller.
        var sealed_ = DrareriaRouteDecisionAlgorithm.Seal(model with { ModelId = "", ContentHash = "" });
        if (!string.Equals(model.ModelId, sealed_.ModelId, StringComparison.Ordinal) || !string.Equals(model.ContentHash, sealed_.ContentHash, StringComparison.Ordinal))
            throw new ArgumentException("DRARERIA model snapshot digest is invalid.", nameof(model));
        var json = ElnoRaJson.Serialize(model);
        // created_at_utc comes from Now() at write time rather than from the model, so that column
        // is not part of the sealed content.
        InsertImmutableJson("drareria_model_snapshots", "model_id", model.ModelId, model.ContentHash, json,
            "model_version,content_hash,evidence_cutoff_utc,snapshot_json,created_at_utc",
            $"{Q(model.Version)},{Q(model.ContentHash)},{Q(Iso(model.EvidenceCutoffUtc))},{Q(json)},{Q(Now())}");
    }

    public DrareriaModelSnapshot? GetDrareriaModel(string modelId)
    {
        // Null or whitespace ids return null without a query. Callers such as
        // AddDrareriaModelPromotionApproval then see a missing model.
        if (String.IsNullOrWhiteSpace(modelId)) return null;
        var row = _database.Query("SELECT model_id,content_hash,snapshot_json FROM drareria_model_snapshots WHERE model_id=" + Q(modelId) + ";").SingleOrDefault();
        if (row is null) return null;
        var value = ElnoRaJson.Deserialize<DrareriaModelSnapshot>(row["snapshot_json"]);
        var sealed_ = DrareriaRouteDecisionAlgorithm.Seal(value with { ModelId = "", ContentHash = "" });
        // Repeats the save-time seal recomputation on every read and also ties the key column and
        // the content_hash column to the decoded value.
        if (value.ModelId != modelId || row["model_id"] != modelId || row["content_hash"] != value.ContentHash || value.ModelId != sealed_.ModelId || value.ContentHash != sealed_.ContentHash) throw new InvalidDataException("Stored DRARERIA model identity or digest is invalid.");
        return value;
    }

    public void AddDrareriaModelHealthSummary(DrareriaModelHealthSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // The summary must pass the governance ledger's Verify. The stored key is SummaryId, and
        // duplicates are judged by ContentHash.
        if (!DrareriaModelGovernanceLedger.Verify(summary)) throw new ArgumentException("DRARERIA model health summary seal is invalid.", nameof(summary));
        var json = ElnoRaJson.Serialize(summary);
        InsertImmutableJson("drareria_model_health_summaries", "summary_id", summary.SummaryId, summary.ContentHash, json,
            "model_id,model_hash,evidence_cutoff_utc,content_hash,summary_json,created_at_utc",
            $"{Q(summary.ModelId)},{Q(summary.ModelHash)},{Q(Iso(summary.EvidenceCutoffUtc))},{Q(summary.ContentHash)},{Q(json)},{Q(Iso(summary.CreatedAtUtc))}");
    }

    public DrareriaModelHealthSummary? GetDrareriaModelHealthSummary(string summaryId)
    {
        if (String.IsNullOrWhiteSpace(summaryId)) return null;
        var row = _database.Query("SELECT summary_id,model_id,model_hash,content_hash,summary_json FROM drareria_model_health_summaries WHERE summary_id=" + Q(summaryId) + ";").SingleOrDefault();
        if (row is null) return null;
        var value = ElnoRaJson.Deserialize<DrareriaModelHealthSummary>(row["summary_json"]);
        // Checks every indexed column against the decoded summary as well as the seal.
        // FindDrareriaModelHealthSummaryByHash also depends on this check.
        if (!DrareriaModelGovernanceLedger.Verify(value) || row["summary_id"] != value.SummaryId || row["model_id"] != value.ModelId || row["model_hash"] != value.ModelHash || row["content_hash"] != value.ContentHash)
            throw new InvalidDataException("Stored DRARERIA model health summary identity or digest is invalid.");
        return value;
    }

    public void AddDrareriaModelDriftAssessment(DrareriaModelDriftAssessment assessment)
    {
        ArgumentNullException.ThrowIfNull(assessment);
        // Both referenced summaries must already be stored, so summaries have to be added before
        // any assessment that cites them. Each lookup goes through GetDrareriaModelHealthSummary,
        // so a corrupt stored summary surfaces here as InvalidDataException rather than this
        // method's ArgumentException.
        if (!DrareriaModelGovernanceLedger.Verify(assessment) || FindDrareriaModelHealthSummaryByHash(assessment.BaselineSummaryHash) is null || FindDrareriaModelHealthSummaryByHash(assessment.CurrentSummaryHash) is null)
            throw new ArgumentException("DRARERIA model drift assessment seal or evidence links are invalid.", nameof(assessment));
        var json = ElnoRaJson.Serialize(assessment);
        InsertImmutableJson("drareria_model_drift_assessments", "assessment_id", assessment.AssessmentId, assessment.ContentHash, json,
            "baseline_summary_hash,current_summary_hash,rollback_required,content_hash,assessment_json,assessed_at_utc",
            $"{Q(assessment.BaselineSummaryHash)},{Q(assessment.CurrentSummaryHash)},{B(assessment.RollbackRequired)},{Q(assessment.ContentHash)},{Q(json)},{Q(Iso(assessment.AssessedAtUtc))}");
    }

    /// <summary>
    /// The approval must verify against the one key passed in, and the referenced model must
    /// already be saved with a ContentHash equal to approval.ModelHash. A blank ModelId reads as a
    /// missing model and is rejected.
    /// </summary>
    internal void AddDrareriaModelPromotionApproval(DrareriaModelPromotionApproval approval, DrareriaTrustedEs256PublicKey trustedKey)
    {
        ArgumentNullException.ThrowIfNull(approval);
        ArgumentNullException.ThrowIfNull(trustedKey);
        var model = GetDrareriaModel(approval.ModelId);
        if (!DrareriaModelGovernanceLedger.Verify(approval, trustedKey) || model is null || model.ContentHash != approval.ModelHash)
            throw new ArgumentException("DRARERIA model promotion approval seal or model link is invalid.", nameof(approval));
        var json = ElnoRaJson.Serialize(approval);
        InsertImmutableJson("drareria_model_promotion_approvals", "approval_id", approval.ApprovalId, approval.ContentHash, json,
            "model_id,model_hash,state,content_hash,approval_json,approved_at_utc",
            $"{Q(approval.ModelId)},{Q(approval.ModelHash)},{(int)approval.State},{Q(approval.ContentHash)},{Q(json)},{Q(Iso(approval.ApprovedAtUtc))}");
    }

    /// <summary>
    /// Only rows in the Approved state are considered, newest approved_at_utc first, with
    /// approval_id as a descending tie-break. Only that single newest row is checked: if it fails
    /// any check, the method throws rather than falling back to an older approval.
    /// </summary>
    internal DrareriaModelPromotionApproval? GetLatestApprovedDrareriaModelPromotion(string modelId, IReadOnlyDictionary<string, DrareriaTrustedEs256PublicKey> trustedKeysByIdentity)
    {
        ArgumentNullException.ThrowIfNull(trustedKeysByIdentity);
        var row = _database.Query("SELECT approval_id,model_id,model_hash,content_hash,approval_json FROM drareria_model_promotion_approvals WHERE model_id=" + Q(modelId) + $" AND state={(int)DrareriaModelPromotionState.Approved}" +
            " ORDER BY approved_at_utc DESC,approval_id DESC LIMIT 1;").SingleOrDefault();
        if (row is null) return null;
        var value = ElnoRaJson.Deserialize<DrareriaModelPromotionApproval>(row["approval_json"]);
        var model = GetDrareriaModel(value.ModelId);
        // The verifying key is looked up by Issuer joined to KeyId with a "|" separator. An
        // identity missing from the dictionary fails the same way as a bad signature. The model
        // must still be stored and match ModelHash at read time.
        if (!trustedKeysByIdentity.TryGetValue(value.Issuer + "|" + value.KeyId, out var trustedKey) || !DrareriaModelGovernanceLedger.Verify(value, trustedKey) || value.State != DrareriaModelPromotionState.Approved || model is null || model.ContentHash != value.ModelHash || row["approval_id"] != value.ApprovalId ||
            row["model_id"] != value.ModelId || row["model_hash"] != value.ModelHash || row["content_hash"] != value.ContentHash)
            throw new InvalidDataException("Stored DRARERIA model promotion identity or digest is invalid.");
        return value;
    }

    /// <summary>
    /// Runs the same newest-Approved query but returns the decoded JSON with none of the key,
    /// signature, model or column checks done by GetLatestApprovedDrareriaModelPromotion.
    /// </summary>
    internal DrareriaModelPromotionApproval? GetLatestDrareriaModelPromotionCandidate(string modelId)
    {
        if (String.IsNullOrWhiteSpace(modelId)) return null;
        var row = _database.Query("SELECT approval_json FROM drareria_model_promotion_approvals WHERE model_id=" + Q(modelId) + $" AND state={(int)DrareriaModelPromotionState.Approved}" +
            " ORDER BY approved_at_utc DESC,approval_id DESC LIMIT 1;").SingleOrDefault();
        return row is null ? null : ElnoRaJson.Deserialize<DrareriaModelPromotionApproval>(row["approval_json"]);
    }

    /// <summary>
    /// SingleOrDefault throws if more than one summary row shares the hash. The row found is
    /// re-read through the full checks of GetDrareriaModelHealthSummary.
    /// </summary>
    private DrareriaModelHealthSummary? FindDrareriaModelHealthSummaryByHash(string hash)
    {
        var id = _database.Query("SELECT summary_id FROM drareria_model_health_summaries WHERE content_hash=" + Q(hash) + ";").SingleOrDefault();
        return id is null ? null : GetDrareriaModelHealthSummary(id["summary_id"]);
    }

    public void AddDrareriaDecision(DrareriaDecisionRecord decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        // A failed seal throws InvalidDataException here, where the other writers throw
        // ArgumentException.
        if (!DrareriaRouteDecisionAlgorithm.Verify(decision))
            throw new InvalidDataException("DRARERIA decision algorithm seal is invalid.");
        var json = ElnoRaJson.Serialize(decision);
        // The stored hash is the canonical digest of the whole decision, computed here rather than
        // read from a field. The duplicate check below compares against this value.
        var hash = DrareriaCanonicalDigest.Sha256(decision);
        // The lock and the savepoint keep the decision row and all of its admission rows together.
        // If any admission insert fails, the decision row is undone as well, and callers using the
        // same gate cannot interleave with this savepoint name.
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT add_drareria_decision;");
            // Set to false right after each RELEASE, so an exception raised after release does not
            // try to roll back a savepoint that is already gone.
            var savepointOpen = true;
            try
            {
                var existing = _database.Query("SELECT content_hash FROM drareria_decision_records WHERE decision_id=" + Q(decision.DecisionId) + ";").SingleOrDefault();
                if (existing is not null)
                {
                    // If the hashes differ, EnsureSameHash's exception reaches the catch, which
                    // rolls back and releases. A matching duplicate rewrites no admission rows.
                    EnsureSameHash("drareria_decision_records", existing["content_hash"], hash);
                    _database.Execute("RELEASE SAVEPOINT add_drareria_decision;"); savepointOpen = false; return;
                }
                _database.Execute("INSERT INTO drareria_decision_records(decision_id,run_id,attempt_id,mode,actual_route_id,recommended_route_id,intent_hash,bound_hash,model_hash,content_hash,decision_json,created_at_utc)" +
                    $" VALUES({Q(decision.DecisionId)},{Q(decision.RunId.ToString("D"))},{Q(decision.AttemptId.ToString("D"))},{(int)decision.Mode},{Q(decision.ActualRouteId)},{Q(decision.RecommendedRouteId)},{Q(decision.IntentHash)},{Q(decision.BoundHash)},{Q(decision.ModelHash)},{Q(hash)},{Q(json)},{Q(Iso(decision.RecordedAtUtc))});");
                // Each admission gets its own row and digest, timestamped with the decision's
                // RecordedAtUtc. An empty Admissions list stores only the decision row.
                foreach (var admission in decision.Admissions)
                {
                    var resultJson = ElnoRaJson.Serialize(admission);
                    var resultHash = DrareriaCanonicalDigest.Sha256(admission);
                    _database.Execute("INSERT INTO drareria_admission_results(decision_id,run_id,attempt_id,route_id,admitted,content_hash,result_json,created_at_utc)" +
                        $" VALUES({Q(decision.DecisionId)},{Q(decision.RunId.ToString("D"))},{Q(decision.AttemptId.ToString("D"))},{Q(admission.RouteId)},{B(admission.Admitted)},{Q(resultHash)},{Q(resultJson)},{Q(Iso(decision.RecordedAtUtc))});");
                }
                _database.Execute("RELEASE SAVEPOINT add_drareria_decision;"); savepointOpen = false;
            }
            catch
            {
                if (savepointOpen)
                {
                    // ROLLBACK TO undoes the inserts but leaves the savepoint in place, so a
                    // RELEASE must follow to close it.
                    _database.Execute("ROLLBACK TO SAVEPOINT add_drareria_decision;");
                    _database.Execute("RELEASE SAVEPOINT add_drareria_decision;");
                }
                throw;
            }
        }
    }

    public DrareriaDecisionRecord? GetDrareriaDecision(string decisionId)
    {
        if (string.IsNullOrWhiteSpace(decisionId)) return null;
        var row = _database.Query("SELECT decision_id,run_id,attempt_id,content_hash,decision_json FROM drareria_decision_records WHERE decision_id=" + Q(decisionId) + ";").SingleOrDefault();
        // Passes the requested id and no run id to the shared reader, whereas
        // ListDrareriaDecisionsByRun passes its runId.
        return row is null ? null : ReadDrareriaDecision(row, decisionId, null);
    }

    /// <summary>
    /// Rows are ordered by creation time, with decision_id breaking ties, so the order is the same
    /// on every call.
    /// </summary>
    public IReadOnlyList<DrareriaDecisionRecord> ListDrareriaDecisionsByRun(Guid runId) =>
        _database.Query("SELECT decision_id,run_id,attempt_id,content_hash,decision_json FROM drareria_decision_records WHERE run_id=" + Q(runId.ToString("D")) + " ORDER BY created_at_utc,decision_id;")
            .Select(row => ReadDrareriaDecision(row, row["decision_id"], runId)).ToArray();

    /// <summary>
    /// Records that fail the algorithm's Verify are left out of the result rather than causing a
    /// throw.
    /// </summary>
    public IReadOnlyList<DrareriaDecisionRecord> ListVerifiedDrareriaDecisionsByRun(Guid runId) =>
        ListDrareriaDecisionsByRun(runId).Where(DrareriaRouteDecisionAlgorithm.Verify).ToArray();

    public void AddDrareriaImplementationRegistration(DrareriaImplementationRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // The registration must pass Verify. Its key is RegistrationId, and the indexed columns
        // below set the listing order.
        if (!DrareriaStageFiveContractBuilder.Verify(registration)) throw new ArgumentException("DRARERIA implementation registration seal is invalid.", nameof(registration));
        var json = ElnoRaJson.Serialize(registration);
        InsertImmutableJson("drareria_implementation_registrations", "registration_id", registration.RegistrationId, registration.ContentHash, json,
            "implementation_id,implementation_version,engine,capability_id,action_id,content_hash,registration_json,verified_at_utc",
            $"{Q(registration.ImplementationId)},{Q(registration.ImplementationVersion)},{Q(registration.Engine)},{Q(registration.CapabilityId)},{Q(registration.ActionId)},{Q(registration.ContentHash)},{Q(json)},{Q(Iso(registration.VerifiedAtUtc))}");
    }

    /// <summary>
    /// Sorted by capability, action, engine, implementation id and version, so registrations for
    /// one capability and action come out next to each other.
    /// </summary>
    public IReadOnlyList<DrareriaImplementationRegistration> ListDrareriaImplementationRegistrations() =>
        _database.Query("SELECT registration_id,content_hash,registration_json FROM drareria_implementation_registrations ORDER BY capability_id,action_id,engine,implementation_id,implementation_version;")
            .Select(ReadDrareriaImplementationRegistration).ToArray();

    public void AddDrareriaEngineEquivalenceCertificate(EngineEquivalenceCertificate certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // Besides the seal, a non-blank Signature is required. Nothing else about the signature is
        // examined in this method.
        if (!DrareriaStageFiveContractBuilder.VerifySeal(certificate) || String.IsNullOrWhiteSpace(certificate.Signature))
            throw new ArgumentException("DRARERIA equivalence certificate seal or signature is invalid.", nameof(certificate));
        var json = ElnoRaJson.Serialize(certificate);
        InsertImmutableJson("drareria_engine_equivalence_certificates", "certificate_id", certificate.CertificateId, certificate.ContentHash, json,
            "certificate_version,source_registration_digest,target_registration_digest,issuer,key_id,content_hash,certificate_json,issued_at_utc,expires_at_utc",
            $"{certificate.Version},{Q(certificate.SourceRegistrationDigest)},{Q(certificate.TargetRegistrationDigest)},{Q(certificate.Issuer)},{Q(certificate.KeyId)},{Q(certificate.ContentHash)},{Q(json)},{Q(Iso(certificate.IssuedAtUtc))},{Q(Iso(certificate.ExpiresAtUtc))}");
    }

    /// <summary>
    /// Sorted by issue time, with certificate_id breaking ties.
    /// </summary>
    public IReadOnlyList<EngineEquivalenceCertificate> ListDrareriaEngineEquivalenceCertificates() =>
        _database.Query("SELECT certificate_id,content_hash,certificate_json FROM drareria_engine_equivalence_certificates ORDER BY issued_at_utc,certificate_id;")
            .Select(ReadDrareriaEngineEquivalenceCertificate).ToArray();

    public void AddDrareriaCandidateRouteSnapshot(string decisionId, DrareriaCandidateRoute candidate, string registrationDigest, string certificateDigest, DateTimeOffset createdAtUtc)
    {
        // The snapshot is sealed from the arguments first. Every following lookup and the
        // duplicate check use the sealed copy's fields, not the raw arguments.
        var sealed_ = DrareriaCandidateRouteSnapshotBuilder.Seal(new DrareriaCandidateRouteSnapshot
        {
            DecisionId = decisionId,
            RegistrationDigest = registrationDigest,
            CertificateDigest = certificateDigest,
            Candidate = candidate,
            CreatedAtUtc = createdAtUtc
        });
        var registrationRow = _database.Query("SELECT registration_id,content_hash,registration_json FROM drareria_implementation_registrations WHERE content_hash=" + Q(sealed_.RegistrationDigest) + ";").SingleOrDefault();
        var registration = registrationRow is null ? null : ReadDrareriaImplementationRegistration(registrationRow);
        EngineEquivalenceCertificate? certificate = null;
        // A certificate is loaded only for a cross-engine candidate with a non-empty digest. A
        // same-engine candidate's certificate digest is stored as given, without any lookup.
        if (sealed_.Candidate.IsCrossEngineRoute && sealed_.CertificateDigest.Length > 0)
        {
            var certificateRow = _database.Query("SELECT certificate_id,content_hash,certificate_json FROM drareria_engine_equivalence_certificates WHERE content_hash=" + Q(sealed_.CertificateDigest) + ";").SingleOrDefault();
            certificate = certificateRow is null ? null : ReadDrareriaEngineEquivalenceCertificate(certificateRow);
        }
        // Three checks, any of which rejects the snapshot. First, the registration must exist and
        // match the candidate's capability, action, engine, implementation id, version and asset
        // hash. Second, a cross-engine candidate that claims a valid certificate needs one that
        // targets that registration. Third, any certificate that was loaded must target it. For
        // example, a cross-engine candidate with EquivalenceCertificateValid false and an empty
        // digest loads no certificate and passes on the registration alone.
        if ((registration is null || registration.CapabilityId != sealed_.Candidate.CapabilityId || registration.ActionId != sealed_.Candidate.ActionId || registration.Engine != sealed_.Candidate.Engine ||
                registration.ImplementationId != sealed_.Candidate.ImplementationId || registration.ImplementationVersion != sealed_.Candidate.ImplementationVersion || registration.AssetHash != sealed_.Candidate.AssetHash) ||
            (sealed_.Candidate.IsCrossEngineRoute && sealed_.Candidate.EquivalenceCertificateValid &&
                (certificate is null || certificate.TargetRegistrationDigest != registration?.ContentHash || certificate.CapabilityId != registration?.CapabilityId || certificate.ActionId != registration?.ActionId || certificate.TargetEngine != registration?.Engine || certificate.TargetImplementationId != registration?.ImplementationId)) ||
            (certificate is not null &&
                (certificate.TargetRegistrationDigest != registration?.ContentHash || certificate.CapabilityId != registration?.CapabilityId || certificate.ActionId != registration?.ActionId || certificate.TargetEngine != registration?.Engine || certificate.TargetImplementationId != registration?.ImplementationId)))
            throw new InvalidDataException("DRARERIA candidate snapshot registration or certificate linkage is invalid.");
        var json = ElnoRaJson.Serialize(sealed_);
        // Keyed by the (decision_id, route_id) pair. An existing row is only hash-compared, as in
        // the other writers.
        var where = "decision_id=" + Q(sealed_.DecisionId) + " AND route_id=" + Q(sealed_.Candidate.RouteId);
        var existing = _database.Query("SELECT content_hash FROM drareria_candidate_route_snapshots WHERE " + where + ";").SingleOrDefault();
        if (existing is not null) { EnsureSameHash("drareria_candidate_route_snapshots", existing["content_hash"], sealed_.ContentHash); return; }
        _database.Execute("INSERT INTO drareria_candidate_route_snapshots(decision_id,route_id,registration_digest,certificate_digest,content_hash,candidate_json,created_at_utc)" +
            $" VALUES({Q(sealed_.DecisionId)},{Q(sealed_.Candidate.RouteId)},{Q(sealed_.RegistrationDigest)},{Q(sealed_.CertificateDigest)},{Q(sealed_.ContentHash)},{Q(json)},{Q(Iso(sealed_.CreatedAtUtc))});");
    }
}
