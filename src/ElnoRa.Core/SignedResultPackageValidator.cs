/*
 * Rejects signed result submissions whose metadata is malformed, unsafe or inconsistent by
 * throwing SignedProtocolException instead of returning a flag. The submission overload runs in a
 * fixed order. It checks the result identifiers, then validates the evidence, artifact manifest
 * and receipts through their own overloads. It then cross-checks that all parts describe the same
 * run, checks the package manifest linkage, and last recomputes every digest. Contract failures
 * use code SIGNED_PROTOCOL_CONTRACT_INVALID, and digest mismatches use RESULT_HASH_MISMATCH.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElnoRa.Core;

/// <summary>
/// Fail-closed metadata validation for signed result packages.
/// </summary>
public static class SignedResultPackageValidator
{
    /// <summary>
    /// One uppercase letter followed by up to 127 more, so codes are at most 128 characters and
    /// lowercase letters are rejected.
    /// </summary>
    private static readonly Regex StableCodePattern = new("^[A-Z][A-Z0-9_.-]{0,127}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Same shape as stable codes, but letters may be lowercase anywhere.
    /// </summary>
    private static readonly Regex CatalogTokenPattern = new("^[A-Za-z][A-Za-z0-9_.-]{0,127}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows ':', '@' and '/' after an alphanumeric first character, up to 256 characters in all.
    /// </summary>
    private static readonly Regex IdentifierPattern = new("^[A-Za-z0-9][A-Za-z0-9_.:@/-]{0,255}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only lowercase hex is accepted, so a digest written in uppercase fails.
    /// </summary>
    private static readonly Regex Sha256Pattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires lowercase hex, a version digit 1 through 5 and a variant nibble of 8, 9, a or b, so
    /// braced or uppercase forms are rejected.
    /// </summary>
    private static readonly Regex Rfc4122UuidPattern = new("^[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only forward-slash drive paths need this pattern, because IsSafeMetadataToken rejects
    /// backslashes character by character.
    /// </summary>
    private static readonly Regex WindowsAbsolutePathPattern = new("^[A-Za-z]:/", RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive screen for credential-like text: Bearer or Basic header values, PEM private
    /// key headers, credential names followed by ':' or '=', and connection-string keys such as
    /// Server= or User Id=.
    /// </summary>
    private static readonly Regex SensitiveMetadataPattern = new("(?:\\b(?:Bearer|Basic)\\s+[A-Za-z0-9._~+/-]+=*|-----BEGIN [A-Z ]*PRIVATE KEY-----|(?:password|passwd|pwd|token|secret|api[_-]?key|access[_-]?key|authorization)\\s*[:=]|(?:Server|Data Source|User Id|UID)\\s*=[^;]*(?:;|$))", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Ordinal comparison makes level names case-sensitive, so 'info' is not a valid level.
    /// </summary>
    private static readonly IReadOnlySet<string> EvidenceLevels = new HashSet<string>(["Debug", "Info", "Warn", "Error"], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> ReviewRequiredStatuses = new HashSet<string>(
        ["ResultPendingConfirmation", "ManualReviewRequired"],
        StringComparer.Ordinal);
    /// <summary>
    /// Built from enum member names, so receipts must spell the exact name, and numeric values such
    /// as '0' do not match.
    /// </summary>
    private static readonly IReadOnlySet<string> PluginOperationTypes = new HashSet<string>(Enum.GetNames<PluginOperationType>(), StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> ExternalActionStatuses = new HashSet<string>(Enum.GetNames<ExternalActionExecutionStatus>(), StringComparer.Ordinal);

    /// <summary>Validates one artifact manifest without reading artifact content.</summary>
    public static void Validate(SignedResultArtifactManifestV1 manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.SchemaVersion != 1 || manifest.ResultPolicy != "MetadataOnly" || string.IsNullOrWhiteSpace(manifest.ResultId) || manifest.Artifacts is null) Invalid("Result artifact manifest is invalid.");
        if (manifest.Artifacts.Count > 128) Invalid("Result artifact manifest limit exceeded.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var artifact in manifest.Artifacts)
        {
            // Names are deduplicated in upper case, so 'a.txt' and 'A.TXT' count as the same
            // artifact. Any entry marked for upload is rejected under the metadata-only policy.
            if (artifact is null || artifact.UploadAllowed || !IsSafeMetadataToken(artifact.RelativeName, 512) || !names.Add(artifact.RelativeName.ToUpperInvariant())) Invalid("MetadataOnly artifact manifest contains an invalid entry.");
        }
    }

    /// <summary>Validates structured evidence and optional attempt association.</summary>
    public static void Validate(SignedResultEvidenceBundleV1 evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        if (evidence.SchemaVersion != 1 || evidence.ResultPolicy != "MetadataOnly" || string.IsNullOrWhiteSpace(evidence.ResultId) || !IsRfc4122Uuid(evidence.TaskRunId) || !IsRfc4122Uuid(evidence.AttemptId) || string.IsNullOrWhiteSpace(evidence.FinalStatus) || string.IsNullOrWhiteSpace(evidence.StableResultCode) || evidence.Events is null || evidence.Events.Count > SignedResultProtocolV1.MaximumEvidenceEvents) Invalid("Signed result evidence is invalid.");
        foreach (var item in evidence.Events)
        {
            // Optional fields are checked only when present. A null count passes the negative
            // checks because null never matches '< 0'. When both counts are set, processed may not
            // exceed total, so 5 of 3 fails.
            if (item is null || !SignedProtocolValidator.IsIso8601Timestamp(item.TimestampUtc) || !EvidenceLevels.Contains(item.Level) || !StableCodePattern.IsMatch(item.EventCode) || item.AttemptId is not null && !IsRfc4122Uuid(item.AttemptId) || item.ErrorCode is not null && !StableCodePattern.IsMatch(item.ErrorCode) || item.ErrorPatternId is not null && !CatalogTokenPattern.IsMatch(item.ErrorPatternId) || item.ErrorFingerprint is not null && !Sha256Pattern.IsMatch(item.ErrorFingerprint) || item.ProcessedCount is < 0 || item.TotalCount is < 0 || item.ProcessedCount is { } processed && item.TotalCount is { } total && processed > total) Invalid("Signed result evidence event is invalid.");
        }
        // Runs after the event loop, so an invalid event is reported before an invalid result
        // code.
        if (!StableCodePattern.IsMatch(evidence.StableResultCode)) Invalid("Signed result evidence stable code is invalid.");
    }

    /// <summary>Validates metadata-only external terminal receipt summaries.</summary>
    public static void Validate(IReadOnlyList<SignedExternalActionReceiptSummaryV1> receipts)
    {
        ArgumentNullException.ThrowIfNull(receipts);
        if (receipts.Count > SignedResultProtocolV1.MaximumExternalActionReceipts) Invalid("External action receipt summary limit exceeded.");
        var actionIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var receipt in receipts)
        {
            // The duplicate key joins ActionId and AttemptId with a newline, which neither a safe
            // identifier nor a UUID can contain, so distinct pairs never collide. The same action
            // may repeat under different attempts.
            if (receipt is null || !IsSafeIdentifier(receipt.ActionId, 256) || !IsRfc4122Uuid(receipt.AttemptId) || !actionIds.Add(receipt.ActionId + "\n" + receipt.AttemptId) || !IsSafeIdentifier(receipt.PluginId, 256) || !IsSafeIdentifier(receipt.PluginVersion, 128) || !IsSafeIdentifier(receipt.PluginActionId, 256) || !PluginOperationTypes.Contains(receipt.OperationType) || !ExternalActionStatuses.Contains(receipt.Status) || !Sha256Pattern.IsMatch(receipt.RequestHash) || receipt.EvidenceDigest is not null && !Sha256Pattern.IsMatch(receipt.EvidenceDigest) || !SignedProtocolValidator.IsIso8601Timestamp(receipt.PreparedAtUtc) || receipt.StartedAtUtc is not null && !SignedProtocolValidator.IsIso8601Timestamp(receipt.StartedAtUtc) || receipt.CompletedAtUtc is not null && !SignedProtocolValidator.IsIso8601Timestamp(receipt.CompletedAtUtc))
                Invalid("External action receipt summary is invalid.");
        }
    }

    /// <summary>Validates one signed result submission without using PackageHash as the package identity.</summary>
    public static void Validate(SignedResultSubmissionV1 submission)
    {
        ArgumentNullException.ThrowIfNull(submission);
        // The shared protocol check runs first, and the line below then applies tighter length and
        // safety limits to the identifiers it carries.
        SignedProtocolValidator.Validate(submission.Result);
        var result = submission.Result;
        if (!IsSafeMetadataToken(result.ResultId, 256) || !IsSafeMetadataToken(result.DeviceId, 256) || !IsRfc4122Uuid(result.TaskRunId) || !IsSafeMetadataToken(result.TaskDefinitionId, 256) || !IsSafeMetadataToken(result.TaskVersion, 128) || !IsSafeMetadataToken(result.AuthorizationId, 256) || !IsRfc4122Uuid(result.AttemptId) || !IsSafeMetadataToken(result.DeviceSignerKeyId, 128) || result.JobId is not null && !IsRfc4122Uuid(result.JobId) || result.CommandId is not null && !IsRfc4122Uuid(result.CommandId) || result.IssuerId is not null && !IsSafeMetadataToken(result.IssuerId, 256) || result.ControllerId is not null && !IsSafeMetadataToken(result.ControllerId, 128))
            Invalid("Signed result contains an unsafe identifier or reference.");
        // Each component is validated on its own before the cross-checks below read its fields.
        Validate(submission.Evidence);
        Validate(submission.ArtifactManifest);
        Validate(submission.ExternalActionReceipts);
        // Both artifact lists are sorted by ordinal name before canonicalizing. The manifest and
        // the result summaries may therefore list artifacts in different orders, but must
        // otherwise match exactly.
        if (submission.Evidence.TaskRunId != submission.Result.TaskRunId || submission.Evidence.AttemptId != submission.Result.AttemptId || submission.Evidence.FinalStatus != submission.Result.FinalStatus || submission.Evidence.StableResultCode != submission.Result.StableResultCode || submission.ExternalActionReceipts.Any(receipt => receipt.AttemptId != submission.Result.AttemptId) || SignedProtocolCanonicalJson.Canonicalize(submission.ArtifactManifest.Artifacts.OrderBy(item => item.RelativeName, StringComparer.Ordinal).ToArray()) != SignedProtocolCanonicalJson.Canonicalize(submission.Result.ArtifactSummaries.OrderBy(item => item.RelativeName, StringComparer.Ordinal).ToArray()))
            Invalid("Signed result components do not identify the same run outcome.");
        // A receipt with status OutcomeUnknown is accepted only when the final status is
        // ResultPendingConfirmation or ManualReviewRequired.
        if (submission.ExternalActionReceipts.Any(item => item.Status == nameof(ExternalActionExecutionStatus.OutcomeUnknown)) && !ReviewRequiredStatuses.Contains(submission.Result.FinalStatus))
            Invalid("An unknown external action outcome requires review or confirmation.");

        var manifest = submission.Manifest;
        var createdAtValid = SignedProtocolValidator.IsIso8601Timestamp(manifest.CreatedAtUtc);
        var finishedAtValid = SignedProtocolValidator.IsIso8601Timestamp(submission.Result.FinishedAt);
        // The TryParse results are ignored because the flags above already record validity, and
        // the linkage check tests those flags before it compares the parsed instants.
        _ = DateTimeOffset.TryParse(manifest.CreatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var createdAt);
        _ = DateTimeOffset.TryParse(submission.Result.FinishedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var finishedAt);
        // Both instants are converted to UTC, so the same moment written with different offsets
        // passes. Any difference, even a fraction of a second, fails.
        if (manifest.SchemaVersion != 1 || manifest.PackageType != "ElnoRa.SignedResultPackage" || manifest.ResultPolicy != "MetadataOnly" || manifest.ResultId != submission.Result.ResultId || manifest.ResultId != submission.Evidence.ResultId || manifest.ResultId != submission.ArtifactManifest.ResultId || manifest.PackageHash != submission.Result.PackageHash || manifest.ArtifactManifestHash != submission.Result.ArtifactManifestHash || manifest.EvidenceBundleHash != submission.Result.EvidenceBundleHash || manifest.ExternalActionReceiptHash != submission.Result.ExternalActionReceiptHash || manifest.DeviceSignerKeyId != submission.Result.DeviceSignerKeyId || !createdAtValid || !finishedAtValid || createdAt.ToUniversalTime() != finishedAt.ToUniversalTime() || string.IsNullOrWhiteSpace(submission.DeviceSignatureJws))
            Invalid("Signed result package linkage is invalid.");

        SignedProtocolValidator.RequireSha256Digest(manifest.ResultContentHash, "ResultContentHash");
        // The package hash is recomputed from the manifest's component hashes, which earlier
        // comparisons on this line have already matched against freshly computed values. A
        // mismatch throws its own error code instead of going through Invalid.
        if (manifest.ResultContentHash != SignedProtocolDigests.ComputeResultContentHash(submission.Result) || manifest.ArtifactManifestHash != SignedResultPackageDigests.ComputeArtifactManifestHash(submission.ArtifactManifest) || manifest.EvidenceBundleHash != SignedResultPackageDigests.ComputeEvidenceBundleHash(submission.Evidence) || manifest.ExternalActionReceiptHash != SignedResultPackageDigests.ComputeExternalActionReceiptHash(submission.ExternalActionReceipts) || manifest.PackageHash != SignedResultPackageDigests.ComputePackageHash(submission.Result, manifest.ArtifactManifestHash, manifest.EvidenceBundleHash, manifest.ExternalActionReceiptHash))
            throw new SignedProtocolException("RESULT_HASH_MISMATCH", "Signed result package hash verification failed.", null);
    }

    /// <summary>
    /// Lets flow analysis treat code after each Invalid call as unreachable, so later member
    /// accesses are not flagged as possible null dereferences.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Invalid(string message) => throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", message, null);

    /// <summary>
    /// Stricter than IsSafeMetadataToken alone. The value must also fit IdentifierPattern, and no
    /// '/'-separated segment may be '.' or '..', so 'a/../b' is rejected.
    /// </summary>
    private static bool IsSafeIdentifier(string value, int maximum = 256) => IdentifierPattern.IsMatch(value) && IsSafeMetadataToken(value, maximum) && !value.StartsWith("/", StringComparison.Ordinal) && !value.Contains("://", StringComparison.Ordinal) && !Regex.IsMatch(value, @"^[A-Za-z]:/", RegexOptions.CultureInvariant) && value.Split('/').All(segment => segment is not "." and not "..");
    private static bool IsRfc4122Uuid(string value) => !string.IsNullOrEmpty(value) && Rfc4122UuidPattern.IsMatch(value);
    /// <summary>
    /// Rejects blank or overlong values, control characters, DEL and backslashes, rooted or
    /// drive-letter paths, URL schemes, and anything matching the credential screen.
    /// </summary>
    private static bool IsSafeMetadataToken(string value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(character => character < 0x20 || character == 0x7F || character == '\\') && !value.StartsWith("/", StringComparison.Ordinal) && !value.Contains("://", StringComparison.Ordinal) && !WindowsAbsolutePathPattern.IsMatch(value) && !SensitiveMetadataPattern.IsMatch(value);
}
