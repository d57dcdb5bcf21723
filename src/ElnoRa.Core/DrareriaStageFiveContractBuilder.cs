/*
 * Seals implementation registrations and engine-equivalence certificates by normalizing every
 * field, validating the result, and deriving a content hash and short identifier from its
 * canonical SHA-256 digest. The verify methods re-run sealing on a copy and compare identifier,
 * hash and full canonical text, so any field not already in normalized form fails verification.
 * The trusted matrix keeps only certificates whose source and target registrations verify and
 * resolve unambiguously by hash, whose issuer key is known, and which pass engine-equivalence
 * verification in every listed environment.
 */
namespace ElnoRa.Core;

public static class DrareriaStageFiveContractBuilder
{
    /// <summary>
    /// Both record kinds must carry exactly this value in their SchemaVersion, or Validate rejects
    /// them.
    /// </summary>
    private const int SchemaVersion = 1;
    public static DrareriaImplementationRegistration Seal(DrareriaImplementationRegistration draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // RegistrationId and ContentHash are blanked before hashing so the digest covers only the
        // content; otherwise the hash would depend on itself and on whatever identifier the caller
        // supplied.
        var normalized = Normalize(draft) with { RegistrationId = "", ContentHash = "" };
        Validate(normalized);
        // The identifier is the 16 characters at positions 7 through 22 of the digest string; the
        // full digest becomes ContentHash.
        var hash = DrareriaCanonicalDigest.Sha256(normalized);
        return normalized with { RegistrationId = "registration-" + hash[7..23], ContentHash = hash };
    }

    public static bool Verify(DrareriaImplementationRegistration value)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            // Resealing a blanked copy and comparing the canonical text of both objects means
            // untrimmed, differently cased or unsorted fields make the check fail even when the
            // hash fields were copied correctly.
            var sealed_ = Seal(value with { RegistrationId = "", ContentHash = "" });
            return string.Equals(value.RegistrationId, sealed_.RegistrationId, StringComparison.Ordinal) &&
                string.Equals(value.ContentHash, sealed_.ContentHash, StringComparison.Ordinal) &&
                DrareriaCanonicalDigest.Canonicalize(value) == DrareriaCanonicalDigest.Canonicalize(sealed_);
        }
        catch (ArgumentException) { return false; }
    }

    public static EngineEquivalenceCertificate Seal(EngineEquivalenceCertificate draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The signature is held aside and reattached after hashing, so it is excluded from both
        // ContentHash and CertificateId and can be produced over the sealed content.
        var signature = NormalizeText(draft.Signature);
        var normalized = Normalize(draft) with { CertificateId = "", ContentHash = "", Signature = "" };
        Validate(normalized);
        var hash = DrareriaCanonicalDigest.Sha256(normalized);
        return normalized with { CertificateId = "certificate-" + hash[7..23], ContentHash = hash, Signature = signature };
    }

    public static bool VerifySeal(EngineEquivalenceCertificate value)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            // No blanking is needed here because Seal itself clears CertificateId, ContentHash and
            // Signature before hashing; the signature is then carried through unchanged apart from
            // trimming.
            var sealed_ = Seal(value);
            return string.Equals(value.CertificateId, sealed_.CertificateId, StringComparison.Ordinal) &&
                string.Equals(value.ContentHash, sealed_.ContentHash, StringComparison.Ordinal) &&
                DrareriaCanonicalDigest.Canonicalize(value) == DrareriaCanonicalDigest.Canonicalize(sealed_);
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Unlike the reliability-contract variant, this seals first, so the canonical text includes
    /// the computed CertificateId and ContentHash, and invalid certificates throw
    /// ArgumentException.
    /// </summary>
    public static string CanonicalUnsignedCertificate(EngineEquivalenceCertificate value) =>
        DrareriaCanonicalDigest.Canonicalize(Seal(value) with { Signature = "" });

    public static string CanonicalUnsignedReliabilityContract(ReliabilityContract value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The contract is only normalized, not validated, before its signature is cleared.
        return DrareriaCanonicalDigest.Canonicalize(Normalize(value) with { Signature = "" });
    }

    /// <summary>
    /// Each certificate is resealed, so an invalid one throws and aborts the whole matrix; revoked
    /// certificates are kept and only flagged through Revoked.
    /// </summary>
    private static DrareriaCompatibilityMatrixView BuildCompatibilityMatrix(
        IEnumerable<EngineEquivalenceCertificate> certificates,
        DateTimeOffset generatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(certificates);
        if (generatedAtUtc == default)
        {
            throw new ArgumentException("A matrix generation time is required.", nameof(generatedAtUtc));
        }
        // Entries are sorted ordinally on capability, action and both registration digests, then
        // numerically by certificate version, so the same input set always yields the same entry
        // order.
        var entries = certificates
            .Select(Seal)
            .OrderBy(item => item.CapabilityId, StringComparer.Ordinal)
            .ThenBy(item => item.ActionId, StringComparer.Ordinal)
            .ThenBy(item => item.SourceRegistrationDigest, StringComparer.Ordinal)
            .ThenBy(item => item.TargetRegistrationDigest, StringComparer.Ordinal)
            .ThenBy(item => item.Version)
            .Select(item => new DrareriaCompatibilityMatrixEntry
            {
                CapabilityId = item.CapabilityId,
                ActionId = item.ActionId,
                SourceRegistrationDigest = item.SourceRegistrationDigest,
                SourceImplementationId = item.SourceImplementationId,
                SourceEngine = item.SourceEngine,
                TargetRegistrationDigest = item.TargetRegistrationDigest,
                TargetImplementationId = item.TargetImplementationId,
                TargetEngine = item.TargetEngine,
                CertificateId = item.CertificateId,
                CertificateVersion = item.Version,
                EnvironmentIds = item.EnvironmentIds,
                ValidFromUtc = item.IssuedAtUtc,
                ValidUntilUtc = item.ExpiresAtUtc,
                Revoked = item.Revoked
            })
            .ToArray();
        return new DrareriaCompatibilityMatrixView
        {
            GeneratedAtUtc = generatedAtUtc.ToUniversalTime(),
            Entries = entries
        };
    }

    public static DrareriaCompatibilityMatrixView BuildTrustedCompatibilityMatrix(
        IEnumerable<EngineEquivalenceCertificate> certificates,
        IEnumerable<DrareriaImplementationRegistration> registrations,
        IReadOnlyDictionary<string, DrareriaTrustedEs256PublicKey> trustedKeysByIdentity,
        DateTimeOffset generatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(certificates);
        ArgumentNullException.ThrowIfNull(registrations);
        ArgumentNullException.ThrowIfNull(trustedKeysByIdentity);
        if (generatedAtUtc == default)
        {
            throw new ArgumentException("A matrix generation time is required.", nameof(generatedAtUtc));
        }
        // Only registrations that pass Verify are indexed. When two verified registrations share a
        // ContentHash, the group is discarded entirely rather than picking one, so certificates
        // pointing at that hash are skipped below.
        var registrationByDigest = registrations
            .Where(Verify)
            .GroupBy(item => item.ContentHash, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        var trusted = new List<EngineEquivalenceCertificate>();
        foreach (var certificate in certificates)
        {
            // Lookups use the certificate's digest strings as given, with ordinal comparison. The
            // trust key is looked up under the issuer and key id joined by a pipe, for example
            // "issuer-a|key-1".
            if (!registrationByDigest.TryGetValue(certificate.SourceRegistrationDigest, out var source) ||
                !registrationByDigest.TryGetValue(certificate.TargetRegistrationDigest, out var target) ||
                !trustedKeysByIdentity.TryGetValue(certificate.Issuer + "|" + certificate.KeyId, out var key))
            {
                continue;
            }

            // A certificate with no environments is skipped, because All on an empty list would
            // otherwise pass it. For environments ["linux", "windows"] verification runs twice,
            // and both runs must succeed for the certificate to be kept.
            if (certificate.EnvironmentIds.Count > 0 &&
                certificate.EnvironmentIds.All(environment =>
                    DrareriaEngineEquivalenceVerifier.Verify(
                        certificate,
                        source,
                        target,
                        new DrareriaEquivalenceVerificationContext
                        {
                            EnvironmentId = environment,
                            EvaluatedAtUtc = generatedAtUtc
                        },
                        key).Succeeded))
            {
                trusted.Add(certificate);
            }
        }

        // Every surviving entry is marked trusted with the single reason code, because untrusted
        // certificates never reach the matrix.
        var matrix = BuildCompatibilityMatrix(trusted, generatedAtUtc);
        return matrix with
        {
            Entries = matrix.Entries.Select(item => item with
            {
                Trusted = true,
                VerificationReasonCodes = ["DRARERIA_CERT_VALID"]
            }).ToArray()
        };
    }

    internal static int CompareVersions(string left, string right)
    {
        // Delegates so version ordering here matches the plugin manifest rules used for version
        // ranges.
        return PluginManifestRules.CompareVersions(left, right);
    }

    /// <summary>
    /// Text fields are trimmed; identifiers and hashes are also lowercased; engine names go through
    /// the engine-id normalizer; lists are deduplicated and sorted; times are converted to UTC. The
    /// nested reliability contract is normalized in the same pass so Validate compares normalized
    /// values.
    /// </summary>
    private static DrareriaImplementationRegistration Normalize(DrareriaImplementationRegistration value) =>
        value with
        {
            RegistrationId = NormalizeText(value.RegistrationId),
            ContentHash = NormalizeHash(value.ContentHash),
            CapabilityId = NormalizeIdentifier(value.CapabilityId),
            ActionId = NormalizeIdentifier(value.ActionId),
            Engine = DrareriaEngineIds.Normalize(value.Engine),
            ImplementationId = NormalizeIdentifier(value.ImplementationId),
            ImplementationVersion = NormalizeText(value.ImplementationVersion),
            AssetHash = NormalizeHash(value.AssetHash),
            ManifestHash = NormalizeHash(value.ManifestHash),
            ProtocolVersion = NormalizeText(value.ProtocolVersion),
            InputSchemaDigest = NormalizeHash(value.InputSchemaDigest),
            OutputSchemaDigest = NormalizeHash(value.OutputSchemaDigest),
            ErrorSchemaDigest = NormalizeHash(value.ErrorSchemaDigest),
            SideEffectSchemaDigest = NormalizeHash(value.SideEffectSchemaDigest),
            ValidatorSetVersion = NormalizeText(value.ValidatorSetVersion),
            EnvironmentIds = Sorted(value.EnvironmentIds),
            ReliabilityContract = Normalize(value.ReliabilityContract),
            VerifiedAtUtc = value.VerifiedAtUtc.ToUniversalTime()
        };

    /// <summary>
    /// Identifier, hash and signature are normalized here but then overwritten by Seal; normalizing
    /// them still matters for the canonical comparison in VerifySeal.
    /// </summary>
    private static EngineEquivalenceCertificate Normalize(EngineEquivalenceCertificate value) =>
        value with
        {
            CertificateId = NormalizeText(value.CertificateId),
            ContentHash = NormalizeHash(value.ContentHash),
            CapabilityId = NormalizeIdentifier(value.CapabilityId),
            ActionId = NormalizeIdentifier(value.ActionId),
            SourceRegistrationDigest = NormalizeHash(value.SourceRegistrationDigest),
            SourceImplementationId = NormalizeIdentifier(value.SourceImplementationId),
            SourceVersionRange = Normalize(value.SourceVersionRange),
            SourceEngine = DrareriaEngineIds.Normalize(value.SourceEngine),
            TargetRegistrationDigest = NormalizeHash(value.TargetRegistrationDigest),
            TargetImplementationId = NormalizeIdentifier(value.TargetImplementationId),
            TargetVersionRange = Normalize(value.TargetVersionRange),
            TargetEngine = DrareriaEngineIds.Normalize(value.TargetEngine),
            InputSchemaDigest = NormalizeHash(value.InputSchemaDigest),
            OutputSchemaDigest = NormalizeHash(value.OutputSchemaDigest),
            ErrorSchemaDigest = NormalizeHash(value.ErrorSchemaDigest),
            SideEffectSchemaDigest = NormalizeHash(value.SideEffectSchemaDigest),
            GoldenSampleSetId = NormalizeIdentifier(value.GoldenSampleSetId),
            GoldenSampleSetVersion = NormalizeText(value.GoldenSampleSetVersion),
            GoldenResultHash = NormalizeHash(value.GoldenResultHash),
            EnvironmentIds = Sorted(value.EnvironmentIds),
            ValidatorIds = Sorted(value.ValidatorIds),
            ValidatorVersion = NormalizeText(value.ValidatorVersion),
            KnownDifferences = Sorted(value.KnownDifferences),
            ForbiddenScenarios = Sorted(value.ForbiddenScenarios),
            IssuedAtUtc = value.IssuedAtUtc.ToUniversalTime(),
            ExpiresAtUtc = value.ExpiresAtUtc.ToUniversalTime(),
            RevokedAtUtc = value.RevokedAtUtc?.ToUniversalTime(),
            RevocationReason = NormalizeText(value.RevocationReason),
            Issuer = NormalizeIdentifier(value.Issuer),
            KeyId = NormalizeIdentifier(value.KeyId),
            Signature = NormalizeText(value.Signature)
        };

    /// <summary>
    /// A null range becomes one with empty bounds, which VersionRangeValid then rejects instead of
    /// throwing a null reference.
    /// </summary>
    private static DrareriaImplementationVersionRange Normalize(DrareriaImplementationVersionRange value) => new()
    {
        MinimumInclusive = NormalizeText(value?.MinimumInclusive),
        MaximumInclusive = NormalizeText(value?.MaximumInclusive)
    };

    private static ReliabilityContract Normalize(ReliabilityContract value)
    {
        // A missing contract is replaced by an empty one so Validate can read its fields; the
        // empty contract then fails the binding check.
        value ??= new ReliabilityContract();
        return value with
        {
            ContractId = NormalizeIdentifier(value.ContractId),
            ContractVersion = NormalizeText(value.ContractVersion),
            CapabilityId = NormalizeIdentifier(value.CapabilityId),
            ActionId = NormalizeIdentifier(value.ActionId),
            PluginId = NormalizeIdentifier(value.PluginId),
            ImplementationId = NormalizeIdentifier(value.ImplementationId),
            PluginVersion = NormalizeText(value.PluginVersion),
            Engine = DrareriaEngineIds.Normalize(value.Engine),
            ArtifactValidators = Sorted(value.ArtifactValidators),
            CertifiedEnvironments = Sorted(value.CertifiedEnvironments),
            BuilderTestSuiteVersion = NormalizeText(value.BuilderTestSuiteVersion),
            BuilderCertificateHash = NormalizeHash(value.BuilderCertificateHash),
            BuilderIssuer = NormalizeIdentifier(value.BuilderIssuer),
            BuilderKeyId = NormalizeIdentifier(value.BuilderKeyId),
            CertifiedAtUtc = value.CertifiedAtUtc?.ToUniversalTime(),
            CertificationExpiresAtUtc = value.CertificationExpiresAtUtc?.ToUniversalTime(),
            AssetHash = NormalizeHash(value.AssetHash),
            Signature = NormalizeText(value.Signature)
        };
    }

    /// <summary>
    /// The two checks throw different messages: the first covers the registration's own identity
    /// and evidence, the second whether its reliability contract describes this same
    /// implementation.
    /// </summary>
    private static void Validate(DrareriaImplementationRegistration value)
    {
        var contract = value.ReliabilityContract;
        if (value.SchemaVersion != SchemaVersion ||
            string.IsNullOrWhiteSpace(value.CapabilityId) ||
            string.IsNullOrWhiteSpace(value.ActionId) ||
            string.IsNullOrWhiteSpace(value.Engine) ||
            string.IsNullOrWhiteSpace(value.ImplementationId) ||
            string.IsNullOrWhiteSpace(value.ImplementationVersion) ||
            string.IsNullOrWhiteSpace(value.ProtocolVersion) ||
            string.IsNullOrWhiteSpace(value.ValidatorSetVersion) ||
            !IsHash(value.AssetHash) ||
            !IsHash(value.ManifestHash) ||
            !SchemaDigestsValid(value) ||
            !Enum.IsDefined(value.TrustTier) ||
            !Enum.IsDefined(value.AuthorizationStatus) ||
            value.EnvironmentIds.Count == 0 ||
            value.VerifiedAtUtc == default)
        {
            throw new ArgumentException("Implementation registration identity or evidence is invalid.");
        }

        // The contract must match the registration exactly after normalization; for example
        // PluginVersion "1.2" does not match ImplementationVersion "1.2.0", since versions are
        // compared as trimmed text, not by version order.
        if (string.IsNullOrWhiteSpace(contract.ContractId) ||
            string.IsNullOrWhiteSpace(contract.ContractVersion) ||
            contract.CapabilityId != value.CapabilityId ||
            contract.ActionId != value.ActionId ||
            contract.ImplementationId != value.ImplementationId ||
            contract.PluginVersion != value.ImplementationVersion ||
            DrareriaEngineIds.Normalize(contract.Engine) != value.Engine ||
            NormalizeHash(contract.AssetHash) != value.AssetHash ||
            contract.ArtifactValidators.Count == 0)
        {
            throw new ArgumentException("Reliability contract is not bound to the registration.");
        }
    }

    /// <summary>
    /// The listed conditions are all rejected with one exception, so a caller cannot tell which
    /// rule failed.
    /// </summary>
    private static void Validate(EngineEquivalenceCertificate value)
    {
        if (value.SchemaVersion != SchemaVersion ||
            value.Version < 1 ||
            string.IsNullOrWhiteSpace(value.CapabilityId) ||
            string.IsNullOrWhiteSpace(value.ActionId) ||
            !IsHash(value.SourceRegistrationDigest) ||
            !IsHash(value.TargetRegistrationDigest) ||
            string.IsNullOrWhiteSpace(value.SourceImplementationId) ||
            string.IsNullOrWhiteSpace(value.TargetImplementationId) ||
            string.IsNullOrWhiteSpace(value.SourceEngine) ||
            string.IsNullOrWhiteSpace(value.TargetEngine) ||
            value.SourceEngine == value.TargetEngine ||
            !VersionRangeValid(value.SourceVersionRange) ||
            !VersionRangeValid(value.TargetVersionRange) ||
            !SchemaDigestsValid(value) ||
            string.IsNullOrWhiteSpace(value.GoldenSampleSetId) ||
            string.IsNullOrWhiteSpace(value.GoldenSampleSetVersion) ||
            !IsHash(value.GoldenResultHash) ||
            value.EnvironmentIds.Count == 0 ||
            value.ValidatorIds.Count == 0 ||
            string.IsNullOrWhiteSpace(value.ValidatorVersion) ||
            value.IssuedAtUtc == default ||
            value.ExpiresAtUtc <= value.IssuedAtUtc ||
            value.RevokedAtUtc is { } revokedAtUtc && revokedAtUtc < value.IssuedAtUtc ||
            (value.Revoked && value.RevokedAtUtc is null) ||
            (!value.Revoked && (value.RevokedAtUtc is not null || !string.IsNullOrWhiteSpace(value.RevocationReason))) ||
            string.IsNullOrWhiteSpace(value.Issuer) ||
            string.IsNullOrWhiteSpace(value.KeyId))
        {
            throw new ArgumentException("Engine equivalence certificate evidence is invalid.");
        }
    }

    /// <summary>
    /// Both bounds must be present, and the minimum may equal the maximum; for example
    /// "1.0.0".."1.0.0" is valid, "2.0.0".."1.0.0" is not.
    /// </summary>
    private static bool VersionRangeValid(DrareriaImplementationVersionRange value) =>
        !string.IsNullOrWhiteSpace(value.MinimumInclusive) &&
        !string.IsNullOrWhiteSpace(value.MaximumInclusive) &&
        PluginManifestRules.CompareVersions(value.MinimumInclusive, value.MaximumInclusive) <= 0;

    private static bool SchemaDigestsValid(DrareriaImplementationRegistration value) =>
        IsHash(value.InputSchemaDigest) &&
        IsHash(value.OutputSchemaDigest) &&
        IsHash(value.ErrorSchemaDigest) &&
        IsHash(value.SideEffectSchemaDigest);

    private static bool SchemaDigestsValid(EngineEquivalenceCertificate value) =>
        IsHash(value.InputSchemaDigest) &&
        IsHash(value.OutputSchemaDigest) &&
        IsHash(value.ErrorSchemaDigest) &&
        IsHash(value.SideEffectSchemaDigest);

    /// <summary>
    /// Accepts a bare 64-character hex digest or one with a "sha256:" prefix. Input is trimmed and
    /// lowercased first, so " SHA256:ABCD…" (64 hex digits) is accepted; 63 or 65 digits, or any
    /// non-hex character, is rejected.
    /// </summary>
    internal static bool IsHash(string value)
    {
        var normalized = NormalizeHash(value);
        var digest = normalized.StartsWith("sha256:", StringComparison.Ordinal)
            ? normalized[7..]
            : normalized;
        return digest.Length == 64 && digest.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Hashes and identifiers use the same trim-and-lowercase rule; they are separate methods only
    /// by name.
    /// </summary>
    internal static string NormalizeHash(string value) => NormalizeText(value).ToLowerInvariant();
    internal static string NormalizeIdentifier(string value) => NormalizeText(value).ToLowerInvariant();
    /// <summary>
    /// Null is treated as empty, so later blank checks reject it instead of throwing.
    /// </summary>
    internal static string NormalizeText(string value) => (value ?? "").Trim();
    /// <summary>
    /// Null lists become empty. Entries are trimmed, blanks dropped, duplicates removed and the
    /// rest sorted ordinally; for example [" b", "a", "b", ""] becomes ["a", "b"]. Without this,
    /// equal sets in different orders would hash differently.
    /// </summary>
    internal static string[] Sorted(IEnumerable<string> values) =>
        (values ?? [])
        .Select(NormalizeText)
        .Where(item => item.Length > 0)
        .Distinct(StringComparer.Ordinal)
        .OrderBy(item => item, StringComparer.Ordinal)
        .ToArray();

}
