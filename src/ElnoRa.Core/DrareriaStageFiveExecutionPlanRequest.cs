namespace ElnoRa.Core;

/// <summary>
/// The signed facts supplied by an adapter preflight that is outside
/// Drareria. Candidate hashes and registration identity are resolved by
/// ElnoRa against application-owned requests; signature, protocol,
/// schema and reliability-contract truth are explicit but untrusted
/// inputs, never symmetric HMAC trust.
/// </summary>
public sealed record DrareriaStageFiveRuntimeFacts
{
    /// <summary>
    /// A preflight that omits a field gets these defaults. Paths and resources start out available,
    /// while recovery, compensation, retry and upstream commit start out false.
    /// </summary>
    public string CurrentEnvironmentId { get; init; } = "";
    public string ScenarioId { get; init; } = "";
    public string ObservedAssetHash { get; init; } = "";
    public string ObservedManifestHash { get; init; } = "";
    // Null is an explicit fail-closed fact, never an alias for the
    // anchor or snapshot environment. The resolver never falls back to
    // BoundRunSnapshot.EnvironmentFingerprint.
    public EnvironmentFingerprint? TargetEnvironmentFingerprint { get; init; }
    public DateTimeOffset EvaluatedAtUtc { get; init; }
    public bool PathsWithinBoundary { get; init; } = true;
    public bool ResourcesAvailable { get; init; } = true;
    public bool RecoveryPointAvailable { get; init; }
    public bool CompensationAvailable { get; init; }
    public bool RequestsAutomaticRetry { get; init; }
    public bool UpstreamArtifactsCommitted { get; init; }
    /// <summary>
    /// The resolver copies these costs unchanged onto the candidate route. The defaults are
    /// conflict 1, recovery 100, deviation 100 and uncertainty 1.
    /// </summary>
    public double ResourceConflictCost { get; init; } = 1;
    public double RecoveryCost { get; init; } = 100;
    public double PreferredDeviationCost { get; init; } = 100;
    public double BaseUncertaintyCost { get; init; } = 1;
}

public sealed record DrareriaStageFiveExecutionPlanRequest
{
    public RunIntentSnapshot Intent { get; init; } = new();
    public BoundRunSnapshot ProvisionalBound { get; init; } = new();
    public DrareriaImplementationRegistration SourceRegistration { get; init; } =
        new();
    public DrareriaImplementationRegistration TargetRegistration { get; init; } =
        new();
    public EngineEquivalenceCertificate? EquivalenceCertificate { get; init; }
    public DrareriaTrustedEs256PublicKey? CertificateTrustedKey { get; init; }
    public DrareriaTrustedEs256PublicKey? BuilderTrustedKey { get; init; }
    public DrareriaStageFivePolicyScopeGrant PolicyScopeGrant { get; init; } = null!;
    public DrareriaTrustedEs256PublicKey? PolicyScopeTrustedKey { get; init; }
    public DrareriaStageFiveRuntimeFacts RuntimeFacts { get; init; } = new();
    public DrareriaModelSnapshot Model { get; init; } = new();
    public string ActualRouteId { get; init; } = "";
    public DrareriaControlMode RouteMode { get; init; }
    public bool ShadowEnabled { get; init; }
    public bool ControlledEnabled { get; init; }
    /// <summary>
    /// The cross-engine kill switch defaults to engaged, so a request that never sets it starts
    /// with that switch on.
    /// </summary>
    public bool CrossEngineKillSwitchEngaged { get; init; } = true;
    public bool GlobalKillSwitchEngaged { get; init; }
    public bool R2Enabled { get; init; }
    /// <summary>
    /// With the default of 100, the minimum holds until a caller supplies a different threshold.
    /// </summary>
    public int MinimumShadowObservations { get; init; } = 100;
    public int SuccessfulShadowObservations { get; init; }
    public bool LicenseAuthorized { get; init; }
    public bool LiveEvidenceReverified { get; init; }
    public DrareriaStageFiveRecoveryPointProof? RecoveryPointProof { get; init; }
    public string RecoveryPointRoot { get; init; } = "";
    public DateTimeOffset RecordedAtUtc { get; init; }
}
