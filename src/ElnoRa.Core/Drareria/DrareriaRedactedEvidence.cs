/*
 * Three immutable records hold evidence as strings, identifiers, flags and timestamps, and they
 * have no behavior of their own. The decision record nests a list of admission records, and each
 * admission pairs a route identifier with an admitted flag and its own reason codes. Every
 * property is required and init-only, so an instance must be fully set in its object initializer
 * and cannot change afterwards.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Core;

/// <summary>
/// Record equality compares each property by value, and every property here is a string, a Guid or
/// a DateTimeOffset, so two instances with the same contents compare equal.
/// </summary>
public sealed record DrareriaRedactedBoundEvidence
{
    public required string SnapshotId { get; init; }
    public required string ContentHash { get; init; }
    public required Guid AttemptId { get; init; }
    public required string IntentSnapshotHash { get; init; }
    public required string Engine { get; init; }
    public required string ImplementationId { get; init; }
    public required string ImplementationVersion { get; init; }
    public required string AssetHash { get; init; }
    public required string SignatureStatus { get; init; }
    public required string AuthorizationStatus { get; init; }
    public required string OfficeProduct { get; init; }
    public required string OfficeVersion { get; init; }
    public required string OfficeArchitecture { get; init; }
    public required string IsolationMode { get; init; }
    public required string EnvironmentFingerprintId { get; init; }
    public required string ReliabilityContractId { get; init; }
    public required string ReliabilityContractVersion { get; init; }
    public required string BuilderTestSuiteVersion { get; init; }
    public required string BuilderCertificateHash { get; init; }
    public required string RuleVersion { get; init; }
    public required string ModelVersion { get; init; }
    public required string DecisionId { get; init; }
    public required string ArtifactValidatorVersion { get; init; }
    /// <summary>
    /// Nothing here forces a zero offset, and DateTimeOffset equality compares instants, so the
    /// same moment written with different offsets compares equal.
    /// </summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }
}

/// <summary>
/// Both list properties take part in record equality by reference, so two decisions with equal list
/// contents held in distinct list instances are not equal.
/// </summary>
public sealed record DrareriaRedactedDecisionEvidence
{
    public required string DecisionId { get; init; }
    public required DrareriaControlMode Mode { get; init; }
    public required Guid AttemptId { get; init; }
    public required string IntentHash { get; init; }
    public required string BoundHash { get; init; }
    public required string ModelHash { get; init; }
    public required string ActualRouteId { get; init; }
    public required string RecommendedRouteId { get; init; }
    public required bool RecommendationAvailable { get; init; }
    public required IReadOnlyList<DrareriaRedactedAdmissionEvidence> Admissions { get; init; }
    public required IReadOnlyList<string> ReasonCodes { get; init; }
    public required DateTimeOffset RecordedAtUtc { get; init; }
}

/// <summary>
/// The reason codes here belong to a single route and are kept apart from the decision-level reason
/// codes.
/// </summary>
public sealed record DrareriaRedactedAdmissionEvidence
{
    public required string RouteId { get; init; }
    public required bool Admitted { get; init; }
    public required IReadOnlyList<string> ReasonCodes { get; init; }
}
