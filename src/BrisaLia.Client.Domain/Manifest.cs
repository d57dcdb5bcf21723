/*
 * Holds the JSON sections for application, runtime, product, client requirement and COM add-in
 * details as immutable records. Every property is required, so System.Text.Json throws when a key
 * is missing, and init-only setters keep each record unchanged after it is built. As records,
 * instances compare by value, member by member.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrisaLia.Client.Domain;

public sealed record ApplicationInfo
{
    [JsonPropertyName("entry_component_id")]
    public required string EntryComponentId { get; init; }

    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, not by its items. Two ApplicationInfo
    /// values whose argument lists are built separately with the same items are therefore not
    /// equal.
    /// </summary>
    [JsonPropertyName("arguments")]
    public required IReadOnlyList<string> Arguments { get; init; }
}

public sealed record RuntimeInfo
{
    [JsonPropertyName("x86_component_id")]
    public required string X86ComponentId { get; init; }

    [JsonPropertyName("x64_component_id")]
    public required string X64ComponentId { get; init; }

    [JsonPropertyName("backend_component_id")]
    public required string BackendComponentId { get; init; }

    [JsonPropertyName("config_component_id")]
    public required string ConfigComponentId { get; init; }
}

public sealed record ProductInfo
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }

    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("publisher")]
    public required string Publisher { get; init; }
}

public sealed record ClientRequirement
{
    [JsonPropertyName("minimum_version")]
    public required string MinimumVersion { get; init; }

    [JsonPropertyName("channel")]
    public required string Channel { get; init; }
}

public sealed record ComAddinInfo
{
    [JsonPropertyName("progid")]
    public required string ProgId { get; init; }

    [JsonPropertyName("clsid")]
    public required string ClassId { get; init; }

    [JsonPropertyName("friendly_name")]
    public required string FriendlyName { get; init; }

    [JsonPropertyName("description")]
    public required string Description { get; init; }

    /// <summary>
    /// Stored as a plain int with no range check, so any integer in the JSON is accepted here.
    /// </summary>
    [JsonPropertyName("load_behavior")]
    public required int LoadBehavior { get; init; }
}
