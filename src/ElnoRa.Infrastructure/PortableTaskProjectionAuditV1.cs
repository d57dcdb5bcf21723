/*
 * Immutable record of counts, privacy flags and key lists describing one task projection; strings
 * default to empty and lists to empty arrays, so no member starts null.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Infrastructure;

public sealed record PortableTaskProjectionAuditV1
{
    public string TaskDefinitionId { get; init; } = "";

    public string TaskVersion { get; init; } = "";

    public int ResourceSlotCount { get; init; }

    public int ExecutableAssetCount { get; init; }

    public int PackagedFileCount { get; init; }

    public bool ContainsSenderPaths { get; init; }

    public bool ContainsCredentialValues { get; init; }

    public bool ContainsBusinessData { get; init; }

    /// <summary>
    /// The record does no validation, so this list's length need not match ResourceSlotCount.
    /// </summary>
    public IReadOnlyList<string> ResourceSlotKeys { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> AssetReferences { get; init; } = Array.Empty<string>();
}
