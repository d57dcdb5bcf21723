namespace ElnoRa.Core;

/// <summary>
/// Verifies that a signed engine-equivalence certificate binds exactly the source and target
/// registrations, their schemas and validator set, holds for the environment and scenario at the
/// evaluation time, and is signed by the application-owned key. Fail-closed: any finding denies.
/// </summary>
public static class DrareriaEngineEquivalenceVerifier
{
    public static DrareriaEquivalenceVerificationResult Verify(
        EngineEquivalenceCertificate certificate,
        DrareriaImplementationRegistration source,
        DrareriaImplementationRegistration target,
        DrareriaEquivalenceVerificationContext context,
        DrareriaTrustedEs256PublicKey trustedKey)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(trustedKey);

        var reasons = new List<string>();
        if (!DrareriaStageFiveContractBuilder.VerifySeal(certificate))
            return Result(certificate, [DrareriaStageFiveVerificationCodes.CertificateSealInvalid]);
        if (!DrareriaStageFiveContractBuilder.Verify(source) || !DrareriaStageFiveContractBuilder.Verify(target))
            return Result(certificate, [DrareriaStageFiveVerificationCodes.RegistrationInvalid]);

        Add(certificate.CapabilityId != source.CapabilityId || certificate.CapabilityId != target.CapabilityId ||
            certificate.ActionId != source.ActionId || certificate.ActionId != target.ActionId ||
            certificate.SourceImplementationId != source.ImplementationId ||
            certificate.TargetImplementationId != target.ImplementationId,
            DrareriaStageFiveVerificationCodes.IdentityMismatch);
        Add(certificate.SourceRegistrationDigest != source.ContentHash ||
            certificate.TargetRegistrationDigest != target.ContentHash ||
            certificate.SourceEngine != source.Engine || certificate.TargetEngine != target.Engine,
            DrareriaStageFiveVerificationCodes.DirectionMismatch);
        Add(!InRange(source.ImplementationVersion, certificate.SourceVersionRange) ||
            !InRange(target.ImplementationVersion, certificate.TargetVersionRange),
            DrareriaStageFiveVerificationCodes.VersionOutsideRange);
        Add(!SameSchemas(certificate, source) || !SameSchemas(certificate, target),
            DrareriaStageFiveVerificationCodes.SchemaMismatch);
        Add(certificate.ValidatorVersion != source.ValidatorSetVersion ||
            certificate.ValidatorVersion != target.ValidatorSetVersion,
            DrareriaStageFiveVerificationCodes.ValidatorMismatch);
        var environment = DrareriaStageFiveContractBuilder.NormalizeText(context.EnvironmentId);
        Add(environment.Length == 0 || !certificate.EnvironmentIds.Contains(environment, StringComparer.Ordinal) ||
            !source.EnvironmentIds.Contains(environment, StringComparer.Ordinal) ||
            !target.EnvironmentIds.Contains(environment, StringComparer.Ordinal),
            DrareriaStageFiveVerificationCodes.EnvironmentOutsideScope);
        var scenario = DrareriaStageFiveContractBuilder.NormalizeText(context.ScenarioId);
        Add(scenario.Length > 0 && certificate.ForbiddenScenarios.Contains(scenario, StringComparer.Ordinal),
            DrareriaStageFiveVerificationCodes.ScenarioForbidden);
        var time = context.EvaluatedAtUtc.ToUniversalTime();
        Add(time == default || time < certificate.IssuedAtUtc, DrareriaStageFiveVerificationCodes.NotYetValid);
        Add(time >= certificate.ExpiresAtUtc, DrareriaStageFiveVerificationCodes.Expired);
        Add(certificate.Revoked, DrareriaStageFiveVerificationCodes.Revoked);
        DrareriaEs256Signature.Verify(
            DrareriaStageFiveContractBuilder.CanonicalUnsignedCertificate(certificate),
            certificate.Signature, certificate.Issuer, certificate.KeyId, trustedKey, reasons);
        return Result(certificate, reasons);

        void Add(bool condition, string code)
        {
            if (condition) reasons.Add(code);
        }
    }

    private static bool InRange(string version, DrareriaImplementationVersionRange range) =>
        PluginManifestRules.CompareVersions(version, range.MinimumInclusive) >= 0 &&
        PluginManifestRules.CompareVersions(version, range.MaximumInclusive) <= 0;

    private static bool SameSchemas(EngineEquivalenceCertificate certificate, DrareriaImplementationRegistration registration) =>
        certificate.InputSchemaDigest == registration.InputSchemaDigest &&
        certificate.OutputSchemaDigest == registration.OutputSchemaDigest &&
        certificate.ErrorSchemaDigest == registration.ErrorSchemaDigest &&
        certificate.SideEffectSchemaDigest == registration.SideEffectSchemaDigest;

    private static DrareriaEquivalenceVerificationResult Result(EngineEquivalenceCertificate certificate, IReadOnlyCollection<string> reasons) => new()
    {
        Succeeded = reasons.Count == 0,
        CertificateId = certificate.CertificateId,
        CertificateDigest = certificate.ContentHash,
        ReasonCodes = reasons.Count == 0
            ? [DrareriaStageFiveVerificationCodes.Succeeded]
            : reasons.Distinct(StringComparer.Ordinal).ToArray()
    };
}
