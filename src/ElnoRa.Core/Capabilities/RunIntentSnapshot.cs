namespace ElnoRa.Core;

/// <summary>Immutable proof of the requested run before authorization.</summary>
public sealed record RunIntentSnapshot
{
    /// <summary>Schema version.</summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>Content-addressed identifier.</summary>
    public string SnapshotId { get; init; } = "";
    /// <summary>SHA-256 of the canonical snapshot with this field empty.</summary>
    public string ContentHash { get; init; } = "";
    /// <summary>Immutable run identifier allocated by the plan.</summary>
    public Guid RunId { get; init; }
    /// <summary>Task identifier.</summary>
    public Guid TaskId { get; init; }
    /// <summary>Workflow identifier, when present.</summary>
    public Guid? WorkflowId { get; init; }
    /// <summary>Normalized trigger source.</summary>
    public string TriggerSource { get; init; } = "";
    /// <summary>Canonical scheduled instant, when present.</summary>
    public DateTimeOffset? ScheduledTimeUtc { get; init; }
    /// <summary>Capability identifier.</summary>
    public string CapabilityId { get; init; } = "";
    /// <summary>Action identifier.</summary>
    public string ActionId { get; init; } = "";
    /// <summary>Typed parameter schema version.</summary>
    public string ParameterSchemaVersion { get; init; } = "";
    /// <summary>Canonical parameter digest.</summary>
    public string ParameterDigest { get; init; } = "";
    /// <summary>Engine policy under which the action was compiled.</summary>
    public ExecutionEnginePolicy EnginePolicy { get; init; } = new();
    /// <summary>Aggregate digest of declared inputs.</summary>
    public string InputDigest { get; init; } = "";
    /// <summary>Expected action outcome identifier.</summary>
    public string ExpectedOutcome { get; init; } = "";
    /// <summary>Canonical schedule constraints digest.</summary>
    public string ConstraintsDigest { get; init; } = "";
    /// <summary>Task risk level as a numeric value.</summary>
    public int RiskLevel { get; init; }
    /// <summary>Enterprise policy version, when policy is enforced.</summary>
    public string EnterprisePolicyVersion { get; init; } = "";
    /// <summary>Device policy binding.</summary>
    public string DevicePolicyVersion { get; init; } = "";
    /// <summary>Sorted upstream receipt identifiers.</summary>
    public IReadOnlyList<string> UpstreamArtifactReceiptIds { get; init; } = Array.Empty<string>();
    /// <summary>Plan creation timestamp.</summary>
    public DateTimeOffset CreatedAtUtc { get; init; }
}
