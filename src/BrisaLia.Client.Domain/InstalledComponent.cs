using System.Text.Json.Serialization;

namespace BrisaLia.Client.Domain;

/// <summary>One file the installer placed, with the package path it came from and its expected SHA-256.</summary>
public sealed record InstalledComponent
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("installed_path")] public required string InstalledPath { get; init; }
    [JsonPropertyName("source_relative_path")] public required string SourceRelativePath { get; init; }
    /// <summary>
    /// PhysicalFileSystem.ComputeSha256 produces 64 uppercase hex characters with no separators.
    /// </summary>
    [JsonPropertyName("sha256")] public required string Sha256 { get; init; }
}
