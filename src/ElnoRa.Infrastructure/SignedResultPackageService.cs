/*
 * Builds, exports and imports signed result packages for finished task runs. BuildAndSave reads
 * the run, its latest attempt, the sealed binding snapshot, committed artifacts, events and
 * external-action attempts from the repository. It hashes each part, puts those digests into the
 * result, signs the result through the caller's signer delegate and saves it to the repository
 * ledger. Export writes a validated submission as a zip archive with the .ofresult extension.
 * ReadAndVerify reverses this under size, entry-set and ratio limits and checks the device
 * signature against a given key; Import then stores the result.
 */
using System.Buffers;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElnoRa.Core;
using ElnoRa.Licensing;

namespace ElnoRa.Infrastructure;

public sealed class SignedResultPackageService
{
    /// <summary>
    /// Stable codes start with an uppercase letter and are at most 128 characters, e.g.
    /// "TASK_FAILED"; anything else is replaced by a fallback code.
    /// </summary>
    private static readonly Regex StableCodePattern = new("^[A-Z][A-Z0-9_.-]{0,127}$", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256Pattern = new("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Entry names are compared ordinally, so "Manifest.json" is not accepted as "manifest.json".
    /// The receipts entry is the only optional name.
    /// </summary>
    private static readonly IReadOnlySet<string> RequiredPackageEntries = new HashSet<string>(["manifest.json","result.json","evidence.json","signature.json"], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> OptionalPackageEntries = new HashSet<string>(["external-action-receipts.json"], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> AllowedPackageEntries = new HashSet<string>(RequiredPackageEntries.Concat(OptionalPackageEntries), StringComparer.Ordinal);
    private readonly ElnoRaRepository _repository;
    public SignedResultPackageService(ElnoRaRepository repository) => _repository = repository;

    /// <summary>
    /// Throws SignedProtocolException if the run, attempt or binding snapshot is missing, the run
    /// is not terminal, or the device identity differs from the snapshot. It also throws if the
    /// ledger rejects the package or reports a conflict.
    /// </summary>
    public SignedResultSubmissionV1 BuildAndSave(Guid taskRunId, SignedResultBuildContextV1 context, Func<byte[], byte[]> signer)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(signer);
        var run = _repository.GetRun(taskRunId) ?? throw new SignedProtocolException("RESULT_JOB_MISMATCH", "Signed result task run is missing.");
        // FinishedAtUtc is required here because it supplies both FinishedAt and the manifest's
        // CreatedAtUtc further down.
        if (!TaskStateMachine.IsTerminal(run.Status) || run.FinishedAtUtc is not { } finishedAtUtc) throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed results can be created only for terminal task runs.");
        var attempt = _repository.GetLatestAttempt(taskRunId) ?? throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed result attempt is missing.");
        var snapshot = _repository.GetSnapshot(taskRunId);
        var bound = _repository.GetSignedBoundRunSnapshot(taskRunId) ?? throw new SignedProtocolException("RESULT_JOB_MISMATCH", "Signed result requires a sealed binding snapshot.");
        // Both the device id and the signer key id must equal the sealed values, so a device whose
        // key was rotated after binding cannot sign this run's result.
        if (context.DeviceId != bound.DeviceId || context.DeviceSignerKeyId != bound.DeviceKeyId) throw new SignedProtocolException("RESULT_JOB_MISMATCH", "The live device identity differs from the sealed binding snapshot.");
        SignedJobResultSourceV1? source = _repository.GetSignedJobResultSource(taskRunId);
        IReadOnlyList<ExternalActionAttemptRecord> externalAttempts = _repository.ListExternalActionAttempts(taskRunId, attempt.Id);
        // A single attempt whose outcome is unknown is enough to make the whole result
        // ManualReviewRequired, whatever the run status.
        bool uncertainExternalOutcome = externalAttempts.Any(static item => item.Status == ExternalActionExecutionStatus.OutcomeUnknown);
        var (status, code) = FinalOutcome(run, uncertainExternalOutcome);
        // Each call creates a fresh result id. That id is built into the artifact commit record
        // hashes and the evidence, so two builds of the same run yield different digests.
        var resultId = "result-" + Guid.NewGuid().ToString("N");
        var artifacts = BuildArtifactSummaries(taskRunId, attempt.Id, resultId);
        var manifest = new SignedResultArtifactManifestV1 { ResultId = resultId, Artifacts = artifacts };
        var artifactHash = SignedResultPackageDigests.ComputeArtifactManifestHash(manifest);
        var evidence = new SignedResultEvidenceBundleV1 { ResultId = resultId, TaskRunId = taskRunId.ToString("D"), AttemptId = attempt.Id.ToString("D"), FinalStatus = status, StableResultCode = code, Events = BuildEvidenceEvents(taskRunId) };
        var evidenceHash = SignedResultPackageDigests.ComputeEvidenceBundleHash(evidence);
        var externalReceipts = BuildExternalActionReceipts(taskRunId, attempt.Id, externalAttempts);
        var externalHash = SignedResultPackageDigests.ComputeExternalActionReceiptHash(externalReceipts);
        var job = source?.Job;
        // Values from the stored job source take precedence. Without one, the task id comes from
        // the binding snapshot and the version is built from the snapshot's task version, e.g.
        // Version 3 becomes "3.0.0".
        var taskDefinitionId = job?.TaskRef.TaskDefinitionId ?? bound.TaskDefinitionId;
        var taskVersion = job?.TaskRef.TaskVersion ?? $"{snapshot.Task.Version}.0.0";
        SignedResultV1 result = new()
        {
            ResultId = resultId, JobId = job?.JobId, CommandId = job?.TransportExtension?.Remote?.CommandId,
            IssuerId = job?.IssuerId ?? context.IssuerId, ControllerId = job?.TransportExtension?.Remote?.ControllerId ?? context.ControllerId, DeviceId = context.DeviceId,
            TaskRunId = taskRunId.ToString("D"), TaskDefinitionId = taskDefinitionId, TaskVersion = taskVersion,
            TaskDefinitionHash = bound.TaskDefinitionHash, AuthorizationId = bound.AuthorizationId, BindingProfileHash = bound.BindingProfileHash, AttemptId = attempt.Id.ToString("D"),
            FenceTokenHash = SignedResultProtocolV1.ComputeFenceTokenHash(attempt.FenceToken), StartedAt = (run.StartedAtUtc ?? attempt.StartedAtUtc).ToUniversalTime().ToString("O"),
            FinishedAt = finishedAtUtc.ToUniversalTime().ToString("O"), FinalStatus = status, StableResultCode = code,
            ArtifactManifestHash = artifactHash, EvidenceBundleHash = evidenceHash, ExternalActionReceiptHash = externalHash,
            DeviceSignerKeyId = context.DeviceSignerKeyId, PackageHash = "sha256:0000000000000000000000000000000000000000000000000000000000000000", ArtifactSummaries = artifacts
        };
        // The package hash is computed from the result together with the artifact, evidence and
        // receipt digests. The `with` copy then carries it, so the content hash and the signature
        // both cover it.
        result = result with { PackageHash = SignedResultPackageDigests.ComputePackageHash(result, artifactHash, evidenceHash, externalHash) };
        var contentHash = SignedProtocolDigests.ComputeResultContentHash(result);
        var createdAt = finishedAtUtc.ToUniversalTime().ToString("O");
        var packageManifest = new SignedResultPackageManifestV1 { ResultId = resultId, ResultContentHash = contentHash, PackageHash = result.PackageHash, ArtifactManifestHash = artifactHash, EvidenceBundleHash = evidenceHash, ExternalActionReceiptHash = externalHash, DeviceSignerKeyId = context.DeviceSignerKeyId, CreatedAtUtc = createdAt };
        // The signed payload is the result alone. Manifest, evidence and receipts are bound to it
        // only through the digests the result already carries.
        var signature = StrictJws.Sign(JsonSerializer.SerializeToElement(result, SignedProtocolJson.Options), "OFD-SIGNED-RESULT+jws", context.DeviceSignerKeyId, signer);
        SignedResultSubmissionV1 submission = new() { Manifest = packageManifest, Result = result, Evidence = evidence, ArtifactManifest = manifest, ExternalActionReceipts = externalReceipts, DeviceSignatureJws = signature };
        // Validation runs before anything is saved, so an inconsistent submission never reaches
        // the ledger.
        SignedResultPackageValidator.Validate(submission);
        var savedReceipt = _repository.SaveSignedResult(submission, "LOCAL_GENERATED", context.CreatedAtUtc);
        if (savedReceipt.Outcome is SignedResultImportOutcomeV1.Rejected or SignedResultImportOutcomeV1.Conflict) throw new SignedProtocolException(savedReceipt.StableCode, "Signed result ledger rejected the package.");
        // The ledger's stored copy is preferred when it can be read back; otherwise the submission
        // built here is returned.
        return _repository.GetSignedResultSubmission(resultId) ?? submission;
    }

    /// <summary>
    /// The submission is validated again before export, so a modified object cannot be written out.
    /// </summary>
    public void Export(string outputPath, SignedResultSubmissionV1 submission)
    {
        SignedResultPackageValidator.Validate(submission);
        var destination = Path.GetFullPath(outputPath);
        // The destination must end in .ofresult and must not exist yet. File.Move below also fails
        // if another process creates that file in the meantime.
        if (!Path.GetExtension(destination).Equals(".ofresult", StringComparison.OrdinalIgnoreCase) || File.Exists(destination)) throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed result export requires a new .ofresult destination.");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The temporary file sits in the destination's directory with a leading dot and a random
        // suffix. The final name appears only after the archive is complete and has passed the
        // size check.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(destination)!, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, false))
            {
                WriteEntry(archive, "manifest.json", submission.Manifest);
                WriteEntry(archive, "result.json", submission.Result);
                WriteEntry(archive, "evidence.json", submission.Evidence);
                // The receipts entry is left out when there are no receipts; ReadAndVerify treats
                // a missing entry as an empty list.
                if (submission.ExternalActionReceipts.Count > 0) WriteEntry(archive, "external-action-receipts.json", submission.ExternalActionReceipts);
                WriteEntry(archive, "signature.json", new Dictionary<string, string>(StringComparer.Ordinal) { ["deviceSignatureJws"] = submission.DeviceSignatureJws });
            }
            // The length is checked after the archive's using block has closed it, so the zip
            // central directory is counted. A package over 10 MiB is deleted by the finally block
            // and never moved.
            if (new FileInfo(temporaryPath).Length > 10485760L) throw new SignedProtocolException("TASK_PACKAGE_SIZE_LIMIT", "Signed result package exceeds 10 MiB.");
            File.Move(temporaryPath, destination);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// Unlike BuildAndSave, the ledger receipt is returned whatever its outcome, so the caller must
    /// check it for Rejected or Conflict.
    /// </summary>
    public SignedResultImportReceiptV1 Import(string packagePath, Es256PublicJwk trustedDeviceKey, DateTimeOffset importedAtUtc)
    {
        var submission = ReadAndVerify(packagePath, trustedDeviceKey);
        return _repository.SaveSignedResult(submission, "PACKAGE_IMPORTED", importedAtUtc, trustedDeviceKey);
    }

    /// <summary>
    /// Static, so a package can be verified without a repository. Every failure is raised as
    /// SignedProtocolException with a stable code.
    /// </summary>
    public static SignedResultSubmissionV1 ReadAndVerify(string packagePath, Es256PublicJwk trustedDeviceKey)
    {
        var path = Path.GetFullPath(packagePath);
        // The file's size on disk is capped at 10 MiB before the archive is opened at all.
        if (!File.Exists(path) || !Path.GetExtension(path).Equals(".ofresult", StringComparison.OrdinalIgnoreCase) || new FileInfo(path).Length > 10485760L) throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed result package path or size is invalid.");
        using var archive = ZipFile.OpenRead(path);
        Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.Ordinal);
        long total = 0, totalCompressed = 0;
        foreach (var entry in archive.Entries)
        {
            // Rejects names outside the allowed set, repeated names (TryAdd fails on the second),
            // negative declared lengths and any single entry over 10 MiB.
            if (!AllowedPackageEntries.Contains(entry.FullName) || !entries.TryAdd(entry.FullName, entry) || entry.Length < 0 || entry.Length > 10485760L) throw new SignedProtocolException("RESULT_ARTIFACT_NOT_ALLOWED", "Signed result package contains an unexpected entry.");
            // The declared ratio may not exceed 100:1. For example, 1,000 compressed bytes may
            // expand to at most 100,000 bytes; 200,000 is rejected.
            if (entry.Length > 0 && (entry.CompressedLength <= 0 || entry.Length > checked(entry.CompressedLength * 100L))) throw new SignedProtocolException("TASK_PACKAGE_SIZE_LIMIT", "Signed result package decompression ratio is invalid.");
            // The sums are checked, so overflow throws OverflowException instead of wrapping
            // around.
            total = checked(total + entry.Length); totalCompressed = checked(totalCompressed + entry.CompressedLength);
        }
        // All four required entries must be present and nothing else except the optional receipts.
        // The same 10 MiB and 100:1 limits are then applied to the totals across all entries.
        if (RequiredPackageEntries.Any(name => !entries.ContainsKey(name)) || entries.Count != RequiredPackageEntries.Count + (entries.ContainsKey("external-action-receipts.json") ? 1 : 0) || total > 10485760L || (total > 0 && (totalCompressed <= 0 || total > checked(totalCompressed * 100L)))) throw new SignedProtocolException("TASK_PACKAGE_SIZE_LIMIT", "Signed result package entry set or expanded size is invalid.");
        var manifest = ReadJson<SignedResultPackageManifestV1>(entries["manifest.json"]);
        var result = ReadJson<SignedResultV1>(entries["result.json"]);
        var evidence = ReadJson<SignedResultEvidenceBundleV1>(entries["evidence.json"]);
        // No artifact manifest entry exists in the package, so the manifest is rebuilt from the
        // summaries inside the signed result.
        var artifactManifest = new SignedResultArtifactManifestV1 { ResultId = result.ResultId, Artifacts = result.ArtifactSummaries };
        var externalReceipts = entries.TryGetValue("external-action-receipts.json", out var externalEntry) ? ReadJson<SignedExternalActionReceiptSummaryV1[]>(externalEntry) : [];
        var signatureEnvelope = ReadJson<Dictionary<string, string>>(entries["signature.json"]);
        // The envelope must hold exactly one key with a non-blank JWS. The trusted key id, the
        // result's signer key id and the key id in the JWS protected header must all agree before
        // verification is tried.
        if (signatureEnvelope.Count != 1 || !signatureEnvelope.TryGetValue("deviceSignatureJws", out var signature) || string.IsNullOrWhiteSpace(signature) || trustedDeviceKey.KeyId != result.DeviceSignerKeyId || StrictJws.ProtectedKeyId(signature) != result.DeviceSignerKeyId) throw new SignedProtocolException("RESULT_HASH_MISMATCH", "Signed result device signature metadata is invalid.");
        // Verification uses a key set that holds only the trusted key, the same type header that
        // Sign uses, and a 10 MiB payload limit.
        var payload = StrictJws.Verify<SignedResultV1>(signature, "OFD-SIGNED-RESULT+jws", new Es256KeySet([trustedDeviceKey]), 10485760, SignedProtocolJson.Options);
        // Canonical forms are compared so that whitespace or key order in result.json does not
        // matter, while any change in content does.
        if (SignedProtocolCanonicalJson.Canonicalize(payload) != SignedProtocolCanonicalJson.Canonicalize(result)) throw new SignedProtocolException("RESULT_HASH_MISMATCH", "Signed result payload differs from result.json.");
        SignedResultSubmissionV1 submission = new() { Manifest = manifest, Result = result, Evidence = evidence, ArtifactManifest = artifactManifest, ExternalActionReceipts = externalReceipts, DeviceSignatureJws = signature };
        // Validation runs last, so manifest, evidence and receipts are checked against the digests
        // in the verified result.
        SignedResultPackageValidator.Validate(submission);
        return submission;
    }

    private SignedResultArtifactSummaryV1[] BuildArtifactSummaries(Guid taskRunId, Guid attemptId, string resultId)
    {
        var receipt = _repository.GetArtifactReceipt(taskRunId, attemptId);
        // Only committed artifacts of this attempt are included, in ordinal path order. That order
        // keeps the artifact manifest hash the same for the same set of files.
        var artifacts = _repository.ListArtifacts(taskRunId).Where(item => item.AttemptId == attemptId && item.Status == TaskArtifactStatus.Committed).OrderBy(item => item.RelativePath, StringComparer.Ordinal).ToArray();
        // If there are no committed artifacts, a missing receipt is allowed. The null-forgiving
        // use of receipt below depends on this check.
        if (artifacts.Length > 0 && receipt is null) throw new SignedProtocolException("RESULT_ARTIFACT_HASH_MISMATCH", "Committed artifacts require a sealed commit receipt.");
        // Each summary hashes a commit record that ties the artifact to this result id and the
        // receipt digest. Backslashes become forward slashes, and export and upload are always
        // marked as not allowed.
        return artifacts.Select(item => new SignedResultArtifactSummaryV1 { RelativeName = item.RelativePath.Replace('\\','/'), MimeType = MimeType(item.RelativePath), Size = item.SizeBytes, Sha256 = NormalizeSha256(item.Sha256), TaskRunId = taskRunId.ToString("D"), AttemptId = attemptId.ToString("D"), ArtifactCommitRecordHash = SignedProtocolCanonicalJson.Sha256(new { protocol = "ElnoRa.SignedProtocolV1/ArtifactCommitRecord", resultId, attemptArtifactId = item.Id.ToString("D"), taskRunId = taskRunId.ToString("D"), protocolAttemptId = attemptId.ToString("D"), artifactRelativeName = item.RelativePath.Replace('\\', '/'), size = item.SizeBytes, sha256 = NormalizeSha256(item.Sha256), receiptDigest = receipt!.ReceiptDigest, committedAtUtc = item.CommittedAtUtc.ToUniversalTime().ToString("O") }), DataClassification = "Business", ExportAllowed = false, UploadAllowed = false }).ToArray();
    }

    /// <summary>
    /// Events are sorted by timestamp and then by id, so equal timestamps keep a fixed order for
    /// the evidence hash. Codes that fail the stable pattern become "EVENT_REDACTED" or
    /// "ERROR_REDACTED", and fingerprints are normalised to sha256 form.
    /// </summary>
    private SignedResultEvidenceEventV1[] BuildEvidenceEvents(Guid taskRunId) => _repository.ListEvents(taskRunId, 2000).OrderBy(item => item.TimestampUtc).ThenBy(item => item.Id).Select(item => new SignedResultEvidenceEventV1 { TimestampUtc = item.TimestampUtc.ToUniversalTime().ToString("O"), Level = item.Level.ToString(), EventCode = SafeCode(item.EventCode, "EVENT_REDACTED"), AttemptId = item.AttemptId?.ToString("D"), ErrorCode = OptionalSafeCode(item.ErrorCode), ErrorPatternId = OptionalSafeToken(item.ErrorPatternId, 128), ErrorFingerprint = OptionalSha256(item.ErrorFingerprint), ProcessedCount = item.ProcessedCount, TotalCount = item.TotalCount }).ToArray();

    private SignedExternalActionReceiptSummaryV1[] BuildExternalActionReceipts(Guid taskRunId, Guid attemptId, IReadOnlyList<ExternalActionAttemptRecord> attempts)
    {
        // ToDictionary throws on a repeated action id, so two plans with the same id stop the
        // build.
        var plans = _repository.ListExternalActions(taskRunId).ToDictionary(static item => item.ActionId, StringComparer.Ordinal);
        return attempts.OrderBy(static item => item.ActionId, StringComparer.Ordinal).Select(item =>
        {
            // Every attempt must have a stored plan. Plugin and request details come from the
            // plan, while status and timestamps come from the attempt.
            if (!plans.TryGetValue(item.ActionId, out var plan)) throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "External action attempt has no immutable plan.");
            return new SignedExternalActionReceiptSummaryV1 { ActionId = SafeToken(item.ActionId, 256), AttemptId = attemptId.ToString("D"), PluginId = SafeToken(plan.PluginId, 256), PluginVersion = SafeToken(plan.PluginVersion, 128), PluginActionId = SafeToken(plan.PluginActionId, 256), OperationType = plan.OperationType.ToString(), Status = item.Status.ToString(), RequestHash = SafeToken(plan.RequestHash, 256), EvidenceDigest = OptionalSafeToken(item.EvidenceDigest, 256), PreparedAtUtc = item.PreparedAtUtc.ToUniversalTime().ToString("O"), StartedAtUtc = item.StartedAtUtc?.ToUniversalTime().ToString("O"), CompletedAtUtc = item.CompletedAtUtc?.ToUniversalTime().ToString("O") };
        }).ToArray();
    }

    /// <summary>
    /// Returns the public status and the stable code. The run's own error code wins when it matches
    /// the stable pattern; otherwise the code for the status is used.
    /// </summary>
    private static (string Status, string Code) FinalOutcome(TaskRunRecord run, bool uncertainExternalOutcome)
    {
        if (uncertainExternalOutcome) return ("ManualReviewRequired", "EXTERNAL_ACTION_OUTCOME_UNKNOWN");
        // Skipped and Blocked both map to "Rejected". TimedOut, FailedRecovery and any other state
        // not listed map to "Failed", but each still keeps its own fallback code below.
        var status = run.Status switch { TaskRunStatus.Succeeded => "Succeeded", TaskRunStatus.Cancelled => "Cancelled", TaskRunStatus.NeedsReview => "ManualReviewRequired", TaskRunStatus.Skipped or TaskRunStatus.Blocked => "Rejected", _ => "Failed" };
        var fallback = run.Status switch { TaskRunStatus.Succeeded => "TASK_SUCCEEDED", TaskRunStatus.Cancelled => "TASK_CANCELLED", TaskRunStatus.TimedOut => "TASK_TIMED_OUT", TaskRunStatus.NeedsReview => "TASK_MANUAL_REVIEW_REQUIRED", TaskRunStatus.Skipped => "TASK_SKIPPED", TaskRunStatus.Blocked => "TASK_BLOCKED", TaskRunStatus.FailedRecovery => "TASK_FAILED_RECOVERY", _ => "TASK_FAILED" };
        // Example: a TimedOut run whose ErrorCode is "disk full" fails the pattern and yields
        // ("Failed", "TASK_TIMED_OUT").
        return (status, SafeCode(run.ErrorCode, fallback));
    }

    private static string SafeCode(string? value, string fallback) => string.IsNullOrWhiteSpace(value) || !StableCodePattern.IsMatch(value) ? fallback : value;
    private static string? OptionalSafeCode(string? value) => string.IsNullOrWhiteSpace(value) ? null : SafeCode(value, "ERROR_REDACTED");
    /// <summary>
    /// Throws rather than replaces. A token that is empty after redaction and trimming, too long,
    /// holds control characters or a backslash, or looks like an absolute path stops the whole
    /// build.
    /// </summary>
    private static string SafeToken(string? value, int maximum)
    {
        var token = SecretRedactor.Redact(value ?? "").Trim();
        // The pattern matches a leading slash or a drive letter followed by a slash, e.g. "/etc/x"
        // or "C:/data"; relative names such as "plugin/a" pass.
        if (token.Length == 0 || token.Length > maximum || token.Any(char.IsControl) || token.Contains('\\') || Regex.IsMatch(token, "(?:^|[A-Za-z]:)[/\\\\]", RegexOptions.CultureInvariant)) throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "MetadataOnly result contains an unsafe token.");
        return token;
    }
    private static string? OptionalSafeToken(string? value, int maximum) => string.IsNullOrWhiteSpace(value) ? null : SafeToken(value, maximum);
    /// <summary>
    /// Accepts "sha256:" plus 64 hex digits, or 64 bare hex digits, and lowercases either form. Any
    /// other non-blank text is hashed itself, so the output is always "sha256:" plus 64 lowercase
    /// hex digits.
    /// </summary>
    private static string? OptionalSha256(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.StartsWith("sha256:", StringComparison.Ordinal) && value.Length == 71 && Sha256Pattern.IsMatch(value[7..]) ? "sha256:" + value[7..].ToLowerInvariant() : Sha256Pattern.IsMatch(value) ? "sha256:" + value.ToLowerInvariant() : HashUtf8(value);
    /// <summary>
    /// Same normalisation as OptionalSha256, but a value that is not a valid SHA-256 throws instead
    /// of being hashed.
    /// </summary>
    private static string NormalizeSha256(string value) => value.StartsWith("sha256:", StringComparison.Ordinal) && value.Length == 71 && Sha256Pattern.IsMatch(value[7..]) ? "sha256:" + value[7..].ToLowerInvariant() : Sha256Pattern.IsMatch(value) ? "sha256:" + value.ToLowerInvariant() : throw new SignedProtocolException("RESULT_HASH_MISMATCH", "Committed artifact SHA-256 is invalid.");
    private static string HashUtf8(string value) => "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// Matching ignores case through ToLowerInvariant; unknown or missing extensions fall back to
    /// application/octet-stream.
    /// </summary>
    private static string MimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch { ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".xlsm" => "application/vnd.ms-excel.sheet.macroenabled.12", ".xls" => "application/vnd.ms-excel", ".csv" => "text/csv", ".json" => "application/json", ".txt" => "text/plain", ".pdf" => "application/pdf", _ => "application/octet-stream" };
    private static void WriteEntry<T>(ZipArchive archive, string name, T value) { using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open(); JsonSerializer.Serialize(stream, value, SignedProtocolJson.Options); }
    /// <summary>
    /// Reads an entry with its own size limits, then parses it as JSON of type T. Decompression
    /// errors and JSON errors are both raised as SignedProtocolException.
    /// </summary>
    private static T ReadJson<T>(ZipArchiveEntry entry)
    {
        byte[] bytes;
        try
        {
            using var stream = entry.Open();
            // The cast cannot overflow here because entry lengths over 10 MiB were already
            // rejected.
            using var memory = new MemoryStream(checked((int)entry.Length));
            var buffer = new byte[64 * 1024];
            long read = 0;
            while (true)
            {
                var chunk = stream.Read(buffer, 0, buffer.Length);
                if (chunk == 0) break;
                read = checked(read + chunk);
                // The declared length is enforced while reading, so a stream that inflates past it
                // stops after at most one more 64 KiB chunk.
                if (read > entry.Length || read > 10485760L) throw new SignedProtocolException("TASK_PACKAGE_SIZE_LIMIT", "Signed result entry expands beyond its declared size.");
                memory.Write(buffer, 0, chunk);
            }
            // A stream that ends early is rejected too, so the byte count must exactly equal the
            // declared length.
            if (read != entry.Length) throw new SignedProtocolException("TASK_PACKAGE_SIZE_LIMIT", "Signed result entry length does not match its declaration.");
            bytes = memory.ToArray();
        }
        catch (InvalidDataException error) { throw new SignedProtocolException("TASK_PACKAGE_SIZE_LIMIT", "Signed result entry compression metadata is invalid.", error); }
        var text = System.Text.Encoding.UTF8.GetString(bytes);
        SignedProtocolCanonicalJson.CanonicalizeJson(text);
        // A JSON literal null deserializes to null and is rejected as missing content.
        try { return JsonSerializer.Deserialize<T>(text, SignedProtocolJson.Options) ?? throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed result package JSON is missing."); }
        catch (JsonException error) { throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed result package JSON is invalid.", error); }
    }
}
