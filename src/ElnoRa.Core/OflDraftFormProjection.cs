namespace ElnoRa.Core;

/// <summary>
/// Holds each draft field as a string except EngineMode; a new instance starts with SchemaVersion,
/// both engine policy versions and RiskLevel at "1", EngineMode at Required, and every other field
/// empty.
/// </summary>
public sealed record OflDraftFormState
{
    public string SchemaVersion { get; init; } = "1";

    public string CapabilityId { get; init; } = "";

    public string ActionId { get; init; } = "";

    public string ParameterSchemaVersion { get; init; } = "";

    public string ParameterDigest { get; init; } = "";

    public string EnginePolicySchemaVersion { get; init; } = "1";

    public string EnginePolicyVersion { get; init; } = "1";

    public DrareriaEnginePolicyMode EngineMode { get; init; } = DrareriaEnginePolicyMode.Required;

    public string RequiredEngine { get; init; } = "";

    public string AllowedEngines { get; init; } = "";

    public string PreferredEngine { get; init; } = "";

    public string InputDigest { get; init; } = "";

    public string ExpectedOutcome { get; init; } = "";

    public string ConstraintsDigest { get; init; } = "";

    public string RiskLevel { get; init; } = "1";

    public string UpstreamArtifactReceiptIds { get; init; } = "";
}

public sealed record OflDraftFormProjectionResult
{
    public bool Succeeded { get; init; }

    public OflDraftFormState Form { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can iterate the issues without a null check when none
    /// were set.
    /// </summary>
    public IReadOnlyList<OflValidationIssue> Issues { get; init; } =
        Array.Empty<OflValidationIssue>();
}

public sealed record OflDraftFormCompilationResult
{
    public bool Succeeded { get; init; }

    public OflIntentDocument Document { get; init; }

    /// <summary>
    /// Like the projection result, starts as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<OflValidationIssue> Issues { get; init; } =
        Array.Empty<OflValidationIssue>();
}

/// <summary>
/// All three values default to empty strings rather than null.
/// </summary>
public sealed record OflDraftDifference
{
    public string Path { get; init; } = "";

    public string TemplateValue { get; init; } = "";

    public string DraftValue { get; init; } = "";
}

public sealed record OflCatalogEntry
{
    public Guid TaskId { get; init; }

    public string TaskName { get; init; } = "";

    public string CapabilityId { get; init; } = "";

    public string ActionId { get; init; } = "";

    /// <summary>
    /// Computed on every read and left out of JSON output; TaskName "Build" with ActionId "run"
    /// gives "Build · run".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => TaskName + " · " + ActionId;
}
