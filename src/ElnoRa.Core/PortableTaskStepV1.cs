/*
 * Two immutable records define the JSON shape of a portable task for System.Text.Json: one
 * describes a single step and the other describes one file in a task package. Properties marked
 * JsonRequired must appear in the JSON, or deserialization throws. Their initializers only supply
 * values for records built in code.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

/// <summary>
/// Record equality compares the list properties by reference, so two steps whose lists hold the
/// same items are still unequal.
/// </summary>
public sealed record PortableTaskStepV1
{
    [JsonRequired]
    public string StepId { get; init; } = "";

    [JsonRequired]
    public string Action { get; init; } = "";

    [JsonRequired]
    public IReadOnlyList<string> ResourceReferences { get; init; } = Array.Empty<string>();

    [JsonRequired]
    public IReadOnlyList<string> AssetReferences { get; init; } = Array.Empty<string>();

    [JsonRequired]
    public IReadOnlyList<string> DependsOnStepIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The optional settings from here down stay null when the JSON omits them, so null means the
    /// value was not supplied.
    /// </summary>
    public string? EntryPoint { get; init; }

    public string? InvocationMode { get; init; }

    public string? InputIterationMode { get; init; }

    public string? InputPathHandlingMode { get; init; }

    public string? InputFilePatterns { get; init; }

    public bool? RecurseInputDirectories { get; init; }

    public int? InactivityTimeoutMinutes { get; init; }

    public int? MaxRuntimeMinutes { get; init; }

    public int? GracefulCancelSeconds { get; init; }

    public int? HeartbeatExpectedSeconds { get; init; }

    public int? RetryCount { get; init; }

    public int? RetryDelaySeconds { get; init; }

    public string? FailurePolicy { get; init; }

    public string? BackupPolicy { get; init; }

    public string? PluginId { get; init; }

    public string? PluginVersion { get; init; }

    public string? PluginManifestHash { get; init; }

    public string? PluginActionId { get; init; }
}

public sealed record TaskPackageFileV1
{
    [JsonRequired]
    public string RelativePath { get; init; } = "";

    /// <summary>
    /// This fallback content type never applies on deserialization, because the JSON must always
    /// carry the property.
    /// </summary>
    [JsonRequired]
    public string ContentType { get; init; } = "application/octet-stream";

    [JsonRequired]
    public long Size { get; init; }

    [JsonRequired]
    public string Sha256 { get; init; } = "";

    [JsonRequired]
    public bool ExecutableAsset { get; init; }

    public string? ExecutableAssetKind { get; init; }

    public string? ManagedAssetId { get; init; }

    public string? ComponentVersion { get; init; }

    public string? ComponentManifestHash { get; init; }
}
