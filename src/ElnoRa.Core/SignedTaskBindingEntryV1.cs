using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

/// <summary>
/// One clean, operational binding for a single task-package slot.
/// </summary>
public sealed record SignedTaskBindingEntryV1
{
    /// <summary>
    /// Every member is JsonRequired, so deserializing JSON that omits any of them throws
    /// JsonException. The initializers apply only to instances built in code.
    /// </summary>
    [JsonRequired]
    public int SchemaVersion { get; init; } = 1;

    [JsonRequired]
    public string SlotKey { get; init; } = "";

    [JsonRequired]
    public string Kind { get; init; } = "";

    [JsonRequired]
    public string Access { get; init; } = "";

    [JsonRequired]
    public string LocalReferenceHash { get; init; } = "";

    [JsonRequired]
    public string TargetContentHash { get; init; } = "";

    [JsonRequired]
    public string VolumeIdentityHash { get; init; } = "";

    [JsonRequired]
    public string PermissionFingerprint { get; init; } = "";

    /// <summary>UNC / network-share flag at validation time.</summary>
    [JsonRequired]
    public bool IsUnc { get; init; }

    /// <summary>Removable-media flag at validation time.</summary>
    [JsonRequired]
    public bool IsRemovable { get; init; }

    /// <summary>True when the path was a drive-letter mapped network path at validation time.</summary>
    [JsonRequired]
    public bool IsMappedDrive { get; init; }

    /// <summary>True when the path involved a symbolic link, junction, or reparse point at validation time.</summary>
    [JsonRequired]
    public bool HasReparsePoint { get; init; }

    /// <summary>
    /// Kept as a string exactly as written during validation; nothing here parses or checks its
    /// format.
    /// </summary>
    [JsonRequired]
    public string ValidatedAt { get; init; } = "";

    [JsonRequired]
    public string ValidationCode { get; init; } = "";
}
