/*
 * Refers to a VBA module by its Guid, with an optional version number.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record VbaModuleReference
{
    public Guid ModuleId { get; init; }

    public int? Version { get; init; }

    /// <summary>
    /// Computed for display and left out of JSON: a null Version reads "Follow latest", and 3 reads
    /// "v3".
    /// </summary>
    [JsonIgnore]
    public string VersionLabel => Version is null ? "Follow latest" : $"v{Version}";
}
