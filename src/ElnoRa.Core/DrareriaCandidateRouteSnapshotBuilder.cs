/*
 * Turns a draft candidate route snapshot into a sealed one by trimming and lowercasing its fields,
 * validating them and deriving its identity from a canonical SHA-256 digest. Verify reseals a copy
 * with its identity cleared and requires the stored identity and content to match exactly. Seal
 * and Verify both depend on DrareriaCanonicalDigest producing a stable digest and canonical form
 * for the same normalized value.
 */
namespace ElnoRa.Core;

public static class DrareriaCandidateRouteSnapshotBuilder
{
    public static DrareriaCandidateRouteSnapshot Seal(DrareriaCandidateRouteSnapshot draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // SnapshotId and ContentHash are cleared before hashing so the digest never covers its own
        // result.
        var normalized = draft with
        {
            SchemaVersion = 1,
            SnapshotId = "",
            ContentHash = "",
            DecisionId = (draft.DecisionId ?? "").Trim(),
            RegistrationDigest = NormalizeHash(draft.RegistrationDigest),
            CertificateDigest = NormalizeHash(draft.CertificateDigest),
            Candidate = draft.Candidate with
            {
                RouteId = (draft.Candidate.RouteId ?? "").Trim(),
                CapabilityId = (draft.Candidate.CapabilityId ?? "").Trim(),
                ActionId = (draft.Candidate.ActionId ?? "").Trim(),
                Engine = DrareriaEngineIds.Normalize(draft.Candidate.Engine),
                ImplementationId = (draft.Candidate.ImplementationId ?? "").Trim(),
                ImplementationVersion = (draft.Candidate.ImplementationVersion ?? "").Trim(),
                AssetHash = NormalizeHash(draft.Candidate.AssetHash)
            },
            CreatedAtUtc = draft.CreatedAtUtc.ToUniversalTime()
        };
        Validate(normalized);
        var hash = DrareriaCanonicalDigest.Sha256(normalized);
        // The ID skips the hash's first seven characters and keeps the next sixteen.
        return normalized with { SnapshotId = "candidate-" + hash[7..23], ContentHash = hash };
    }

    public static bool Verify(DrareriaCandidateRouteSnapshot value)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            // Sealing normalizes, so the canonical comparison also rejects a value whose stored
            // fields were never normalized, such as an untrimmed DecisionId, even if its hash
            // matches.
            var expected = Seal(value with { SnapshotId = "", ContentHash = "" });
            return value.SnapshotId == expected.SnapshotId && value.ContentHash == expected.ContentHash &&
                DrareriaCanonicalDigest.Canonicalize(value) == DrareriaCanonicalDigest.Canonicalize(expected);
        }
        catch (ArgumentException) { return false; }
    }

    private static void Validate(DrareriaCandidateRouteSnapshot value)
    {
        // A certificate digest is optional unless the route is cross-engine with a valid
        // equivalence certificate, but when present it must be a well-formed hash.
        if (value.SchemaVersion != 1 || string.IsNullOrWhiteSpace(value.DecisionId) ||
            string.IsNullOrWhiteSpace(value.Candidate.RouteId) || string.IsNullOrWhiteSpace(value.Candidate.CapabilityId) ||
            string.IsNullOrWhiteSpace(value.Candidate.ActionId) || string.IsNullOrWhiteSpace(value.Candidate.Engine) ||
            string.IsNullOrWhiteSpace(value.Candidate.ImplementationId) || string.IsNullOrWhiteSpace(value.Candidate.ImplementationVersion) ||
            !IsHash(value.Candidate.AssetHash) || !IsHash(value.RegistrationDigest) ||
            value.CertificateDigest.Length > 0 && !IsHash(value.CertificateDigest) ||
            value.Candidate.IsCrossEngineRoute && value.Candidate.EquivalenceCertificateValid && !IsHash(value.CertificateDigest) ||
            value.CreatedAtUtc == default)
        {
            throw new ArgumentException("DRARERIA candidate snapshot identity or linkage evidence is invalid.");
        }
    }

    /// <summary>
    /// Needs lowercase "sha256:" plus 64 lowercase hex digits; NormalizeHash runs first, so
    /// uppercase input still passes.
    /// </summary>
    private static bool IsHash(string value)
        => value is { Length: 71 } && value.StartsWith("sha256:", StringComparison.Ordinal) &&
            value[7..].All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static string NormalizeHash(string value) => (value ?? "").Trim().ToLowerInvariant();
}
