using System.Text.Json.Serialization;

namespace BrisaLia.Client.Application;

/// <summary>A pinned publisher ES256 key: P-256 coordinates as base64url (32 bytes each).</summary>
public sealed record PackagePublicKey
{
    [JsonPropertyName("kid")] public required string KeyId { get; init; }
    [JsonPropertyName("crv")] public required string Curve { get; init; }
    [JsonPropertyName("x")] public required string X { get; init; }
    [JsonPropertyName("y")] public required string Y { get; init; }
}
