using System.Text.Json.Serialization;

namespace BrisaLia.Client.Application;

/// <summary>Payload of package-signature.jws: binds a product version to its manifest and checksum inventory.</summary>
public sealed record PackageSignatureClaims
{
    [JsonPropertyName("format_version")] public required int FormatVersion { get; init; }
    [JsonPropertyName("product_id")] public required string ProductId { get; init; }
    [JsonPropertyName("product_version")] public required string ProductVersion { get; init; }
    [JsonPropertyName("issued_at")] public required long IssuedAt { get; init; }
    [JsonPropertyName("manifest_sha256")] public required string ManifestSha256 { get; init; }
    [JsonPropertyName("checksums_sha256")] public required string ChecksumsSha256 { get; init; }
}
