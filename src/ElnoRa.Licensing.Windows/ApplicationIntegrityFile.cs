using System.Text.Json.Serialization;

namespace ElnoRa.Licensing.Windows;

/// <summary>One file covered by app-integrity.jws: its path inside the installation and its SHA-256 (hex).</summary>
public sealed record ApplicationIntegrityFile
{
    [JsonPropertyName("path")] public required string Path { get; init; }
    [JsonPropertyName("sha256")] public required string Sha256 { get; init; }
}
