/*
 * Builds a content digest over a receipt that records a task run, its engine, digests and
 * validation results, and the artifacts it committed, then checks that digest later. Build
 * validates a request, normalizes and sorts its parts, and hashes them with CalculateDigest to
 * derive ReceiptDigest and ReceiptId. Verify recomputes the digest, checks the receipt's structure
 * and compares both derived values. VerifyCommittedArtifacts runs Verify first and then checks
 * each committed file on disk against its recorded size and SHA-256. Build and CalculateDigest
 * share the same sort order and normalization, so a receipt hashes the same however its lists are
 * ordered.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoRa.Core;

/// <summary>
/// Creates and verifies the DRARERIA-owned digest envelope for committed artifacts.
/// This service owns deterministic binding between typed validation results
/// and the committed artifact digest.
/// </summary>
public static class DrareriaArtifactReceiptService
{
    /// <summary>
    /// Written into the hashed JSON and the receipt ID, and Verify rejects any other value, so
    /// changing it makes every stored receipt fail verification.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Throws InvalidDataException from ValidateBuildRequest on a bad request; ReceiptId and
    /// ReceiptDigest are left unset until the digest exists, and CalculateDigest never reads them.
    /// </summary>
    public static DrareriaArtifactReceipt Build(DrareriaArtifactReceiptBuildRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateBuildRequest(request);
        // Normalizing before sorting means backslash paths are ordered by their forward-slash
        // form, which is the same order CalculateDigest uses.
        var artifacts = request.Artifacts.Select(Normalize).OrderBy(item => item.RelativePath, StringComparer.Ordinal).ToArray();
        // Same three-key ordinal order as CalculateDigest, so the stored list matches the hashed
        // order.
        var validation = request.ValidationResults
            .OrderBy(item => item.RelativePath, StringComparer.Ordinal)
            .ThenBy(item => item.ValidatorId, StringComparer.Ordinal)
            .ThenBy(item => item.ValidatorVersion)
            .ToArray();
        var receipt = new DrareriaArtifactReceipt
        {
            SchemaVersion = SchemaVersion,
            TaskRunId = request.TaskRunId,
            AttemptId = request.AttemptId,
            ActualEngine = request.ActualEngine.Trim(),
            ImplementationDigest = NormalizeDigest(request.ImplementationDigest),
            EnvironmentDigest = NormalizeDigest(request.EnvironmentDigest),
            InputDigest = NormalizeDigest(request.InputDigest),
            RecoveryAction = request.RecoveryAction.Trim(),
            ValidatorSetVersion = request.ValidatorSetVersion.Trim(),
            ValidationResults = validation,
            Artifacts = artifacts,
            CommittedAtUtc = request.CommittedAtUtc.ToUniversalTime()
        };
        var digest = CalculateDigest(receipt);
        // The digest is 64 uppercase hex characters, so the ID is "drareria-artifact-v1-" followed
        // by its first 24.
        return receipt with { ReceiptId = $"drareria-artifact-v{SchemaVersion}-{digest[..24]}", ReceiptDigest = digest };
    }

    /// <summary>
    /// Writes fixed-order compact JSON into memory and returns the uppercase hex SHA-256 of its
    /// UTF-8 bytes. Null collections fail in the LINQ calls with ArgumentNullException, which
    /// Verify treats as an invalid receipt.
    /// </summary>
    public static string CalculateDigest(DrareriaArtifactReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false, SkipValidation = false }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", receipt.SchemaVersion);
            writer.WriteString("taskRunId", receipt.TaskRunId.ToString("D"));
            writer.WriteString("attemptId", receipt.AttemptId.ToString("D"));
            writer.WriteString("actualEngine", receipt.ActualEngine);
            // Digests are normalized here too, so values that differ only in case or surrounding
            // spaces hash the same.
            writer.WriteString("implementationDigest", NormalizeDigest(receipt.ImplementationDigest));
            writer.WriteString("environmentDigest", NormalizeDigest(receipt.EnvironmentDigest));
            writer.WriteString("inputDigest", NormalizeDigest(receipt.InputDigest));
            writer.WriteString("recoveryAction", receipt.RecoveryAction);
            writer.WriteString("validatorSetVersion", receipt.ValidatorSetVersion);
            // Converting to UTC first makes the same instant hash identically whatever offset it
            // was stored with.
            writer.WriteString("committedAtUtc", receipt.CommittedAtUtc.ToUniversalTime().ToString("O"));
            writer.WriteStartArray("validationResults");
            foreach (var value in receipt.ValidationResults
                .OrderBy(item => item.RelativePath, StringComparer.Ordinal)
                .ThenBy(item => item.ValidatorId, StringComparer.Ordinal)
                .ThenBy(item => item.ValidatorVersion))
            {
                writer.WriteStartObject();
                writer.WriteString("validatorId", value.ValidatorId);
                writer.WriteNumber("validatorVersion", value.ValidatorVersion);
                // Only the hashed form is slash-normalized; the stored validation results keep
                // their original separators.
                writer.WriteString("relativePath", value.RelativePath.Replace('\\', '/'));
                writer.WriteBoolean("succeeded", value.Succeeded);
                writer.WriteString("code", value.Code);
                writer.WriteString("message", value.Message);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("artifacts");
            foreach (var value in receipt.Artifacts.Select(Normalize).OrderBy(item => item.RelativePath, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("relativePath", value.RelativePath);
                writer.WriteString("path", value.Path);
                writer.WriteString("contentKind", value.ContentKind);
                writer.WriteNumber("sizeBytes", value.SizeBytes);
                writer.WriteString("sha256", value.Sha256);
                // The enum member name is hashed, so renaming a status member changes every digest
                // that uses it.
                writer.WriteString("status", value.Status.ToString());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Convert.ToHexString(SHA256.HashData(buffer.WrittenSpan));
    }

    /// <summary>
    /// Returns a result object and does not throw for a malformed receipt, apart from a null
    /// argument.
    /// </summary>
    public static DrareriaArtifactReceiptVerification Verify(DrareriaArtifactReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        string calculated;
        // Serialization errors of these two types, including ArgumentNullException from null
        // lists, become an invalid-receipt result with an empty digest.
        try { calculated = CalculateDigest(receipt); }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        { return Failed("DRARERIA_ARTIFACT_RECEIPT_INVALID", error.Message, ""); }
        if (!IsStructurallyValid(receipt, out var message))
            return Failed("DRARERIA_ARTIFACT_RECEIPT_INVALID", message, calculated);
        var expectedId = $"drareria-artifact-v{SchemaVersion}-{calculated[..24]}";
        // The digest is compared case-insensitively, but the ID ordinally, so its 24 hex
        // characters must be uppercase as Build writes them.
        if (!receipt.ReceiptDigest.Equals(calculated, StringComparison.OrdinalIgnoreCase) ||
            !receipt.ReceiptId.Equals(expectedId, StringComparison.Ordinal))
            return Failed("DRARERIA_ARTIFACT_RECEIPT_DIGEST_MISMATCH", "The artifact receipt digest or deterministic receipt ID does not match.", calculated);
        return new DrareriaArtifactReceiptVerification(true, "DRARERIA_ARTIFACT_VALIDATION_PASSED", "Artifact receipt verification passed.", calculated);
    }

    /// <summary>
    /// Files are checked only after the receipt itself verifies, and the first bad artifact ends
    /// the check.
    /// </summary>
    public static DrareriaArtifactReceiptVerification VerifyCommittedArtifacts(DrareriaArtifactReceipt receipt)
    {
        var verification = Verify(receipt);
        if (!verification.Succeeded) return verification;
        // Artifacts with any other status are never looked up on disk.
        foreach (var artifact in receipt.Artifacts.Where(item => item.Status == DrareriaArtifactCommitStatus.Committed))
        {
            try
            {
                var file = new FileInfo(artifact.Path);
                // A reparse point such as a symbolic link fails even if its target matches; the
                // cheap length check runs before the full hash.
                if (!file.Exists ||
                    (file.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    file.Length != artifact.SizeBytes ||
                    !HashFile(file.FullName).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Failed("DRARERIA_COMMITTED_ARTIFACT_INVALID", "Committed artifact verification failed: " + artifact.RelativePath, verification.CalculatedDigest);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            { return Failed("DRARERIA_COMMITTED_ARTIFACT_INVALID", "Committed artifact verification failed: " + error.Message, verification.CalculatedDigest); }
        }
        return verification;
    }

    /// <summary>
    /// A single combined test guards the slow path that names every failing field, e.g. "invalid:
    /// taskRunId,actualEngine". Nulls are rejected here before ValidValidationResults and
    /// ValidArtifacts dereference their items.
    /// </summary>
    private static void ValidateBuildRequest(DrareriaArtifactReceiptBuildRequest request)
    {
        if (request.TaskRunId == Guid.Empty || request.AttemptId == Guid.Empty ||
            string.IsNullOrWhiteSpace(request.ActualEngine) || !IsSha256(request.EnvironmentDigest) ||
            string.IsNullOrWhiteSpace(request.ValidatorSetVersion) || request.CommittedAtUtc == default ||
            request.ValidationResults is null || request.ValidationResults.Count == 0 ||
            request.ValidationResults.Any(item => item is null || !item.Succeeded) ||
            request.Artifacts is null || request.Artifacts.Count > DrareriaArtifactValidationService.MaximumArtifactCount)
        {
            var invalid = new List<string>();
            if (request.TaskRunId == Guid.Empty) invalid.Add("taskRunId");
            if (request.AttemptId == Guid.Empty) invalid.Add("attemptId");
            if (string.IsNullOrWhiteSpace(request.ActualEngine)) invalid.Add("actualEngine");
            if (!IsSha256(request.EnvironmentDigest)) invalid.Add("environmentDigest");
            if (string.IsNullOrWhiteSpace(request.ValidatorSetVersion)) invalid.Add("validatorSetVersion");
            if (request.CommittedAtUtc == default) invalid.Add("committedAtUtc");
            if (request.ValidationResults is null || request.ValidationResults.Count == 0) invalid.Add("validationResults");
            if (request.ValidationResults?.Any(item => item is null || !item.Succeeded) == true) invalid.Add("validationFailure");
            if (request.Artifacts is null || request.Artifacts.Count > DrareriaArtifactValidationService.MaximumArtifactCount) invalid.Add("artifacts");
            throw new InvalidDataException("The artifact receipt build request is invalid: " + string.Join(",", invalid));
        }
        // These deeper checks may run only after the first block has ruled out null lists and null
        // validation items.
        if (!ValidValidationResults(request.ValidationResults) || !ValidArtifacts(request.Artifacts))
            throw new InvalidDataException("Artifact receipt validation results or descriptors are invalid.");
    }

    /// <summary>
    /// Mirrors ValidateBuildRequest, and also requires the schema version, ID and digest; the
    /// short-circuiting order keeps null items away from the per-item checks.
    /// </summary>
    private static bool IsStructurallyValid(DrareriaArtifactReceipt receipt, out string message)
    {
        message = "";
        if (receipt.SchemaVersion != SchemaVersion || receipt.TaskRunId == Guid.Empty || receipt.AttemptId == Guid.Empty ||
            string.IsNullOrWhiteSpace(receipt.ReceiptId) || string.IsNullOrWhiteSpace(receipt.ReceiptDigest) ||
            string.IsNullOrWhiteSpace(receipt.ActualEngine) || !IsSha256(receipt.EnvironmentDigest) ||
            string.IsNullOrWhiteSpace(receipt.ValidatorSetVersion) || receipt.CommittedAtUtc == default ||
            receipt.ValidationResults is null || receipt.ValidationResults.Count == 0 ||
            receipt.ValidationResults.Any(item => item is null || !item.Succeeded) ||
            receipt.Artifacts is null || receipt.Artifacts.Count > DrareriaArtifactValidationService.MaximumArtifactCount || !ValidValidationResults(receipt.ValidationResults) ||
            !ValidArtifacts(receipt.Artifacts))
        {
            message = "The artifact receipt structure is invalid.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts 64 hex digits, or the same preceded by "sha256:" in any case, which makes 71
    /// characters.
    /// </summary>
    private static bool IsSha256(string value)
        => value?.Length is 64 or 71 && (value.Length == 64 || value.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
           && (value.Length == 64 ? value : value[7..]).All(character =>
               character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    /// <summary>
    /// RelativePath may be empty here; Code must hold 1 to 256 characters.
    /// </summary>
    private static bool ValidValidationResults(IReadOnlyList<DrareriaArtifactValidationResult> values)
        => values.All(item => item.ValidatorVersion > 0 &&
            !string.IsNullOrWhiteSpace(item.ValidatorId) && item.ValidatorId.Length <= 128 &&
            item.RelativePath.Length is <= 32767 &&
            item.Code.Length is > 0 and <= 256 && item.Message.Length <= 4096);

    /// <summary>
    /// Rejects the whole list on the first failing descriptor.
    /// </summary>
    private static bool ValidArtifacts(IReadOnlyList<DrareriaArtifactDescriptor> values)
    {
        // Case-insensitive after slash conversion, so "A\b.txt" and "a/b.txt" count as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var totalBytes = 0L;
        foreach (var value in values)
        {
            if (value is null) return false;
            var relative = value.RelativePath.Replace('\\', '/');
            if (relative.Length is < 1 or > 32767 || relative.StartsWith("/", StringComparison.Ordinal) ||
                relative.Split('/').Any(segment => segment is "" or "." or "..") || !paths.Add(relative)) return false;
            // Each artifact is limited to 8 GiB, and the hash must be exactly 64 hex digits with
            // no prefix or spaces.
            if (value.Path.Length is < 1 or > 32767 || !Path.IsPathFullyQualified(value.Path) ||
                value.ContentKind.Length is < 1 or > 128 || value.SizeBytes is < 0 or > 8L * 1024L * 1024L * 1024L ||
                value.Sha256.Length != 64 || !value.Sha256.All(Uri.IsHexDigit) ||
                !Enum.IsDefined(value.Status)) return false;
            // Checked addition turns an overflowing sum into a rejection rather than a wrapped
            // value; the running total may not exceed 32 GiB.
            try { totalBytes = checked(totalBytes + value.SizeBytes); }
            catch (OverflowException) { return false; }
            if (totalBytes > 32L * 1024L * 1024L * 1024L) return false;
        }
        return true;
    }

    /// <summary>
    /// Gives each descriptor one stored and hashed form, e.g. a lowercase hash becomes uppercase to
    /// match Convert.ToHexString output.
    /// </summary>
    private static DrareriaArtifactDescriptor Normalize(DrareriaArtifactDescriptor value)
        => value with
        {
            RelativePath = value.RelativePath.Replace('\\', '/'),
            Path = Path.GetFullPath(value.Path),
            ContentKind = value.ContentKind.Trim(),
            Sha256 = value.Sha256.Trim().ToUpperInvariant()
        };

    /// <summary>
    /// Null becomes an empty string; " sha256:ab…" becomes "sha256:AB…"; any other text is only
    /// trimmed.
    /// </summary>
    private static string NormalizeDigest(string value)
    {
        var trimmed = value?.Trim() ?? "";
        if (trimmed.Length == 64 && trimmed.All(Uri.IsHexDigit)) return trimmed.ToUpperInvariant();
        if (trimmed.Length == 71 && trimmed.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) &&
            trimmed[7..].All(Uri.IsHexDigit)) return "sha256:" + trimmed[7..].ToUpperInvariant();
        return trimmed;
    }

    private static string HashFile(string path)
    {
        // Shared read access lets other readers open the file but not writers while it is hashed;
        // the 128 KiB buffer and sequential-scan hint suit a single pass.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static DrareriaArtifactReceiptVerification Failed(string code, string message, string digest)
        => new(false, code, message, digest);
}
