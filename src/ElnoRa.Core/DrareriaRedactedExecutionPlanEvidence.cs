/*
 * Holds identifiers, digests and a permission flag for one execution plan as an immutable record;
 * every string defaults to empty and the reason list to an empty array, so none is null unless set
 * so.
 */
namespace ElnoRa.Core;

public sealed record DrareriaRedactedExecutionPlanEvidence
{
    public string PlanId { get; init; } = "";

    public string ContentHash { get; init; } = "";

    /// <summary>
    /// Defaults to false, so an instance built without setting it does not permit execution.
    /// </summary>
    public bool ExecutionPermitted { get; init; }

    public string Code { get; init; } = "";

    public string RollbackBoundSnapshotHash { get; init; } = "";

    public string SourceRegistrationDigest { get; init; } = "";

    public string TargetRegistrationDigest { get; init; } = "";

    public string EquivalenceCertificateDigest { get; init; } = "";

    public string PolicyScopeGrantDigest { get; init; } = "";

    public string RecoveryPointProofDigest { get; init; } = "";

    public string CertificateTrustedKeyDigest { get; init; } = "";

    public string BuilderTrustedKeyDigest { get; init; } = "";

    public string PolicyScopeTrustedKeyDigest { get; init; } = "";

    public string CandidateRouteId { get; init; } = "";

    public string CandidateEngine { get; init; } = "";

    public string DecisionId { get; init; } = "";

    public string ExecutableBoundHash { get; init; } = "";

    /// <summary>
    /// Record equality compares this list by reference, so equal codes in different arrays make
    /// instances unequal.
    /// </summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
}
