/*
 * Stores, looks up and lists signed result packages, keeping results linked to local runs apart
 * from portable imports that only a trusted device key vouches for. SaveSignedResult validates a
 * submission first. Then, under the transaction gate and a savepoint, it checks both tables for
 * any overlapping identity. It either returns a duplicate or conflict receipt, or inserts the
 * package, its job link, a ledger event and an import receipt. Remote upload outcomes are added as
 * rows in signed_result_events, which the pending-upload and ledger queries read back. Stored JSON
 * columns are turned back into submissions by one shared mapper.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Licensing;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// Returns a receipt whose outcome is Imported, Duplicate or Conflict. Only invalid input or a
    /// failed database step throws, and then nothing from this call stays written. Example: saving
    /// the same package twice returns Imported and then Duplicate, with no second package row.
    /// </summary>
    public SignedResultImportReceiptV1 SaveSignedResult(
        SignedResultSubmissionV1 submission,
        string origin,
        DateTimeOffset recordedAtUtc,
        Es256PublicJwk? trustedDeviceKey)
    {
        // Package-level checks run before any origin or linkage check, so a malformed submission
        // fails here whatever its origin.
        SignedResultPackageValidator.Validate(submission);
        // The trusted key and the PACKAGE_IMPORTED origin must come together. An import without a
        // key is rejected, as is a key with LOCAL_GENERATED or REMOTE_RETURNED, an unknown origin,
        // or a default timestamp.
        if (origin is not ("LOCAL_GENERATED" or "PACKAGE_IMPORTED" or "REMOTE_RETURNED")
            || recordedAtUtc == default
            || (origin == "PACKAGE_IMPORTED" && trustedDeviceKey is null)
            || (trustedDeviceKey is not null && origin != "PACKAGE_IMPORTED"))
        {
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed result ledger origin is invalid.");
        }

        // Set only when a trusted-key import has no matching local run. It sends the insert to the
        // portable table instead of signed_result_packages.
        var portableImport = false;
        if (trustedDeviceKey is not null)
        {
            // Signer and signature checks come first, so a package from an untrusted signer never
            // reaches the run lookup.
            ValidateTrustedSignedResult(submission, trustedDeviceKey);
            // An imported result whose task run exists here must still pass the full local linkage
            // checks, and it is stored as a local package. Only results for unknown runs become
            // portable.
            if (HasLocalSignedResultRun(submission.Result))
            {
                ValidateSignedResultLinkage(submission.Result);
            }
            else
            {
                portableImport = true;
            }
        }
        else
        {
            // Without a trusted key, the result must tie to a finished local run attempt and its
            // sealed binding snapshot. When it names a job, it must also match the original
            // SignedJob.
            ValidateSignedResultLinkage(submission.Result);
        }
        // The identity lookup and the inserts share one lock and one savepoint, so two concurrent
        // saves through this instance cannot both pass the duplicate check and insert the same
        // result.
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT save_signed_result;");
            try
            {
                // An overlap in result id, package hash, content hash, job id, command id or task
                // run id, in either table, stops the insert.
                var identities = FindSignedResultIdentities(submission);
                if (identities.Length > 0)
                {
                    // A match counts as Duplicate only when exactly one stored row matches and it
                    // has both the same result id and the same package hash. Anything else is a
                    // Conflict, for example a new package for an already recorded task run, or two
                    // rows that each match a different key.
                    var duplicate = identities.Length == 1
                        && identities[0]["result_id"] == submission.Result.ResultId
                        && identities[0]["package_hash"] == submission.Manifest.PackageHash;
                    var receipt = BuildImportReceipt(
                        submission,
                        duplicate ? SignedResultImportOutcomeV1.Duplicate : SignedResultImportOutcomeV1.Conflict,
                        duplicate ? "SIGNED_RESULT_DUPLICATE" : "RESULT_DUPLICATE_CONFLICT",
                        recordedAtUtc);
                    // Conflict receipts are returned to the caller without being stored; only
                    // duplicates record a receipt.
                    if (duplicate)
                    {
                        // The duplicate receipt is written beside the stored original, so it goes
                        // to the portable receipts table when the match came from a portable
                        // import.
                        if (identities[0]["storage"] == "PORTABLE")
                        {
                            InsertPortableImportReceiptIfMissing(receipt);
                        }
                        else
                        {
                            InsertImportReceiptIfMissing(receipt);
                        }
                    }
                    // Releasing the savepoint keeps the receipt insert. Each early return releases
                    // it as well, so no savepoint is left on the stack.
                    _database.Execute("RELEASE SAVEPOINT save_signed_result;");
                    return receipt;
                }

                if (portableImport)
                {
                    // trustedDeviceKey is non-null here because portableImport is set only inside
                    // the trusted-key branch.
                    InsertPortableSignedResult(submission, trustedDeviceKey!, recordedAtUtc);
                    var receipt = BuildImportReceipt(
                        submission,
                        SignedResultImportOutcomeV1.Imported,
                        "SIGNED_RESULT_IMPORTED",
                        recordedAtUtc);
                    InsertPortableImportReceiptIfMissing(receipt);
                    _database.Execute("RELEASE SAVEPOINT save_signed_result;");
                    return receipt;
                }

                var result = submission.Result;
                var manifest = submission.Manifest;
                // The local package row stores the result, manifest, evidence, artifact manifest
                // and external action receipts as serialized JSON. It keeps copies of their key
                // fields in separate columns, which the identity, pending-upload and ledger
                // queries filter on.
                _database.Execute(
                    "INSERT INTO signed_result_packages(result_id,package_hash,result_content_hash,job_id,command_id,device_id,device_signer_key_id,task_run_id,attempt_id,task_definition_id,task_definition_hash,authorization_id,binding_profile_hash,final_status,stable_result_code,artifact_manifest_hash,evidence_bundle_hash,external_action_receipt_hash,result_policy,result_json,manifest_json,evidence_json,artifact_manifest_json,external_action_receipts_json,signature_jws,origin,created_at_utc,recorded_at_utc) VALUES(" +
                    $"{Q(result.ResultId)},{Q(result.PackageHash)},{Q(manifest.ResultContentHash)}," +
                    $"{QN(result.JobId)},{QN(result.CommandId)},{Q(result.DeviceId)}," +
                    $"{Q(result.DeviceSignerKeyId)},{Q(result.TaskRunId)},{Q(result.AttemptId)}," +
                    $"{Q(result.TaskDefinitionId)},{Q(result.TaskDefinitionHash)},{Q(result.AuthorizationId)},{Q(result.BindingProfileHash)},{Q(result.FinalStatus)},{Q(result.StableResultCode)}," +
                    $"{Q(result.ArtifactManifestHash)},{Q(result.EvidenceBundleHash)},{QN(result.ExternalActionReceiptHash)},{Q(result.ResultPolicy)}," +
                    $"{Q(ElnoRaJson.Serialize(result))},{Q(ElnoRaJson.Serialize(manifest))},{Q(ElnoRaJson.Serialize(submission.Evidence))},{Q(ElnoRaJson.Serialize(submission.ArtifactManifest))},{Q(ElnoRaJson.Serialize(submission.ExternalActionReceipts))},{Q(submission.DeviceSignatureJws)},{Q(origin)},{Q(manifest.CreatedAtUtc)},{Q(Iso(recordedAtUtc))});");

                // The job link row is written only when both the job id and the command id are
                // present. A result with just one of them stores the package without a link.
                if (result.JobId is not null && result.CommandId is not null)
                {
                    _database.Execute(
                        "INSERT INTO signed_job_result_links(job_id,command_id,result_id,task_run_id,linked_at_utc) VALUES(" +
                        $"{Q(result.JobId)},{Q(result.CommandId)},{Q(result.ResultId)},{Q(result.TaskRunId)},{Q(Iso(recordedAtUtc))});");
                }

                // Only PACKAGE_IMPORTED maps to an IMPORTED event. LOCAL_GENERATED and
                // REMOTE_RETURNED are both logged as GENERATED, and the real origin is kept in the
                // event data.
                InsertSignedResultEvent(
                    result.ResultId,
                    origin == "PACKAGE_IMPORTED" ? "IMPORTED" : "GENERATED",
                    origin == "PACKAGE_IMPORTED" ? "SIGNED_RESULT_IMPORTED" : "SIGNED_RESULT_GENERATED",
                    recordedAtUtc,
                    new
                    {
                        resultId = result.ResultId,
                        packageHash = result.PackageHash,
                        origin
                    });

                // The stored receipt says SIGNED_RESULT_IMPORTED for every origin, including
                // locally generated results.
                var savedReceipt = BuildImportReceipt(
                    submission,
                    SignedResultImportOutcomeV1.Imported,
                    "SIGNED_RESULT_IMPORTED",
                    recordedAtUtc);
                InsertImportReceiptIfMissing(savedReceipt);
                _database.Execute("RELEASE SAVEPOINT save_signed_result;");
                return savedReceipt;
            }
            catch
            {
                // Rolling back to the savepoint undoes every insert made in this call, and the
                // release then drops the savepoint itself before the original exception is
                // rethrown.
                _database.Execute("ROLLBACK TO SAVEPOINT save_signed_result;");
                _database.Execute("RELEASE SAVEPOINT save_signed_result;");
                throw;
            }
        }
    }

    /// <summary>
    /// Adds a remote outcome event for a result unless an event with the same result id, type and
    /// stable code already exists. Repeating a report therefore adds nothing, while a different
    /// stable code for the same type adds a new event.
    /// </summary>
    public void RecordSignedResultRemoteOutcome(
        string resultId,
        string eventType,
        string stableCode,
        DateTimeOffset recordedAtUtc)
    {
        // Only the three remote event types are accepted, and the stable code must contain
        // non-whitespace text. The result id itself is not checked against stored packages.
        if (eventType is not ("REMOTE_ACCEPTED" or "REMOTE_DUPLICATE" or "REMOTE_REJECTED") || string.IsNullOrWhiteSpace(stableCode))
        {
            throw new ArgumentException("Remote result outcome is invalid.");
        }
        var duplicate = _database.Query(
            "SELECT 1 AS found FROM signed_result_events WHERE result_id=" + Q(resultId) +
            " AND event_type=" + Q(eventType) + " AND stable_code=" + Q(stableCode) + " LIMIT 1;");
        if (duplicate.Count > 0)
        {
            return;
        }
        InsertSignedResultEvent(resultId, eventType, stableCode, recordedAtUtc, new { resultId, eventType, stableCode });
    }

    /// <summary>
    /// A REMOTE_DUPLICATE event counts as accepted as well; REMOTE_REJECTED does not.
    /// </summary>
    public bool IsSignedResultRemotelyAccepted(string resultId)
        => _database.Query(
            "SELECT 1 AS found FROM signed_result_events WHERE result_id=" + Q(resultId) +
            " AND event_type IN ('REMOTE_ACCEPTED','REMOTE_DUPLICATE') LIMIT 1;").Count > 0;

    /// <summary>
    /// Looks in the local package table first and falls back to portable imports, so a result id
    /// present in both returns the local copy. Returns null when neither table has it.
    /// </summary>
    public SignedResultSubmissionV1? GetSignedResultSubmission(string resultId)
    {
        var row = _database.Query(
            "SELECT result_json,manifest_json,evidence_json,artifact_manifest_json,external_action_receipts_json,signature_jws FROM signed_result_packages WHERE result_id=" + Q(resultId) + " LIMIT 1;")
            .SingleOrDefault();
        row ??= _database.Query(
            "SELECT result_json,manifest_json,evidence_json,artifact_manifest_json,external_action_receipts_json,signature_jws FROM signed_result_portable_imports WHERE result_id=" + Q(resultId) + " LIMIT 1;")
            .SingleOrDefault();
        return row is null ? null : MapSignedResultSubmission(row);
    }

    public SignedResultSubmissionV1? GetSignedResultSubmissionForTaskRun(Guid taskRunId)
    {
        // Only local packages are searched, so a task run known only through a portable import
        // yields null. The id is formatted as "D" (lowercase with hyphens) and matches only a
        // task_run_id stored in that same form.
        var resultId = _database.Query("SELECT result_id FROM signed_result_packages WHERE task_run_id=" + Q(taskRunId.ToString("D")) + " LIMIT 1;")
            .SingleOrDefault()?["result_id"];
        return resultId is null ? null : GetSignedResultSubmission(resultId);
    }

    /// <summary>
    /// Returns job-linked local results that have no remote accepted, duplicate or rejected event
    /// yet, oldest recorded first. The limit is clamped to 1..100, so 0 becomes 1 and 500 becomes
    /// 100. Portable imports and results without a job never appear.
    /// </summary>
    public IReadOnlyList<SignedResultSubmissionV1> ListSignedResultsPendingRemoteUpload(int limit = 20)
        => _database.Query(
            "SELECT result_json,manifest_json,evidence_json,artifact_manifest_json,external_action_receipts_json,signature_jws FROM signed_result_packages AS p WHERE p.job_id IS NOT NULL AND NOT EXISTS(SELECT 1 FROM signed_result_events AS e WHERE e.result_id=p.result_id AND e.event_type IN ('REMOTE_ACCEPTED','REMOTE_DUPLICATE','REMOTE_REJECTED')) ORDER BY p.recorded_at_utc LIMIT " + Math.Clamp(limit, 1, 100) + ";")
            .Select(MapSignedResultSubmission).ToArray();

    /// <summary>
    /// Merges both tables into one ledger, newest recorded first, with result id breaking ties, and
    /// clamps the limit to 1..2000. Local rows take the latest remote event by recorded time, then
    /// by event id, and get null remote columns when there is none. Portable rows always show
    /// NOT_APPLICABLE and PORTABLE_IMPORT, with their import time as both the recorded and the
    /// remote time.
    /// </summary>
    public IReadOnlyList<SignedResultLedgerRecordV1> ListSignedResultLedger(int limit = 500) =>
        _database.Query(
            "SELECT * FROM (" +
            "SELECT p.result_id,p.package_hash,p.result_content_hash,p.job_id,p.command_id,p.device_id,p.task_run_id,p.attempt_id,p.final_status,p.stable_result_code,p.origin,p.created_at_utc,p.recorded_at_utc,e.event_type AS remote_status,e.stable_code AS remote_stable_code,e.recorded_at_utc AS remote_recorded_at_utc FROM signed_result_packages AS p LEFT JOIN signed_result_events AS e ON e.event_id=(SELECT e2.event_id FROM signed_result_events AS e2 WHERE e2.result_id=p.result_id AND e2.event_type IN ('REMOTE_ACCEPTED','REMOTE_DUPLICATE','REMOTE_REJECTED') ORDER BY e2.recorded_at_utc DESC,e2.event_id DESC LIMIT 1) " +
            "UNION ALL " +
            "SELECT p.result_id,p.package_hash,p.result_content_hash,p.job_id,p.command_id,p.device_id,p.task_run_id,p.attempt_id,p.final_status,p.stable_result_code,p.origin,p.created_at_utc,p.imported_at_utc AS recorded_at_utc,'NOT_APPLICABLE' AS remote_status,'PORTABLE_IMPORT' AS remote_stable_code,p.imported_at_utc AS remote_recorded_at_utc FROM signed_result_portable_imports AS p" +
            ") ORDER BY recorded_at_utc DESC,result_id LIMIT " + Math.Clamp(limit, 1, 2_000) + ";")
        .Select(MapSignedResultLedgerRecord).ToArray();

    /// <summary>
    /// Both SELECTs use the same OR list, so one submission can return several rows, one for each
    /// stored result that shares any identity key. The job and command id terms are left out when
    /// the submission has none, so null ids never match.
    /// </summary>
    private IReadOnlyDictionary<string, string>[] FindSignedResultIdentities(SignedResultSubmissionV1 submission) =>
        _database.Query(
            "SELECT result_id,package_hash,'LOCAL' AS storage FROM signed_result_packages WHERE result_id=" + Q(submission.Result.ResultId) +
            " OR package_hash=" + Q(submission.Manifest.PackageHash) +
            " OR result_content_hash=" + Q(submission.Manifest.ResultContentHash) +
            (submission.Result.JobId is null ? "" : " OR job_id=" + Q(submission.Result.JobId)) +
            (submission.Result.CommandId is null ? "" : " OR command_id=" + Q(submission.Result.CommandId)) +
            " OR task_run_id=" + Q(submission.Result.TaskRunId) +
            " UNION ALL SELECT result_id,package_hash,'PORTABLE' AS storage FROM signed_result_portable_imports WHERE result_id=" +
            Q(submission.Result.ResultId) + " OR package_hash=" + Q(submission.Manifest.PackageHash) +
            " OR result_content_hash=" + Q(submission.Manifest.ResultContentHash) +
            (submission.Result.JobId is null ? "" : " OR job_id=" + Q(submission.Result.JobId)) +
            (submission.Result.CommandId is null ? "" : " OR command_id=" + Q(submission.Result.CommandId)) +
            " OR task_run_id=" + Q(submission.Result.TaskRunId) + ";")
        .ToArray();

    /// <summary>
    /// True only when the task run id parses as a Guid and that run exists. An id that does not
    /// parse counts as no local run, which sends a trusted import down the portable path.
    /// </summary>
    private bool HasLocalSignedResultRun(SignedResultV1 result)
        => Guid.TryParse(result.TaskRunId, out var runId)
           && GetRun(runId) is not null;

    /// <summary>
    /// Requires the trusted key, the result's claimed signer and the JWS protected header to use
    /// one key id. It then verifies the JWS against that single key and the OFD-SIGNED-RESULT+jws
    /// type.
    /// </summary>
    private static void ValidateTrustedSignedResult(SignedResultSubmissionV1 submission, Es256PublicJwk trustedDeviceKey)
    {
        if (trustedDeviceKey.KeyId != submission.Result.DeviceSignerKeyId
            || StrictJws.ProtectedKeyId(submission.DeviceSignatureJws) != submission.Result.DeviceSignerKeyId)
        {
            throw new SignedProtocolException("RESULT_HASH_MISMATCH", "Signed result trusted signer provenance is invalid.");
        }
        var signed = StrictJws.Verify<SignedResultV1>(
            submission.DeviceSignatureJws,
            "OFD-SIGNED-RESULT+jws",
            new Es256KeySet([trustedDeviceKey]),
            10 * 1024 * 1024,
            SignedProtocolJson.Options);
        // Comparing canonical JSON allows field order and formatting to differ but rejects any
        // value the signed payload does not carry exactly. As a result, the stored result is the
        // one the device signed.
        if (SignedProtocolCanonicalJson.Canonicalize(signed) !=
            SignedProtocolCanonicalJson.Canonicalize(submission.Result))
        {
            throw new SignedProtocolException(
                "RESULT_HASH_MISMATCH",
                "Signed result payload differs from its trusted device signature.");
        }
    }

    /// <summary>
    /// Portable rows also keep the trusted signer's key id, JWK thumbprint and full JWK, plus a
    /// fixed verification method. The import time fills both verified_at_utc and imported_at_utc,
    /// and the origin is always PACKAGE_IMPORTED.
    /// </summary>
    private void InsertPortableSignedResult(
        SignedResultSubmissionV1 submission,
        Es256PublicJwk trustedDeviceKey,
        DateTimeOffset importedAtUtc)
    {
        var result = submission.Result;
        var manifest = submission.Manifest;
        _database.Execute(
            "INSERT INTO signed_result_portable_imports(result_id,package_hash,result_content_hash,job_id,command_id,device_id,device_signer_key_id,task_run_id,attempt_id,task_definition_id,task_definition_hash,authorization_id,binding_profile_hash,final_status,stable_result_code,artifact_manifest_hash,evidence_bundle_hash,external_action_receipt_hash,result_policy,result_json,manifest_json,evidence_json,artifact_manifest_json,external_action_receipts_json,signature_jws,origin,trusted_signer_key_id,trusted_signer_jwk_thumbprint,trusted_signer_jwk_json,verification_method,verified_at_utc,created_at_utc,imported_at_utc) VALUES(" +
            $"{Q(result.ResultId)},{Q(result.PackageHash)},{Q(manifest.ResultContentHash)}," +
            $"{QN(result.JobId)},{QN(result.CommandId)},{Q(result.DeviceId)}," +
            $"{Q(result.DeviceSignerKeyId)},{Q(result.TaskRunId)},{Q(result.AttemptId)}," +
            $"{Q(result.TaskDefinitionId)},{Q(result.TaskDefinitionHash)},{Q(result.AuthorizationId)},{Q(result.BindingProfileHash)},{Q(result.FinalStatus)},{Q(result.StableResultCode)}," +
            $"{Q(result.ArtifactManifestHash)},{Q(result.EvidenceBundleHash)},{QN(result.ExternalActionReceiptHash)},{Q(result.ResultPolicy)}," +
            $"{Q(ElnoRaJson.Serialize(result))},{Q(ElnoRaJson.Serialize(manifest))},{Q(ElnoRaJson.Serialize(submission.Evidence))},{Q(ElnoRaJson.Serialize(submission.ArtifactManifest))},{Q(ElnoRaJson.Serialize(submission.ExternalActionReceipts))},{Q(submission.DeviceSignatureJws)}," +
            $"'PACKAGE_IMPORTED',{Q(trustedDeviceKey.KeyId)},{Q(Es256JwkThumbprints.Compute(trustedDeviceKey))},{Q(ElnoRaJson.Serialize(trustedDeviceKey))},'TRUSTED_DEVICE_JWK_ES256',{Q(Iso(importedAtUtc))},{Q(manifest.CreatedAtUtc)},{Q(Iso(importedAtUtc))});");
    }

    /// <summary>
    /// Every check throws RESULT_JOB_MISMATCH. They run in this order: the ids parse, the run
    /// exists and is terminal, the latest attempt matches, the sealed binding snapshot matches, and
    /// finally the SignedJob source matches.
    /// </summary>
    private void ValidateSignedResultLinkage(SignedResultV1 result)
    {
        if (!Guid.TryParse(result.TaskRunId, out var taskRunId)
            || !Guid.TryParse(result.AttemptId, out var attemptId))
        {
            throw new SignedProtocolException("RESULT_JOB_MISMATCH", "Signed result does not identify a completed local run attempt.");
        }
        var run = GetRun(taskRunId);
        if (run is null || !TaskStateMachine.IsTerminal(run.Status))
        {
            throw new SignedProtocolException("RESULT_JOB_MISMATCH", "Signed result does not identify a completed local run attempt.");
        }
        var attempt = GetLatestAttempt(taskRunId);
        // Only the latest attempt qualifies, so a result signed for an earlier attempt of the same
        // run fails here even if that attempt id is real. The fence token is compared through its
        // hash.
        if (attempt is null || attempt.Id != attemptId
            || result.FenceTokenHash != SignedResultProtocolV1.ComputeFenceTokenHash(attempt.FenceToken))
        {
            throw new SignedProtocolException("RESULT_JOB_MISMATCH", "Signed result does not identify a completed local run attempt.");
        }
        // The snapshot pins the device, signer key, task definition and authorization, so a result
        // that claims a different device or key for this run is refused.
        var snapshot = GetSignedBoundRunSnapshot(taskRunId);
        if (snapshot is null
            || snapshot.DeviceId != result.DeviceId
            || snapshot.DeviceKeyId != result.DeviceSignerKeyId
            || snapshot.TaskDefinitionId != result.TaskDefinitionId
            || snapshot.TaskDefinitionHash != result.TaskDefinitionHash
            || snapshot.AuthorizationId != result.AuthorizationId
            || snapshot.BindingProfileHash != result.BindingProfileHash)
        {
            throw new SignedProtocolException("RESULT_JOB_MISMATCH", "Signed result does not match the sealed binding snapshot.");
        }
        var source = GetSignedJobResultSource(taskRunId);
        // A result without a job id is accepted only when the run has no SignedJob source and the
        // result carries no command id either.
        if (result.JobId is null)
        {
            if (source is not null || result.CommandId is not null)
            {
                throw new SignedProtocolException("RESULT_JOB_MISMATCH", "Signed result omitted its local SignedJob linkage.");
            }
            return;
        }
        // Every job field must match. When the job has no transport extension or no remote
        // section, the null-conditional compares CommandId and ControllerId against null, so the
        // result must leave them null too.
        if (source is null
            || source.Job.JobId != result.JobId
            || source.Job.IssuerId != result.IssuerId
            || source.Job.TransportExtension?.Remote?.CommandId != result.CommandId
            || source.Job.TransportExtension?.Remote?.ControllerId != result.ControllerId
            || source.Job.Target.DeviceId != result.DeviceId
            || source.Job.TaskRef.TaskDefinitionId != result.TaskDefinitionId
            || source.Job.TaskRef.TaskVersion != result.TaskVersion
            || source.Job.TaskRef.TaskDefinitionHash != result.TaskDefinitionHash
            || source.Job.AuthorizationRef.AuthorizationId != result.AuthorizationId
            || source.Job.AuthorizationRef.BindingProfileHash != result.BindingProfileHash)
        {
            throw new SignedProtocolException("RESULT_JOB_MISMATCH", "Signed result does not match the original SignedJob.");
        }
    }

    /// <summary>
    /// Rebuilds a submission from the six stored columns. It serves rows from both tables because
    /// both use the same column names.
    /// </summary>
    private static SignedResultSubmissionV1 MapSignedResultSubmission(IReadOnlyDictionary<string, string> row) => new()
    {
        Result = ElnoRaJson.Deserialize<SignedResultV1>(row["result_json"]),
        Manifest = ElnoRaJson.Deserialize<SignedResultPackageManifestV1>(row["manifest_json"]),
        Evidence = ElnoRaJson.Deserialize<SignedResultEvidenceBundleV1>(row["evidence_json"]),
        ArtifactManifest = ElnoRaJson.Deserialize<SignedResultArtifactManifestV1>(row["artifact_manifest_json"]),
        ExternalActionReceipts = ElnoRaJson.Deserialize<SignedExternalActionReceiptSummaryV1[]>(row["external_action_receipts_json"]),
        DeviceSignatureJws = row["signature_jws"]
    };

    /// <summary>
    /// The timestamps are parsed from their stored text. RemoteRecordedAtUtc stays null for local
    /// rows that have no remote event.
    /// </summary>
    private static SignedResultLedgerRecordV1 MapSignedResultLedgerRecord(IReadOnlyDictionary<string, string> row) => new()
    {
        ResultId = row["result_id"],
        PackageHash = row["package_hash"],
        ResultContentHash = row["result_content_hash"],
        JobId = row["job_id"],
        CommandId = row["command_id"],
        DeviceId = row["device_id"],
        TaskRunId = row["task_run_id"],
        AttemptId = row["attempt_id"],
        FinalStatus = row["final_status"],
        StableResultCode = row["stable_result_code"],
        Origin = row["origin"],
        CreatedAtUtc = DateTimeOffset.Parse(row["created_at_utc"]),
        RecordedAtUtc = DateTimeOffset.Parse(row["recorded_at_utc"]),
        RemoteStatus = row["remote_status"],
        RemoteStableCode = row["remote_stable_code"],
        RemoteRecordedAtUtc = row["remote_recorded_at_utc"] is null
            ? null
            : DateTimeOffset.Parse(row["remote_recorded_at_utc"])
    };

    private void InsertSignedResultEvent(string resultId, string eventType, string stableCode, DateTimeOffset recordedAtUtc, object data)
    {
        // Each event gets a fresh id made of the prefix plus 32 hex digits, so every call adds a
        // row. Callers do any deduplication that is needed.
        var eventId = "result-event-" + Guid.NewGuid().ToString("N");
        _database.Execute(
            "INSERT INTO signed_result_events(event_id,result_id,event_type,stable_code,event_json,recorded_at_utc) VALUES(" +
            $"{Q(eventId)},{Q(resultId)},{Q(eventType)},{Q(stableCode)},{Q(ElnoRaJson.Serialize(data))},{Q(Iso(recordedAtUtc))});");
    }

    /// <summary>
    /// INSERT OR IGNORE skips a row that would break a table constraint instead of failing inside
    /// the savepoint. The outcome enum name is stored upper-cased; for example, Duplicate becomes
    /// DUPLICATE.
    /// </summary>
    private void InsertImportReceiptIfMissing(SignedResultImportReceiptV1 receipt)
    {
        _database.Execute(
            "INSERT OR IGNORE INTO signed_result_import_receipts(receipt_id,result_id,package_hash,outcome,stable_code,recorded_at_utc) VALUES(" +
            $"{Q(receipt.ReceiptId)},{Q(receipt.ResultId)},{Q(receipt.PackageHash)},{Q(receipt.Outcome.ToString().ToUpperInvariant())},{Q(receipt.StableCode)},{Q(Iso(receipt.RecordedAtUtc))});");
    }

    /// <summary>
    /// Matches the local receipt insert but writes to the portable receipts table, which is used
    /// for portable imports and their duplicates.
    /// </summary>
    private void InsertPortableImportReceiptIfMissing(SignedResultImportReceiptV1 receipt)
    {
        _database.Execute(
            "INSERT OR IGNORE INTO signed_result_portable_import_receipts(receipt_id,result_id,package_hash,outcome,stable_code,recorded_at_utc) VALUES(" +
            $"{Q(receipt.ReceiptId)},{Q(receipt.ResultId)},{Q(receipt.PackageHash)},{Q(receipt.Outcome.ToString().ToUpperInvariant())},{Q(receipt.StableCode)},{Q(Iso(receipt.RecordedAtUtc))});");
    }

    /// <summary>
    /// Each call creates a new receipt id, so two receipts for the same result and outcome still
    /// differ in id.
    /// </summary>
    private static SignedResultImportReceiptV1 BuildImportReceipt(
        SignedResultSubmissionV1 submission,
        SignedResultImportOutcomeV1 outcome,
        string stableCode,
        DateTimeOffset recordedAtUtc) => new()
    {
        ReceiptId = "result-receipt-" + Guid.NewGuid().ToString("N"),
        ResultId = submission.Result.ResultId,
        PackageHash = submission.Manifest.PackageHash,
        Outcome = outcome,
        StableCode = stableCode,
        RecordedAtUtc = recordedAtUtc
    };
}
