/*
 * Seals, checks and verifies stage-5 policy-scope grants, and defines the record shapes for
 * recovery-point proofs and their verification results. Seal normalizes a draft, validates it and
 * derives its content hash and id with the signature held aside. VerifySeal re-runs Seal and
 * compares the result with the grant. Verify rejects a bad seal at once, then checks the grant
 * against the intent, both registrations, environment, risk, time window, revocation and an ES256
 * signature over the canonical unsigned form, collecting every failing reason code.
 */
using System.Linq;

namespace ElnoRa.Core;

/// <summary>
/// Result of DrareriaStageFivePolicyScopeVerifier.Verify; Succeeded is only set when no reason code
/// was raised, and then ReasonCodes holds the single valid code.
/// </summary>
public sealed record DrareriaStageFivePolicyScopeVerification
{
    public bool Succeeded { get; init; }

    public string GrantId { get; init; } = "";

    public string GrantDigest { get; init; } = "";

    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
}

public static class DrareriaStageFivePolicyScopeBuilder
{
    /// <summary>
    /// GrantId, ContentHash and Signature are blanked before hashing, so the hash covers everything
    /// but those three fields and re-sealing an already sealed grant gives the same hash; the
    /// normalized signature is put back only after hashing.
    /// </summary>
    public static DrareriaStageFivePolicyScopeGrant Seal(DrareriaStageFivePolicyScopeGrant draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var signature = NormalizeText(draft.Signature);
        var normalized = draft with
        {
            GrantId = "",
            ContentHash = "",
            CapabilityId = NormalizeIdentifier(draft.CapabilityId),
            ActionId = NormalizeIdentifier(draft.ActionId),
            SourceRegistrationDigest = NormalizeHash(draft.SourceRegistrationDigest),
            TargetRegistrationDigest = NormalizeHash(draft.TargetRegistrationDigest),
            EnvironmentIds = DrareriaStageFiveContractBuilder.Sorted(draft.EnvironmentIds),
            ShadowEvidenceDigest = NormalizeHash(draft.ShadowEvidenceDigest),
            ValidFromUtc = draft.ValidFromUtc.ToUniversalTime(),
            ValidUntilUtc = draft.ValidUntilUtc.ToUniversalTime(),
            Issuer = NormalizeIdentifier(draft.Issuer),
            KeyId = NormalizeIdentifier(draft.KeyId),
            Signature = ""
        };
        // Throws ArgumentException on any rule break, which VerifySeal turns into false.
        Validate(normalized);
        var contentHash = DrareriaCanonicalDigest.Sha256(normalized);
        return normalized with
        {
            GrantId = $"policy-scope-{contentHash["sha256:".Length..(7 + 16)]}",
            ContentHash = contentHash,
            Signature = signature
        };
    }

    public static bool VerifySeal(DrareriaStageFivePolicyScopeGrant grant)
    {
        ArgumentNullException.ThrowIfNull(grant);
        try
        {
            // Re-sealing recomputes id and hash from the grant's own fields; the full canonical
            // comparison also fails a grant whose stored fields differ from their normalized form,
            // such as unsorted environment ids, even if id and hash match.
            var sealed_ = Seal(grant);
            return grant.GrantId == sealed_.GrantId &&
                   grant.ContentHash == sealed_.ContentHash &&
                   DrareriaCanonicalDigest.Canonicalize(grant) == DrareriaCanonicalDigest.Canonicalize(sealed_);
        }
        catch (ArgumentException)
        {
            // ArgumentNullException derives from ArgumentException, so it is also reported as
            // false here; a null grant itself still throws above.
            return false;
        }
    }

    /// <summary>
    /// Produces the exact text the signer must have signed: the sealed grant with Signature empty,
    /// so the signature never signs itself.
    /// </summary>
    public static string CanonicalUnsigned(DrareriaStageFivePolicyScopeGrant grant) =>
        DrareriaCanonicalDigest.Canonicalize(Seal(grant) with { Signature = "" });

    private static void Validate(DrareriaStageFivePolicyScopeGrant value)
    {
        // Rules: schema version exactly 1, at least one environment, risk ceiling 0 to 2,
        // non-negative observation count, a set start time and a strictly later end time.
        var invalid = value.SchemaVersion != 1 ||
                      string.IsNullOrWhiteSpace(value.CapabilityId) ||
                      string.IsNullOrWhiteSpace(value.ActionId) ||
                      !DrareriaStageFiveContractBuilder.IsHash(value.SourceRegistrationDigest) ||
                      !DrareriaStageFiveContractBuilder.IsHash(value.TargetRegistrationDigest) ||
                      value.EnvironmentIds.Count == 0 ||
                      value.MaximumRiskLevel is < 0 or > 2 ||
                      value.SuccessfulShadowObservations < 0 ||
                      !DrareriaStageFiveContractBuilder.IsHash(value.ShadowEvidenceDigest) ||
                      value.ValidFromUtc == default ||
                      value.ValidUntilUtc <= value.ValidFromUtc ||
                      string.IsNullOrWhiteSpace(value.Issuer) ||
                      string.IsNullOrWhiteSpace(value.KeyId);
        if (invalid)
        {
            throw new ArgumentException("The stage-5 policy-scope grant is invalid.");
        }
    }

    private static string NormalizeIdentifier(string value) =>
        DrareriaStageFiveContractBuilder.NormalizeIdentifier(value);

    private static string NormalizeHash(string value) =>
        DrareriaStageFiveContractBuilder.NormalizeHash(value);

    private static string NormalizeText(string value) =>
        DrareriaStageFiveContractBuilder.NormalizeText(value);
}

public static class DrareriaStageFivePolicyScopeVerifier
{
    public static DrareriaStageFivePolicyScopeVerification Verify(
        DrareriaStageFivePolicyScopeGrant grant,
        RunIntentSnapshot intent,
        DrareriaImplementationRegistration source,
        DrareriaImplementationRegistration target,
        string environmentId,
        int riskLevel,
        DateTimeOffset evaluatedAtUtc,
        DrareriaTrustedEs256PublicKey trustedKey)
    {
        ArgumentNullException.ThrowIfNull(grant);
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(trustedKey);

        var reasons = new List<string>();
        // A failed seal returns early with only the seal code and Succeeded left false, because no
        // other field of an unsealed grant can be relied on.
        var sealOk = DrareriaStageFivePolicyScopeBuilder.VerifySeal(grant);
        Add(!sealOk, "DRARERIA_POLICY_SCOPE_SEAL_INVALID");
        if (!sealOk)
        {
            return new DrareriaStageFivePolicyScopeVerification
            {
                GrantId = grant.GrantId,
                GrantDigest = grant.ContentHash,
                ReasonCodes = reasons.ToArray()
            };
        }
        // Capability and action must agree across the grant, the run intent and both
        // registrations, so a grant cannot be reused for another capability.
        Add(grant.CapabilityId != intent.CapabilityId ||
            grant.CapabilityId != source.CapabilityId ||
            grant.CapabilityId != target.CapabilityId ||
            grant.ActionId != intent.ActionId ||
            grant.ActionId != source.ActionId ||
            grant.ActionId != target.ActionId,
            "DRARERIA_POLICY_SCOPE_IDENTITY_MISMATCH");
        // Source and target digests are compared in their own slots, so a grant issued for one
        // direction does not cover the reverse.
        Add(grant.SourceRegistrationDigest != source.ContentHash ||
            grant.TargetRegistrationDigest != target.ContentHash,
            "DRARERIA_POLICY_SCOPE_DIRECTION_MISMATCH");
        // The caller's environment is normalized the same way as text, then matched ordinally
        // against the sealed, sorted list; blank input always fails.
        var environment = DrareriaStageFiveContractBuilder.NormalizeText(environmentId);
        Add(environment.Length == 0 ||
            !grant.EnvironmentIds.Contains(environment, StringComparer.Ordinal),
            "DRARERIA_POLICY_SCOPE_ENVIRONMENT_OUTSIDE_SCOPE");
        // With MaximumRiskLevel 1, a risk of 0 or 1 passes while 2 or -1 is rejected.
        Add(riskLevel < 0 || riskLevel > grant.MaximumRiskLevel,
            "DRARERIA_POLICY_SCOPE_RISK_OUTSIDE_SCOPE");
        var time = evaluatedAtUtc.ToUniversalTime();
        // The window is half-open: with ValidFrom 10:00 and ValidUntil 12:00, 10:00 passes and
        // 12:00 is already expired; an unset evaluation time counts as not yet valid.
        Add(time == default || time < grant.ValidFromUtc,
            "DRARERIA_POLICY_SCOPE_NOT_YET_VALID");
        Add(time >= grant.ValidUntilUtc,
            "DRARERIA_POLICY_SCOPE_EXPIRED");
        Add(grant.Revoked,
            "DRARERIA_POLICY_SCOPE_REVOKED");
        // The signature is checked even when earlier codes were raised, so one call reports every
        // failure.
        VerifySignature(grant, trustedKey, reasons);

        return new DrareriaStageFivePolicyScopeVerification
        {
            Succeeded = reasons.Count == 0,
            GrantId = grant.GrantId,
            GrantDigest = grant.ContentHash,
            ReasonCodes = reasons.Count == 0
                ? ["DRARERIA_POLICY_SCOPE_VALID"]
                : reasons.Distinct(StringComparer.Ordinal).ToArray()
        };

        // Local helper that appends to the shared reasons list only when its condition holds.
        void Add(bool condition, string code)
        {
            if (condition)
            {
                reasons.Add(code);
            }
        }
    }

    /// <summary>
    /// Each check appends at most one code and returns, so later steps never run on unusable input.
    /// </summary>
    private static void VerifySignature(
        DrareriaStageFivePolicyScopeGrant grant,
        DrareriaTrustedEs256PublicKey trustedKey,
        ICollection<string> reasons)
    {
        if (string.IsNullOrWhiteSpace(grant.Signature))
        {
            reasons.Add("DRARERIA_POLICY_SCOPE_SIGNATURE_MISSING");
            return;
        }
        // The issuer is compared only when the trusted key names one; the key id must always
        // match.
        if (grant.KeyId != DrareriaStageFiveContractBuilder.NormalizeIdentifier(trustedKey.KeyId) ||
            (!string.IsNullOrWhiteSpace(trustedKey.Issuer) &&
             grant.Issuer != DrareriaStageFiveContractBuilder.NormalizeIdentifier(trustedKey.Issuer)))
        {
            reasons.Add("DRARERIA_POLICY_SCOPE_TRUSTED_KEY_MISMATCH");
            return;
        }
        var x = DecodeBase64Url(trustedKey.X);
        var y = DecodeBase64Url(trustedKey.Y);
        // A P-256 public key needs a 32-byte X and a 32-byte Y coordinate.
        if (x is null || y is null || x.Length != 32 || y.Length != 32)
        {
            reasons.Add("DRARERIA_POLICY_SCOPE_TRUSTED_KEY_INVALID");
            return;
        }
        var signature = DecodeBase64Url(grant.Signature);
        // IEEE P1363 format for P-256 is r and s as two 32-byte fields, 64 bytes in all.
        if (signature is null || signature.Length != 64)
        {
            reasons.Add("DRARERIA_POLICY_SCOPE_SIGNATURE_INVALID");
            return;
        }
        try
        {
            // Creating the key throws CryptographicException when the point is not on the curve,
            // which is reported as an invalid trusted key.
            using var ecdsa = System.Security.Cryptography.ECDsa.Create(new System.Security.Cryptography.ECParameters
            {
                Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                Q = new System.Security.Cryptography.ECPoint { X = x, Y = y }
            });
            // The payload is UTF-8 bytes of the canonical unsigned text; Seal cannot throw here
            // because the seal already passed.
            var payload = System.Text.Encoding.UTF8.GetBytes(
                DrareriaStageFivePolicyScopeBuilder.CanonicalUnsigned(grant));
            if (!ecdsa.VerifyData(
                    payload,
                    signature,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                reasons.Add("DRARERIA_POLICY_SCOPE_SIGNATURE_INVALID");
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            reasons.Add("DRARERIA_POLICY_SCOPE_TRUSTED_KEY_INVALID");
        }
    }

    private static byte[]? DecodeBase64Url(string value)
    {
        // Only unpadded base64url is accepted: letters, digits, '-' and '_', with no '=' and no
        // whitespace.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Contains('=', StringComparison.Ordinal) ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                                   character is not '-' and not '_'))
        {
            return null;
        }
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: length 43 gets one '=', 42 gets two, 44 gets
        // none.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        try
        {
            // A length leaving a remainder of 1 after padding is not valid base64; that
            // FormatException is turned into null.
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>
/// Ties a run and attempt, a rollback snapshot hash and a target registration digest to a recovery
/// artifact's path, size and SHA-256, with creation and expiry times.
/// </summary>
public sealed record DrareriaStageFiveRecoveryPointProof
{
    public int SchemaVersion { get; init; } = 1;

    public string ProofId { get; init; } = "";

    public string ContentHash { get; init; } = "";

    public Guid RunId { get; init; }

    public Guid AttemptId { get; init; }

    public string RollbackBoundSnapshotHash { get; init; } = "";

    public string TargetRegistrationDigest { get; init; } = "";

    public string RecoveryArtifactPath { get; init; } = "";

    public long RecoveryArtifactSizeBytes { get; init; }

    public string RecoveryArtifactSha256 { get; init; } = "";

    public DateTimeOffset CreatedAtUtc { get; init; }

    public DateTimeOffset ExpiresAtUtc { get; init; }
}

/// <summary>
/// Same shape as the policy-scope result: success flag, proof id, proof digest and reason codes.
/// </summary>
public sealed record DrareriaStageFiveRecoveryPointVerification
{
    public bool Succeeded { get; init; }

    public string ProofId { get; init; } = "";

    public string ProofDigest { get; init; } = "";

    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
}
