/*
 * Seals and verifies three governance records for a model: a health summary, a drift assessment
 * and a signed promotion approval. Each Seal normalizes the draft by trimming and lower-casing
 * text, converting times to UTC and blanking the id and hash. It then rejects invalid values with
 * ArgumentException, hashes the normalized record with DrareriaCanonicalDigest and derives the id
 * from that hash. Each Verify re-seals the record through the shared VerifySeal helper and accepts
 * it only if id, hash and canonical text all match, so a record is valid only in the exact form
 * Seal produced. Promotion approvals also need an ES256 signature over their canonical unsigned
 * form.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Core;

public static class DrareriaModelGovernanceLedger
{
    public static DrareriaModelHealthSummary Seal(DrareriaModelHealthSummary draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Id and hash are blanked before hashing so the digest covers only content; Verify depends
        // on this to reproduce the same hash from an already sealed record.
        var normalized = draft with
        {
            SummaryId = "",
            ContentHash = "",
            ModelId = (draft.ModelId ?? "").Trim().ToLowerInvariant(),
            ModelHash = (draft.ModelHash ?? "").Trim().ToLowerInvariant(),
            EvidenceSetDigest = (draft.EvidenceSetDigest ?? "").Trim().ToLowerInvariant(),
            EvidenceCutoffUtc = draft.EvidenceCutoffUtc.ToUniversalTime(),
            CreatedAtUtc = draft.CreatedAtUtc.ToUniversalTime()
        };
        // Rates must pass Unit, counts must be non-negative, and the summary cannot be created
        // before its evidence cutoff; for example, a cutoff of 10:00 with CreatedAtUtc 09:59 is
        // rejected.
        if (normalized.SchemaVersion != 1 || normalized.ModelId.Length == 0 ||
            !DrareriaStageFiveContractBuilder.IsHash(normalized.ModelHash) ||
            !DrareriaStageFiveContractBuilder.IsHash(normalized.EvidenceSetDigest) ||
            normalized.CompletedEvidenceCount < 0 || normalized.EnginePolicyViolationCount < 0 ||
            !Unit(normalized.CalibrationError) || !Unit(normalized.TimeoutFalseKillRate) ||
            !Unit(normalized.EvidenceCompleteness) || normalized.EvidenceCutoffUtc == default ||
            normalized.CreatedAtUtc < normalized.EvidenceCutoffUtc)
            throw new ArgumentException("Model health summary is invalid.", nameof(draft));
        var hash = DrareriaCanonicalDigest.Sha256(normalized);
        // The id embeds the sixteen characters at indexes 7 through 22 of the digest string, so it
        // changes whenever any hashed field changes.
        return normalized with { SummaryId = "model-health-" + hash[7..23], ContentHash = hash };
    }
    /// <summary>
    /// Seal throws on fields it rejects, and VerifySeal turns that into false. A record with an
    /// uppercase ModelId re-seals to a lowercase one and fails the canonical comparison.
    /// </summary>
    public static bool Verify(DrareriaModelHealthSummary value) => VerifySeal(value, item =>
        Seal(item with { SummaryId = "", ContentHash = "" }), item => item.SummaryId, item => item.ContentHash);

    public static DrareriaModelDriftAssessment Seal(DrareriaModelDriftAssessment draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Reason codes become an ordered set: trimmed, lowercased, empties dropped, duplicates
        // removed and sorted ordinally. For example, [" B", "a", "b", ""] becomes ["a", "b"], so
        // the order in the draft never changes the hash.
        var normalized = draft with
        {
            AssessmentId = "",
            ContentHash = "",
            BaselineSummaryHash = (draft.BaselineSummaryHash ?? "").Trim().ToLowerInvariant(),
            CurrentSummaryHash = (draft.CurrentSummaryHash ?? "").Trim().ToLowerInvariant(),
            PolicyDigest = (draft.PolicyDigest ?? "").Trim().ToLowerInvariant(),
            Code = (draft.Code ?? "").Trim().ToUpperInvariant(),
            ReasonCodes = (draft.ReasonCodes ?? Array.Empty<string>()).Select(item => (item ?? "").Trim().ToLowerInvariant())
                .Where(item => item.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToArray(),
            AssessedAtUtc = draft.AssessedAtUtc.ToUniversalTime()
        };
        // The limit of 32 reason codes applies after de-duplication, and a drift flag without a
        // matching rollback flag, or the reverse, is rejected.
        if (normalized.SchemaVersion != 1 ||
            !DrareriaStageFiveContractBuilder.IsHash(normalized.BaselineSummaryHash) ||
            !DrareriaStageFiveContractBuilder.IsHash(normalized.CurrentSummaryHash) ||
            !DrareriaStageFiveContractBuilder.IsHash(normalized.PolicyDigest) ||
            normalized.Code.Length == 0 || normalized.ReasonCodes.Count > 32 ||
            normalized.AssessedAtUtc == default || normalized.DriftDetected != normalized.RollbackRequired)
            throw new ArgumentException("Model drift assessment is invalid.", nameof(draft));
        var hash = DrareriaCanonicalDigest.Sha256(normalized);
        return normalized with { AssessmentId = "model-drift-" + hash[7..23], ContentHash = hash };
    }
    public static bool Verify(DrareriaModelDriftAssessment value) => VerifySeal(value, item =>
        Seal(item with { AssessmentId = "", ContentHash = "" }), item => item.AssessmentId, item => item.ContentHash);

    public static DrareriaModelPromotionApproval Seal(DrareriaModelPromotionApproval draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The signature is held aside and blanked in the hashed form, so ContentHash and
        // ApprovalId do not depend on it and the signature can cover content that includes them.
        // It is reattached after hashing, trimmed but not lowercased.
        var signature = (draft.Signature ?? "").Trim();
        var normalized = draft with
        {
            ApprovalId = "",
            ContentHash = "",
            ModelId = (draft.ModelId ?? "").Trim().ToLowerInvariant(),
            ModelHash = (draft.ModelHash ?? "").Trim().ToLowerInvariant(),
            IntegrityEvidenceDigest = (draft.IntegrityEvidenceDigest ?? "").Trim().ToLowerInvariant(),
            GoldenReplayReceiptDigest = (draft.GoldenReplayReceiptDigest ?? "").Trim().ToLowerInvariant(),
            ApprovedBy = (draft.ApprovedBy ?? "").Trim().ToLowerInvariant(),
            Issuer = (draft.Issuer ?? "").Trim().ToLowerInvariant(),
            KeyId = (draft.KeyId ?? "").Trim().ToLowerInvariant(),
            Signature = "",
            ReasonCodes = (draft.ReasonCodes ?? Array.Empty<string>()).Select(item => (item ?? "").Trim().ToLowerInvariant())
                .Where(item => item.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToArray(),
            ApprovedAtUtc = draft.ApprovedAtUtc.ToUniversalTime()
        };
        // Seal accepts every defined state, not only Approved; the Approved requirement is applied
        // by Verify.
        if (normalized.SchemaVersion != 1 || normalized.ModelId.Length == 0 ||
            !DrareriaStageFiveContractBuilder.IsHash(normalized.ModelHash) ||
            !DrareriaStageFiveContractBuilder.IsHash(normalized.IntegrityEvidenceDigest) ||
            !DrareriaStageFiveContractBuilder.IsHash(normalized.GoldenReplayReceiptDigest) ||
            normalized.ApprovedBy.Length is < 1 or > 128 || normalized.Issuer.Length is < 1 or > 128 ||
            normalized.KeyId.Length is < 1 or > 128 || normalized.ReasonCodes.Count > 32 ||
            normalized.ApprovedAtUtc == default ||
            !Enum.IsDefined(normalized.State))
            throw new ArgumentException("Model promotion approval is invalid.", nameof(draft));
        var hash = DrareriaCanonicalDigest.Sha256(normalized);
        return normalized with { ApprovalId = "model-promotion-" + hash[7..23], ContentHash = hash, Signature = signature };
    }
    /// <summary>
    /// Produces the exact text the signature covers: the fully sealed approval, including
    /// ApprovalId and ContentHash, with Signature blank.
    /// </summary>
    public static string CanonicalUnsigned(DrareriaModelPromotionApproval value) =>
        DrareriaCanonicalDigest.Canonicalize(Seal(value) with { Signature = "" });
    public static bool Verify(DrareriaModelPromotionApproval value, DrareriaTrustedEs256PublicKey trustedKey)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(trustedKey);
        // The trusted key's issuer and key id are trimmed and lowercased the same way Seal
        // normalizes the approval before they are compared.
        if (!VerifySeal(value, item => Seal(item with { ApprovalId = "", ContentHash = "" }), item => item.ApprovalId, item => item.ContentHash) ||
            value.State != DrareriaModelPromotionState.Approved || value.Issuer != (trustedKey.Issuer ?? "").Trim().ToLowerInvariant() ||
            value.KeyId != (trustedKey.KeyId ?? "").Trim().ToLowerInvariant())
            return false;
        var x = DecodeBase64Url(trustedKey.X);
        var y = DecodeBase64Url(trustedKey.Y);
        var signature = DecodeBase64Url(value.Signature);
        // A P-256 public key has 32-byte X and Y coordinates, and an IEEE P1363 signature is the
        // 32-byte r and s values concatenated, 64 bytes in all.
        if (x is null || x.Length != 32 || y is null || y.Length != 32 || signature is null || signature.Length != 64)
            return false;
        try
        {
            // Key import or verification can throw CryptographicException, for example when the
            // point is not on the curve; that is reported as a failed verification.
            using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(CanonicalUnsigned(value)), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }
    /// <summary>
    /// seal returns the expected form of value, and the record passes only when its id, its hash
    /// and its whole canonical serialization equal that form. An ArgumentException from seal means
    /// the record is invalid.
    /// </summary>
    private static bool VerifySeal<T>(T value, Func<T, T> seal, Func<T, string> id, Func<T, string> hash)
    {
        if (value is null) return false;
        try
        {
            var expected = seal(value);
            return id(value) == id(expected) && hash(value) == hash(expected) &&
                DrareriaCanonicalDigest.Canonicalize(value) == DrareriaCanonicalDigest.Canonicalize(expected);
        }
        catch (ArgumentException) { return false; }
    }
    private static bool Unit(double value) => double.IsFinite(value) && value is >= 0 and <= 1;
    private static byte[]? DecodeBase64Url(string value)
    {
        // Accepts only unpadded base64url made of ASCII letters, digits, '-' and '_'; any '=' or
        // other character returns null.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('=', StringComparison.Ordinal) ||
            value.Any(character => !(char.IsAsciiLetterOrDigit(character) || character is '-' or '_')))
            return null;
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four. A 43-character coordinate gets one '=' (43 % 4 =
        // 3) and decodes to 32 bytes, and an 86-character signature gets two and decodes to 64
        // bytes.
        base64 += new string('=', (4 - base64.Length % 4) % 4);
        // A length of 1 mod 4 cannot be valid base64 even after padding, so it throws
        // FormatException, which is returned as null.
        try { return Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
    }
}
