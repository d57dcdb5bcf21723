/*
 * Two small JSON records, each with a required boolean flag. Every property is required, so
 * deserialization fails when a key is absent, and init-only setters fix the values once built.
 */
using System.Text.Json.Serialization;

namespace BrisaLia.Client.Domain;

public sealed record DependencySpec
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("required")]
    public required bool Required { get; init; }

    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }
}

public sealed record LicenseSpec
{
    [JsonPropertyName("required")]
    public required bool Required { get; init; }

    [JsonPropertyName("provider")]
    public required string Provider { get; init; }
}
