using System.Text.Json.Serialization;

namespace BrisaLia.Client.Domain;

public sealed record UpdateSpec
{
    [JsonPropertyName("enabled")] public required bool Enabled { get; init; }
    [JsonPropertyName("channel")] public required string Channel { get; init; }
    /// <summary>
    /// Optional and may be null or absent. Enabled and Channel are required.
    /// </summary>
    [JsonPropertyName("catalog_url")] public string? CatalogUrl { get; init; }
}
