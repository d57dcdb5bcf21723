/*
 * Records that hold a run's evidence in redacted form. The top-level bundle carries one intent
 * record, an optional bound record, lists of decisions, recoveries and receipts, an optional
 * execution plan, and failure fields. The intent record holds identifiers, digests, policy
 * versions and an engine policy record. Every member is init-only, so instances are fixed once
 * built.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record DrareriaRedactedEvidenceBundle
{
    /// <summary>
    /// Defaults to 1 when an initializer leaves it unset.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string BundleId { get; init; } = string.Empty;
    public string ContentHash { get; init; } = string.Empty;
    public Guid RunId { get; init; }
    public DrareriaRedactedIntentEvidence Intent { get; init; } = new();
    /// <summary>
    /// Bound and ExecutionPlan default to null, while Intent defaults to an empty record, so
    /// readers must null-check only these two.
    /// </summary>
    public DrareriaRedactedBoundEvidence? Bound { get; init; }
    /// <summary>
    /// Each list defaults to an empty array, so an unset list enumerates as empty rather than
    /// throwing.
    /// </summary>
    public IReadOnlyList<DrareriaRedactedDecisionEvidence> Decisions { get; init; } = Array.Empty<DrareriaRedactedDecisionEvidence>();
    public IReadOnlyList<DrareriaRedactedRecoveryEvidence> Recoveries { get; init; } = Array.Empty<DrareriaRedactedRecoveryEvidence>();
    public IReadOnlyList<DrareriaRedactedReceiptEvidence> Receipts { get; init; } = Array.Empty<DrareriaRedactedReceiptEvidence>();
    public DrareriaRedactedExecutionPlanEvidence? ExecutionPlan { get; init; }
    /// <summary>
    /// Declared nullable but defaults to an empty string, so it is null only when an initializer
    /// sets null.
    /// </summary>
    public string? FailureCode { get; init; } = string.Empty;
    public string FailureCategory { get; init; } = string.Empty;
    public string FailurePatternId { get; init; } = string.Empty;
    public string FailureFingerprint { get; init; } = string.Empty;
    public string EvidenceEventCode { get; init; } = string.Empty;
    public IReadOnlyList<string> FailureReasonCodes { get; init; } = Array.Empty<string>();
    public DateTimeOffset CreatedAtUtc { get; init; }
}

public sealed record DrareriaRedactedIntentEvidence
{
    public string SnapshotId { get; init; } = string.Empty;
    public string ContentHash { get; init; } = string.Empty;
    public Guid TaskId { get; init; }
    /// <summary>
    /// Only the workflow link is optional; TaskId and RunId fall back to Guid.Empty when unset.
    /// </summary>
    public Guid? WorkflowId { get; init; }
    public string CapabilityId { get; init; } = string.Empty;
    public string ActionId { get; init; } = string.Empty;
    public string ParameterSchemaVersion { get; init; } = string.Empty;
    public string ParameterDigest { get; init; } = string.Empty;
    public string InputDigest { get; init; } = string.Empty;
    public string ConstraintsDigest { get; init; } = string.Empty;
    public string ExpectedOutcome { get; init; } = string.Empty;
    public int RiskLevel { get; init; }
    public DrareriaPublicEnginePolicy EnginePolicy { get; init; } = new();
    public string EnterprisePolicyVersion { get; init; } = string.Empty;
    public string DevicePolicyVersion { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; }
}

public sealed record DrareriaPublicEnginePolicy
{
    /// <summary>
    /// Takes the enum's zero value when unset.
    /// </summary>
    public DrareriaEnginePolicyMode Mode { get; init; }
    public string RequiredEngine { get; init; } = string.Empty;
    public IReadOnlyList<string> AllowedEngines { get; init; } = Array.Empty<string>();
    public string PreferredEngine { get; init; } = string.Empty;
}
