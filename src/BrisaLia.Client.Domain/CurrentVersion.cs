using System.Text.Json.Serialization;

namespace BrisaLia.Client.Domain;

/// <summary>Persisted current.json: the active version of one product.</summary>
public sealed record CurrentVersion
{
    /// <summary>
    /// All four members are required, so a current.json missing any of these keys fails to
    /// deserialize.
    /// </summary>
    [JsonPropertyName("product_id")] public required string ProductId { get; init; }
    [JsonPropertyName("version")] public required string Version { get; init; }
    [JsonPropertyName("active_version_path")] public required string ActiveVersionPath { get; init; }
    [JsonPropertyName("transaction_id")] public required string TransactionId { get; init; }
}
