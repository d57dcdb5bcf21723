/*
 * Maps one component entry from snake-case JSON keys. All four strings are required, so
 * System.Text.Json rejects input that lacks any of them.
 */
using System.Text.Json.Serialization;

namespace BrisaLia.Client.Domain;

public sealed record ComponentSpec
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("architecture")]
    public required string Architecture { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }
}
