/*
 * Decides whether a sealed recovery-point proof can be used for a given run and attempt. Verify
 * checks the seal first and stops there if it fails, since the other fields cannot be relied on.
 * Otherwise it collects reason codes for an identity mismatch, an evaluation time outside the
 * proof's window, and an artifact that fails VerifyArtifact. VerifyArtifact confines the file to
 * an allowed root, refuses reparse points along the way, and compares the file's size and SHA-256.
 * Result turns the collected codes into the verification record.
 */
using System.Security.Cryptography;

namespace ElnoRa.Core;

public static class DrareriaStageFiveRecoveryPointVerifier
{
    public static DrareriaStageFiveRecoveryPointVerification Verify(
        DrareriaStageFiveRecoveryPointProof proof,
        Guid runId,
        Guid attemptId,
        string rollbackBoundSnapshotHash,
        string targetRegistrationDigest,
        string allowedRecoveryRoot,
        DateTimeOffset evaluatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(proof);
        var reasons = new List<string>();
        var sealValid = DrareriaStageFiveRecoveryPointBuilder.VerifySeal(proof);
        Add(!sealValid, "DRARERIA_RECOVERY_POINT_SEAL_INVALID");
        if (!sealValid) return Result(proof, reasons);
        // The expected hashes are normalized the same way Seal normalized the stored ones, so
        // formatting differences in the caller's values do not cause a mismatch.
        Add(proof.RunId != runId || proof.AttemptId != attemptId
            || proof.RollbackBoundSnapshotHash != DrareriaStageFiveContractBuilder.NormalizeHash(rollbackBoundSnapshotHash)
            || proof.TargetRegistrationDigest != DrareriaStageFiveContractBuilder.NormalizeHash(targetRegistrationDigest), "DRARERIA_RECOVERY_POINT_IDENTITY_MISMATCH");
        var now = evaluatedAtUtc.ToUniversalTime();
        // The proof is valid from CreatedAtUtc inclusive up to ExpiresAtUtc exclusive.
        Add(now == default || now < proof.CreatedAtUtc || now >= proof.ExpiresAtUtc, "DRARERIA_RECOVERY_POINT_EXPIRED");
        Add(!VerifyArtifact(proof, allowedRecoveryRoot), "DRARERIA_RECOVERY_POINT_ARTIFACT_INVALID");
        return Result(proof, reasons);

        void Add(bool condition, string code) { if (condition) reasons.Add(code); }
    }

    private static bool VerifyArtifact(DrareriaStageFiveRecoveryPointProof proof, string allowedRecoveryRoot)
    {
        try
        {
            // Trailing separators are trimmed so the root compares equal to the directory names
            // produced by Path.GetDirectoryName. A root of "/" trims to empty and is rejected
            // below.
            var root = Path.GetFullPath(allowedRecoveryRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var path = Path.GetFullPath(proof.RecoveryArtifactPath);
            var relative = Path.GetRelativePath(root, path);
            // A relative path of ".." or one starting with "../" leaves the root, and a rooted
            // result means a different drive. The root itself gives ".", which passes here but
            // fails after the loop, because its parent is shorter than the root.
            if (string.IsNullOrWhiteSpace(root)
                || relative.Equals("..", StringComparison.Ordinal)
                || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || Path.IsPathRooted(relative)
                || !Directory.Exists(root))
                return false;
            var current = Path.GetDirectoryName(path) ?? "";
            // Walks up from the artifact's folder to the root, requiring every folder, including
            // the root, to exist and not be a reparse point. Example: with root /data/rec and
            // artifact /data/rec/a/b.bin, it checks /data/rec/a, then /data/rec, which matches the
            // root and ends the walk.
            while (current.Length >= root.Length)
            {
                if (!Directory.Exists(current) || (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
                if (current.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
                var parent = Path.GetDirectoryName(current);
                if (parent is null || parent.Equals(current, StringComparison.Ordinal)) return false;
                current = parent;
            }
            if (!current.Equals(root, StringComparison.OrdinalIgnoreCase)) return false;
            var file = new FileInfo(proof.RecoveryArtifactPath);
            // The size is compared before hashing, so a file of the wrong length is rejected
            // without being read.
            if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length != proof.RecoveryArtifactSizeBytes)
                return false;
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            // The stored hash may carry a "sha256:" prefix. The comparison ignores case because
            // ToHexString yields upper-case hex.
            var expected = proof.RecoveryArtifactSha256.StartsWith("sha256:", StringComparison.Ordinal)
                ? proof.RecoveryArtifactSha256["sha256:".Length..]
                : proof.RecoveryArtifactSha256;
            return actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private static DrareriaStageFiveRecoveryPointVerification Result(
        DrareriaStageFiveRecoveryPointProof proof,
        IReadOnlyCollection<string> reasons) =>
        new()
        {
            Succeeded = reasons.Count == 0,
            ProofId = proof.ProofId,
            ProofDigest = proof.ContentHash,
            ReasonCodes = reasons.Count == 0
                ? ["DRARERIA_RECOVERY_POINT_VALID"]
                : [.. reasons.Distinct(StringComparer.Ordinal)]
        };
}
