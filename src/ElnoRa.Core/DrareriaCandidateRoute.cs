/*
 * Describes one candidate route as immutable data: identity strings, the yes/no outcome of each
 * individual check, an integer risk level and several cost figures, with no logic of its own.
 * Because it is a record with init-only members, a changed version is made as a copy with a with
 * expression.
 */
namespace ElnoRa.Core;

public sealed record DrareriaCandidateRoute
{
    /// <summary>
    /// String members default to empty rather than null.
    /// </summary>
    public string RouteId { get; init; } = "";
    public int Version { get; init; } = 1;
    public string CapabilityId { get; init; } = "";
    public string ActionId { get; init; } = "";
    public string Engine { get; init; } = "";
    public string ImplementationId { get; init; } = "";
    public string ImplementationVersion { get; init; } = "";
    public string AssetHash { get; init; } = "";
    public bool ProtocolCompatible { get; init; }
    public bool SchemaCompatible { get; init; }
    public bool Registered { get; init; }
    public bool AssetHashValid { get; init; }
    public bool SignatureValid { get; init; }
    public bool Authorized { get; init; }
    public bool EnvironmentCompatible { get; init; }
    public bool IsCrossEngineRoute { get; init; }
    public bool EquivalenceCertificateValid { get; init; }
    public bool PathsWithinBoundary { get; init; }
    public bool ResourcesAvailable { get; init; }
    public int RiskLevel { get; init; }
    public bool RecoveryPointAvailable { get; init; }
    public bool CompensationAvailable { get; init; }
    public bool RequestsAutomaticRetry { get; init; }
    public bool RetrySafe { get; init; }
    public bool UpstreamArtifactsCommitted { get; init; }
    /// <summary>
    /// Defaults to true, so a route that leaves it unset reads as requiring a reliability contract,
    /// while ReliabilityContractValid defaults to false.
    /// </summary>
    public bool ReliabilityContractRequired { get; init; } = true;
    public bool ReliabilityContractValid { get; init; }
    /// <summary>
    /// Starts at 1.0, unlike the other cost figures, which default to 0.
    /// </summary>
    public double FailureImpact { get; init; } = 1.0;
    public double ResourceConflictCost { get; init; }
    public double RecoveryCost { get; init; }
    public double PreferredDeviationCost { get; init; }
    public double BaseUncertaintyCost { get; init; }
}
