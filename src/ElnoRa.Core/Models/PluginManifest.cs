namespace ElnoRa.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Schema v2.0 plugin manifest. v1.x manifests are rejected by the parser;
/// there is deliberately no compatibility shim so a v1.0 plugin never silently runs.
/// </summary>
public sealed record PluginManifest
{
    public string SchemaVersion { get; init; } = "1.0";
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Description { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Category { get; init; } = "";
    /// <summary>"executable" | "dotnet" | "any".</summary>
    public string Runtime { get; init; } = "executable";
    /// <summary>"none" | "stdin" | "env" — optional block.</summary>
    public string SecretTransport { get; init; } = "none";
    /// <summary>
    /// Empty by default, so a manifest that omits it carries no entry point.
    /// </summary>
    public string EntryPoint { get; init; } = "";
    /// <summary>x64 | x86 | arm64 | any.</summary>
    public string Architecture { get; init; } = "any";
    public string MinimumHostVersion { get; init; } = "2.0.0";
    /// <summary>
    /// Defaults to 3600 seconds, one hour.
    /// </summary>
    public int TimeoutSeconds { get; init; } = 3600;
    public bool RequiresAdmin { get; init; }
    /// <summary>
    /// When these blocks are absent from the JSON, the initializers leave empty objects rather than
    /// null.
    /// </summary>
    public PluginPermissions Permissions { get; init; } = new();
    public PluginAutomationCapabilities Automation { get; init; } = new();
    public PluginRetrySafety RetrySafety { get; init; } = new();
    /// <summary>
    /// A manifest without parameters gets an empty list.
    /// </summary>
    public IReadOnlyList<PluginParameterDefinition> Parameters { get; init; } = [];

    /// <summary>
    /// Registered plugin actions. Omitted (not written as <c>[]</c>) when absent, so an ordinary
    /// v2.0 manifest written back out round-trips without gaining a key it never had.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PluginActionDefinition> Actions { get; init; }
}
