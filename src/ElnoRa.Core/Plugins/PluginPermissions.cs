/*
 * Holds a plugin's permissions under snake_case JSON names; by default network is off and both
 * file fields are "none".
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record PluginPermissions
{
    [JsonPropertyName("network")] public bool Network { get; init; } = false;
    /// <summary>
    /// A plain string, so any value other than "none" is accepted here unchecked.
    /// </summary>
    [JsonPropertyName("file_read")] public string FileRead { get; init; } = "none";
    [JsonPropertyName("file_write")] public string FileWrite { get; init; } = "none";
}
