namespace ElnoRa.Core;

/// <summary>
/// Content-addressed proposal evidence. It contains no score, ranking, live selection,
/// or execution authority.
/// </summary>
public sealed record DrareriaCandidateRouteSnapshot
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Empty in drafts; Seal fills this and ContentHash.
    /// </summary>
    public string SnapshotId { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public string DecisionId { get; init; } = "";
    public string RegistrationDigest { get; init; } = "";
    public string CertificateDigest { get; init; } = "";
    public DrareriaCandidateRoute Candidate { get; init; } = new();
    /// <summary>
    /// A default value is rejected when sealing.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; }
}
