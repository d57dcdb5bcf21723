/*
 * Describes a package manifest as immutable records whose properties are bound to snake_case JSON
 * names through System.Text.Json attributes. Members marked required must be set when a record is
 * created. System.Text.Json also rejects input where those properties are missing. Application and
 * Security are nullable and may be absent.
 */
using System.Text.Json.Serialization;

namespace BrisaLia.Client.Domain;

public sealed record ProductManifest
{
    [JsonPropertyName("schema_version")] public required int SchemaVersion { get; init; }
    [JsonPropertyName("product")] public required ProductInfo Product { get; init; }
    [JsonPropertyName("client")] public required ClientRequirement Client { get; init; }
    [JsonPropertyName("com_addin")] public required ComAddinInfo ComAddin { get; init; }
    [JsonPropertyName("runtime")] public required RuntimeInfo Runtime { get; init; }
    [JsonPropertyName("components")] public required IReadOnlyList<ComponentSpec> Components { get; init; }
    [JsonPropertyName("dependencies")] public required IReadOnlyList<DependencySpec> Dependencies { get; init; }
    [JsonPropertyName("license")] public required LicenseSpec License { get; init; }
    [JsonPropertyName("update")] public required UpdateSpec Update { get; init; }
    [JsonPropertyName("application")] public ApplicationInfo? Application { get; init; }
    /// <summary>
    /// When no security block is present this is null. When one is present, all four of its members
    /// must be given.
    /// </summary>
    [JsonPropertyName("security")] public PackageSecurityInfo? Security { get; init; }
}

public sealed record PackageSecurityInfo
{
    [JsonPropertyName("format_version")] public required int FormatVersion { get; init; }
    [JsonPropertyName("signature_algorithm")] public required string SignatureAlgorithm { get; init; }
    [JsonPropertyName("signature_file")] public required string SignatureFile { get; init; }
    [JsonPropertyName("publisher_key_id")] public required string PublisherKeyId { get; init; }
}
