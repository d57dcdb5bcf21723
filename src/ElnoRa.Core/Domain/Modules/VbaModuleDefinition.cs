/*
 * Holds a module's identity, names, version counter and timestamps; Id and both timestamps get
 * fresh values whenever a record is constructed without them.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record VbaModuleDefinition
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Name { get; init; } = "";

    public string CodeName { get; init; } = "";

    public string Description { get; init; } = "";

    public int CurrentVersion { get; init; } = 1;

    public bool IsArchived { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Left out of JSON; for example, Name "Tools", CodeName "T" and version 2 give "Tools (T,
    /// v2)".
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel => $"{Name} ({CodeName}, v{CurrentVersion})";
}
