/*
 * Two init-only records: one gathers a route decision's inputs (mode, run snapshots, model,
 * candidate routes and the route actually taken), the other holds a decision's result with input
 * hashes, admissions, scores and reason codes. Collections default to empty arrays and snapshots
 * to new instances, so unset members are never null.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Core;

public sealed record DrareriaRouteDecisionInput
{
    /// <summary>
    /// Defaults to Shadow when an initializer leaves Mode out.
    /// </summary>
    public DrareriaControlMode Mode { get; init; } = DrareriaControlMode.Shadow;
    public RunIntentSnapshot Intent { get; init; } = new();
    public BoundRunSnapshot Bound { get; init; } = new();
    public DrareriaModelSnapshot Model { get; init; } = new();
    public IReadOnlyList<DrareriaCandidateRoute> Candidates { get; init; } = Array.Empty<DrareriaCandidateRoute>();
    public string ActualRouteId { get; init; } = "";
    /// <summary>
    /// Stamped with the current UTC time when the input is constructed, unless an initializer
    /// overrides it.
    /// </summary>
    public DateTimeOffset RecordedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record DrareriaDecisionRecord
{
    public string DecisionId { get; init; } = "";
    /// <summary>
    /// Carries the algorithm's current schema version unless set explicitly.
    /// </summary>
    public int SchemaVersion { get; init; } = DrareriaRouteDecisionAlgorithm.SchemaVersion;
    public DrareriaControlMode Mode { get; init; }
    public Guid RunId { get; init; }
    public Guid AttemptId { get; init; }
    public string IntentHash { get; init; } = "";
    public string BoundHash { get; init; } = "";
    public string ModelHash { get; init; } = "";
    public string ActualRouteId { get; init; } = "";
    public string RecommendedRouteId { get; init; } = "";
    /// <summary>
    /// Defaults to false, alongside an empty RecommendedRouteId.
    /// </summary>
    public bool RecommendationAvailable { get; init; }
    public BoundRunSnapshot Bound { get; init; } = new();
    public DrareriaModelSnapshot Model { get; init; } = new();
    public IReadOnlyList<DrareriaCandidateRoute> Candidates { get; init; } = Array.Empty<DrareriaCandidateRoute>();
    public IReadOnlyList<DrareriaAdmissionResult> Admissions { get; init; } = Array.Empty<DrareriaAdmissionResult>();
    public IReadOnlyList<DrareriaRouteScore> Scores { get; init; } = Array.Empty<DrareriaRouteScore>();
    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Unlike the input's timestamp, this has no default and stays default(DateTimeOffset) unless
    /// set.
    /// </summary>
    public DateTimeOffset RecordedAtUtc { get; init; }
}
