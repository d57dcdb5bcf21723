/*
 * Turns a draft stage-5 recovery-point proof into a sealed one and checks existing seals. Seal
 * normalizes the hashes, the artifact path and the timestamps, rejects invalid content, then
 * digests the normalized record with ProofId and ContentHash blanked and stamps both from that
 * digest. VerifySeal reseals a proof and requires the result to match it exactly, so only proofs
 * already in sealed, normalized form pass.
 */
using System.Security.Cryptography;

namespace ElnoRa.Core;

public static class DrareriaStageFiveRecoveryPointBuilder
{
    public static DrareriaStageFiveRecoveryPointProof Seal(DrareriaStageFiveRecoveryPointProof draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Blanking ProofId and ContentHash keeps the digest independent of any earlier seal, so
        // resealing a sealed proof reproduces the same values.
        var normalized = draft with
        {
            ProofId = "",
            ContentHash = "",
            RollbackBoundSnapshotHash = DrareriaStageFiveContractBuilder.NormalizeHash(draft.RollbackBoundSnapshotHash),
            TargetRegistrationDigest = DrareriaStageFiveContractBuilder.NormalizeHash(draft.TargetRegistrationDigest),
            RecoveryArtifactPath = string.IsNullOrWhiteSpace(draft.RecoveryArtifactPath)
                ? ""
                : Path.GetFullPath(draft.RecoveryArtifactPath),
            RecoveryArtifactSha256 = DrareriaStageFiveContractBuilder.NormalizeHash(draft.RecoveryArtifactSha256),
            CreatedAtUtc = draft.CreatedAtUtc.ToUniversalTime(),
            ExpiresAtUtc = draft.ExpiresAtUtc.ToUniversalTime()
        };
        // These checks run on the normalized values. Hashes must pass IsHash after normalization,
        // the artifact path is already absolute, the size must be positive and expiry must be
        // strictly later than creation.
        if (normalized.SchemaVersion != 1
            || normalized.RunId == Guid.Empty
            || normalized.AttemptId == Guid.Empty
            || !DrareriaStageFiveContractBuilder.IsHash(normalized.RollbackBoundSnapshotHash)
            || !DrareriaStageFiveContractBuilder.IsHash(normalized.TargetRegistrationDigest)
            || string.IsNullOrWhiteSpace(normalized.RecoveryArtifactPath)
            || normalized.RecoveryArtifactSizeBytes <= 0
            || !DrareriaStageFiveContractBuilder.IsHash(normalized.RecoveryArtifactSha256)
            || normalized.CreatedAtUtc == default
            || normalized.ExpiresAtUtc <= normalized.CreatedAtUtc)
            throw new ArgumentException("The stage-5 recovery-point proof is invalid.");
        var digest = DrareriaCanonicalDigest.Sha256(normalized);
        // ProofId takes the 16 digest characters at indices 7 through 22.
        return normalized with { ProofId = $"recovery-point-{digest[7..23]}", ContentHash = digest };
    }

    public static bool VerifySeal(DrareriaStageFiveRecoveryPointProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        // Validation failures inside Seal become false here instead of exceptions; a null proof
        // still throws before this point.
        try
        {
            var recomputed = Seal(proof);
            return proof.ProofId == recomputed.ProofId
                && proof.ContentHash == recomputed.ContentHash
                && DrareriaCanonicalDigest.Canonicalize(proof) == DrareriaCanonicalDigest.Canonicalize(recomputed);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
