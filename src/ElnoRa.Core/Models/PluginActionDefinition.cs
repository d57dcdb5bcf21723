/*
 * Immutable record describing one plugin action: its identity, timeout, automation and retry
 * settings, and its parameters. Strings and the parameter list default to empty, and nested
 * records to new instances, rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record PluginActionDefinition
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public string Description { get; init; } = "";

    public int TimeoutSeconds { get; init; }

    public PluginAutomationCapabilities Automation { get; init; } = new();

    public PluginRetrySafety RetrySafety { get; init; } = new();

    public IReadOnlyList<PluginParameterDefinition> Parameters { get; init; } = [];

    /// <summary>
    /// Computed and left out of JSON, so for Name "Resize" and Id "img.resize" it gives "Resize
    /// (img.resize)".
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel => Name + " (" + Id + ")";
}
