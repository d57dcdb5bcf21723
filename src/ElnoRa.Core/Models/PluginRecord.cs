namespace ElnoRa.Core;

using System.Text.Json.Serialization;

/// <summary>
/// <c>INSTALLED_PLUGINS</c> row plus its manifest.
/// </summary>
public sealed record PluginRecord
{
    public string Id { get; init; } = "";
    public string Version { get; init; } = "";
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Category { get; init; } = "";
    public string InstallPath { get; init; } = "";
    public string ManifestHash { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public PluginSourceType SourceType { get; init; } = PluginSourceType.Custom;
    /// <summary>
    /// A new record starts enabled, with validation Unknown until checked.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public PluginValidationStatus ValidationStatus { get; init; } = PluginValidationStatus.Unknown;
    public string ValidationMessage { get; init; } = "";
    /// <summary>
    /// Both timestamps default to object creation time; values read from storage replace them.
    /// </summary>
    public DateTimeOffset InstalledAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public PluginManifest Manifest { get; init; } = new();

    /// <summary>Number of TASK_CONFIG rows currently referencing this plugin.</summary>
    public int ReferencingTaskCount { get; init; }

    /// <summary>Label for a task "specific plugin" combo: <c>Name (Id, vVersion, Enabled|Disabled)</c>.</summary>
    [JsonIgnore]
    public string DisplayLabel => $"{Name} ({Id}, v{Version}, {(IsEnabled ? "Enabled" : "Disabled")})";

    /// <summary>Source badge text for the Plugins UI.</summary>
    [JsonIgnore]
    public string SourceLabel => SourceType switch
    {
        PluginSourceType.Official => "Official",
        PluginSourceType.Custom => "Custom (unsigned)",
        _ => "Local EXE (unsigned)",
    };
}
