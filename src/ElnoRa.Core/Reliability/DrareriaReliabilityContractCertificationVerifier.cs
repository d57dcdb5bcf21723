namespace ElnoRa.Core;

/// <summary>
/// Verifies the builder certification of a reliability contract: it is the contract of the sealed
/// registration, certified for the environment, within its certification window, not revoked,
/// and signed by the application-owned builder key. Fail-closed: any finding denies.
/// </summary>
public static class DrareriaReliabilityContractCertificationVerifier
{
    public static DrareriaReliabilityCertificationResult Verify(
        ReliabilityContract contract,
        DrareriaImplementationRegistration registration,
        string environmentId,
        DateTimeOffset evaluatedAtUtc,
        DrareriaTrustedEs256PublicKey trustedKey)
    {
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(registration);
        ArgumentNullException.ThrowIfNull(trustedKey);

        var reasons = new List<string>();
        if (!DrareriaStageFiveContractBuilder.Verify(registration))
            return Result(contract, [DrareriaStageFiveVerificationCodes.RegistrationInvalid]);
        var canonical = DrareriaStageFiveContractBuilder.CanonicalUnsignedReliabilityContract(contract);
        Add(canonical != DrareriaStageFiveContractBuilder.CanonicalUnsignedReliabilityContract(registration.ReliabilityContract) ||
            DrareriaStageFiveContractBuilder.NormalizeText(contract.Signature) !=
                DrareriaStageFiveContractBuilder.NormalizeText(registration.ReliabilityContract.Signature) ||
            !DrareriaStageFiveContractBuilder.IsHash(contract.BuilderCertificateHash) ||
            string.IsNullOrWhiteSpace(contract.BuilderTestSuiteVersion),
            DrareriaStageFiveVerificationCodes.IdentityMismatch);
        var environment = DrareriaStageFiveContractBuilder.NormalizeText(environmentId);
        Add(environment.Length == 0 ||
            !contract.CertifiedEnvironments.Select(DrareriaStageFiveContractBuilder.NormalizeText).Contains(environment, StringComparer.Ordinal),
            DrareriaStageFiveVerificationCodes.EnvironmentOutsideScope);
        var time = evaluatedAtUtc.ToUniversalTime();
        Add(time == default || contract.CertifiedAtUtc is not { } certifiedAt || time < certifiedAt,
            DrareriaStageFiveVerificationCodes.NotYetValid);
        Add(contract.CertificationExpiresAtUtc is not { } expiresAt || time >= expiresAt,
            DrareriaStageFiveVerificationCodes.Expired);
        Add(contract.CertificationRevoked, DrareriaStageFiveVerificationCodes.Revoked);
        DrareriaEs256Signature.Verify(canonical, contract.Signature, contract.BuilderIssuer, contract.BuilderKeyId, trustedKey, reasons);
        return Result(contract, reasons);

        void Add(bool condition, string code)
        {
            if (condition) reasons.Add(code);
        }
    }

    private static DrareriaReliabilityCertificationResult Result(ReliabilityContract contract, IReadOnlyCollection<string> reasons) => new()
    {
        Succeeded = reasons.Count == 0,
        ContractId = contract.ContractId,
        ReasonCodes = reasons.Count == 0
            ? [DrareriaStageFiveVerificationCodes.Succeeded]
            : reasons.Distinct(StringComparer.Ordinal).ToArray()
    };
}
