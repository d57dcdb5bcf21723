/*
 * Immutable record of a stage-five execution plan: whether execution is permitted, a code with
 * reason codes, a set of digests, and the snapshots, grant, candidate, model and decision they
 * relate to, all set through object initializers.
 */
using System.Text.Json;

namespace ElnoRa.Core;

public sealed record DrareriaStageFiveExecutionPlan
{
    /// <summary>
    /// An initializer that omits this leaves it at 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string PlanId { get; init; } = "";
    public string ContentHash { get; init; } = "";
    /// <summary>
    /// Left unset, this is false.
    /// </summary>
    public bool ExecutionPermitted { get; init; }
    public string Code { get; init; } = "";
    /// <summary>
    /// The empty-array default lets callers enumerate without a null check. Generated record
    /// equality compares this list by reference, not by its elements.
    /// </summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } =
        Array.Empty<string>();
    public string RollbackBoundSnapshotHash { get; init; } = "";
    public BoundRunSnapshot RollbackBound { get; init; } = new();
    public string SourceRegistrationDigest { get; init; } = "";
    public string TargetRegistrationDigest { get; init; } = "";
    public string EquivalenceCertificateDigest { get; init; } = "";
    public string PolicyScopeGrantDigest { get; init; } = "";
    /// <summary>
    /// The null! default only silences nullable warnings, so this stays null unless an initializer
    /// sets it.
    /// </summary>
    public DrareriaStageFivePolicyScopeGrant PolicyScopeGrant { get; init; } = null!;
    public string RecoveryPointProofDigest { get; init; } = "";
    public string CertificateTrustedKeyDigest { get; init; } = "";
    public string BuilderTrustedKeyDigest { get; init; } = "";
    public string PolicyScopeTrustedKeyDigest { get; init; } = "";
    public DrareriaCandidateRoute Candidate { get; init; } = new();
    public DrareriaModelSnapshot Model { get; init; } = new();
    public DrareriaDecisionRecord Decision { get; init; } = new();
    /// <summary>
    /// Like PolicyScopeGrant, this is null unless an initializer assigns it.
    /// </summary>
    public BoundRunSnapshot ExecutableBound { get; init; } = null!;
}
