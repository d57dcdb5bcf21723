/*
 * Immutable records that carry a compile request, an intent document plus its run context, and its
 * result: a success flag, an optional normalized document and run snapshot, and validation issues.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record OflEnginePolicy
{
    public int SchemaVersion { get; init; } = 1;
    public int Version { get; init; } = 1;
    public DrareriaEnginePolicyMode Mode { get; init; }
    public string RequiredEngine { get; init; } = "";
    public IReadOnlyList<string> AllowedEngines { get; init; } = Array.Empty<string>();
    public string PreferredEngine { get; init; } = "";

    /// <summary>
    /// On deserialization, JSON properties with no matching member are kept here by name and
    /// written back on serialization, so unknown policy fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record OflCompilationContext
{
    public Guid RunId { get; init; }
    public Guid TaskId { get; init; }
    public Guid? WorkflowId { get; init; }
    public string TriggerSource { get; init; } = "";
    public DateTimeOffset? ScheduledTimeUtc { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string EnterprisePolicyVersion { get; init; } = "";
    public string DevicePolicyVersion { get; init; } = "";
}

public sealed record OflCompileRequest
{
    public OflIntentDocument Document { get; init; } = new();
    public OflCompilationContext Context { get; init; } = new();
}

public sealed record OflValidationIssue
{
    public string Code { get; init; } = "";
    public string Path { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed record OflCompilationResult
{
    public bool Succeeded { get; init; }
    public OflIntentDocument? NormalizedDocument { get; init; }

    public RunIntentSnapshot? RunIntent { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a result with no issues can be enumerated without a null
    /// check.
    /// </summary>
    public IReadOnlyList<OflValidationIssue> Issues { get; init; } = Array.Empty<OflValidationIssue>();
}
