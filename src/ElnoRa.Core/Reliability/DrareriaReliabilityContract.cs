/*
 * Describes how a plugin action behaves under retries, cancellation and side effects, along with
 * its certification and signature data. The static validator uses this record to decide whether a
 * caller may isolate bounded input or retry on the same route. AllowsSameRouteRetry first requires
 * AllowsBoundedInputIsolation to pass, then adds its own stricter conditions. Both checks return
 * false for a null contract.
 */
namespace ElnoRa.Core;

public sealed record ReliabilityContract
{
    public string ContractId { get; init; } = "";
    public string ContractVersion { get; init; } = "";
    public string CapabilityId { get; init; } = "";
    public string ActionId { get; init; } = "";
    public string PluginId { get; init; } = "";
    public string ImplementationId { get; init; } = "";
    public string PluginVersion { get; init; } = "";
    public string Engine { get; init; } = "";

    public bool Idempotent { get; init; }
    public bool RetrySafe { get; init; }
    /// <summary>
    /// The validator accepts only 0 or 1 here, and same-route retry with requireReadOnly accepts
    /// only 0.
    /// </summary>
    public int SideEffectLevel { get; init; }
    public bool SupportsCancellation { get; init; }
    public bool SupportsCheckpoint { get; init; }
    public bool SupportsBatchSplit { get; init; }

    public IReadOnlyList<string> ArtifactValidators { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CertifiedEnvironments { get; init; } = Array.Empty<string>();
    public int MinimumTimeoutSeconds { get; init; }

    public string BuilderTestSuiteVersion { get; init; } = "";
    public string BuilderCertificateHash { get; init; } = "";
    public string BuilderIssuer { get; init; } = "";
    public string BuilderKeyId { get; init; } = "";
    public DateTimeOffset? CertifiedAtUtc { get; init; }
    public DateTimeOffset? CertificationExpiresAtUtc { get; init; }
    public bool CertificationRevoked { get; init; }

    public string AssetHash { get; init; } = "";
    public string Signature { get; init; } = "";
}

public static class DrareriaReliabilityContractValidator
{
    /// <summary>
    /// Example: a contract with RetrySafe and Idempotent both true and SideEffectLevel 1 passes
    /// when requireReadOnly is false, but fails when it is true.
    /// </summary>
    public static bool AllowsSameRouteRetry(
        ReliabilityContract? contract,
        string engine,
        string implementationDigest,
        bool requireReadOnly)
    {
        if (!AllowsBoundedInputIsolation(contract, engine, implementationDigest))
        {
            return false;
        }

        // The isolation check has already rejected a null contract, so the null-forgiving operator
        // cannot see null here.
        return contract!.RetrySafe
            && contract.Idempotent
            && (!requireReadOnly || contract.SideEffectLevel == 0);
    }

    public static bool AllowsBoundedInputIsolation(
        ReliabilityContract? contract,
        string engine,
        string implementationDigest)
    {
        if (contract is null)
        {
            return false;
        }

        // Engines match only after both pass through DrareriaEngineIds.Normalize and compare
        // ordinally. AssetHash matches the digest ignoring case, so "AB12" equals "ab12". A blank
        // AssetHash fails even when the digest is also blank.
        return !string.IsNullOrWhiteSpace(contract.ContractId)
            && !string.IsNullOrWhiteSpace(contract.ContractVersion)
            && !string.IsNullOrWhiteSpace(contract.CapabilityId)
            && !string.IsNullOrWhiteSpace(contract.ActionId)
            && !string.IsNullOrWhiteSpace(contract.ImplementationId)
            && string.Equals(
                DrareriaEngineIds.Normalize(contract.Engine),
                DrareriaEngineIds.Normalize(engine),
                StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(contract.AssetHash)
            && string.Equals(contract.AssetHash, implementationDigest, StringComparison.OrdinalIgnoreCase)
            && contract.SideEffectLevel >= 0
            && contract.SideEffectLevel <= 1
            && contract.SupportsCancellation
            && contract.ArtifactValidators.Count > 0;
    }
}
