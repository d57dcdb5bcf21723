using System.Text.Json.Serialization;

namespace BrisaLia.Client.Domain;

/// <summary>Persisted state.json of one installed product.</summary>
public sealed record InstallState
{
    [JsonPropertyName("product_id")] public required string ProductId { get; init; }
    [JsonPropertyName("display_name")] public required string DisplayName { get; init; }
    [JsonPropertyName("installed_version")] public required string InstalledVersion { get; init; }
    /// <summary>
    /// Stored as a DateTimeOffset, so the offset of the writing machine is kept in the file.
    /// </summary>
    [JsonPropertyName("installed_at")] public required DateTimeOffset InstalledAt { get; init; }
    [JsonPropertyName("active_version_path")] public required string ActiveVersionPath { get; init; }
    [JsonPropertyName("components")] public required IReadOnlyList<InstalledComponent> Components { get; init; }
    [JsonPropertyName("registered_progid")] public required string RegisteredProgId { get; init; }
    /// <summary>
    /// The persisted key is registered_clsid; the property name itself never reaches the JSON.
    /// </summary>
    [JsonPropertyName("registered_clsid")] public required string RegisteredClassId { get; init; }
    [JsonPropertyName("excel_addins_registered")] public required bool ExcelAddinsRegistered { get; init; }
    [JsonPropertyName("last_successful_operation")] public required string LastSuccessfulOperation { get; init; }
    /// <summary>
    /// This is the only optional member, and it may be null or absent. Every other key here is
    /// required, so a file lacking one fails to deserialize.
    /// </summary>
    [JsonPropertyName("previous_version")] public string? PreviousVersion { get; init; }
    [JsonPropertyName("transaction_id")] public required string TransactionId { get; init; }
}
