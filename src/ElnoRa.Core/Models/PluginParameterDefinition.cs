/*
 * Immutable record describing one action parameter: its key, label, type, whether it is required,
 * its default value and optional constraints. Strings and lists default to empty rather than null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record PluginParameterDefinition
{
    public string Key { get; init; } = "";

    public string Label { get; init; } = "";

    public PluginParameterType Type { get; init; }

    public bool Required { get; init; }

    /// <summary>
    /// Mapped to the JSON property "default" and held as a raw JsonElement, which is null when that
    /// property is absent.
    /// </summary>
    [JsonPropertyName("default")]
    public JsonElement? DefaultValue { get; init; }

    public string Description { get; init; } = "";

    public string ArgumentName { get; init; } = "";

    public PluginBooleanStyle BooleanStyle { get; init; }

    public double? Minimum { get; init; }

    public double? Maximum { get; init; }

    public IReadOnlyList<string> Options { get; init; } = [];

    public IReadOnlyList<string> Extensions { get; init; } = [];
}
