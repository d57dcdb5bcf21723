/*
 * Two immutable records describe a registered implementation and an inclusive version range. Unset
 * string fields default to empty rather than null. The range check relies on
 * DrareriaStageFiveContractBuilder.CompareVersions returning a negative, zero or positive ordering
 * result.
 */
namespace ElnoRa.Core;

public sealed record DrareriaImplementationRegistration
{
    /// <summary>
    /// Defaults to 1 when an initializer omits it.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public string RegistrationId { get; init; } = "";

    public string ContentHash { get; init; } = "";

    public string CapabilityId { get; init; } = "";

    public string ActionId { get; init; } = "";

    public string Engine { get; init; } = "";

    public string ImplementationId { get; init; } = "";

    public string ImplementationVersion { get; init; } = "";

    public string AssetHash { get; init; } = "";

    public string ManifestHash { get; init; } = "";

    public string ProtocolVersion { get; init; } = "";

    public string InputSchemaDigest { get; init; } = "";

    public string OutputSchemaDigest { get; init; } = "";

    public string ErrorSchemaDigest { get; init; } = "";

    public string SideEffectSchemaDigest { get; init; } = "";

    public string ValidatorSetVersion { get; init; } = "";

    public DrareriaImplementationTrustTier TrustTier { get; init; }

    public DrareriaImplementationAuthorizationStatus AuthorizationStatus { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> EnvironmentIds { get; init; } = Array.Empty<string>();

    public ReliabilityContract ReliabilityContract { get; init; } = new();

    public bool Enabled { get; init; }

    public DateTimeOffset VerifiedAtUtc { get; init; }
}

public sealed record DrareriaImplementationVersionRange
{
    public string MinimumInclusive { get; init; } = "";

    public string MaximumInclusive { get; init; } = "";

    /// <summary>
    /// Null, empty or whitespace versions return false before any comparison. Both bounds are
    /// inclusive: a version that compares equal to MinimumInclusive yields 0, which passes the
    /// first test.
    /// </summary>
    public bool Contains(string version) =>
        !string.IsNullOrWhiteSpace(version) &&
        DrareriaStageFiveContractBuilder.CompareVersions(version, MinimumInclusive) >= 0 &&
        DrareriaStageFiveContractBuilder.CompareVersions(version, MaximumInclusive) <= 0;
}
