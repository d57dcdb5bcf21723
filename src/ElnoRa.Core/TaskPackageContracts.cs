/*
 * Declares immutable JSON data contracts for a task package manifest and for parts of a signed
 * job: the target device, the task reference, the authorization reference and the validity window.
 * Every property except the manifest's ExpiresAt carries JsonRequired, so System.Text.Json
 * deserialization throws when one is missing from the input. The initializers therefore only
 * matter for instances built in code. Timestamps and hashes stay plain strings, and nothing here
 * parses them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record TaskPackageManifestV1
{
    [JsonRequired]
    public int SchemaVersion { get; init; } = 1;
    [JsonRequired]
    public string PackageId { get; init; } = "";
    [JsonRequired]
    public string PublisherId { get; init; } = "";
    [JsonRequired]
    public string PublisherKeyId { get; init; } = "";
    [JsonRequired]
    public string CreatedAt { get; init; } = "";
    /// <summary>
    /// This is the only optional property, so it stays null when absent from the JSON.
    /// </summary>
    public string? ExpiresAt { get; init; }
    [JsonRequired]
    public string TaskDefinitionId { get; init; } = "";
    [JsonRequired]
    public string TaskVersion { get; init; } = "";
    [JsonRequired]
    public string TaskDefinitionHash { get; init; } = "";
    [JsonRequired]
    public string PackageHash { get; init; } = "";
    [JsonRequired]
    public string RequiredElnoRaVersion { get; init; } = "";
    [JsonRequired]
    public string RequiredEngine { get; init; } = "";
    [JsonRequired]
    public IReadOnlyList<string> RequiredCapabilities { get; init; } = [];
    [JsonRequired]
    public IReadOnlyList<string> RequiredPlugins { get; init; } = [];
    [JsonRequired]
    public IReadOnlyList<string> RequiredPluginActions { get; init; } = [];
    [JsonRequired]
    public IReadOnlyList<string> RequiredExternalActionScopes { get; init; } = [];
    [JsonRequired]
    public string RiskLevel { get; init; } = "Low";
    [JsonRequired]
    public bool ContainsExecutableAssets { get; init; }
    [JsonRequired]
    public bool ContainsBusinessData { get; init; }
    [JsonRequired]
    public IReadOnlyList<TaskPackageFileV1> Files { get; init; } = [];
}

public sealed record SignedJobTargetV1
{
    [JsonRequired]
    public string DeviceId { get; init; } = "";
}

/// <summary>
/// Repeats the manifest's TaskDefinitionId, TaskVersion and TaskDefinitionHash fields, though
/// nothing here requires them to match.
/// </summary>
public sealed record SignedJobTaskReferenceV1
{
    [JsonRequired]
    public string TaskDefinitionId { get; init; } = "";
    [JsonRequired]
    public string TaskVersion { get; init; } = "";
    [JsonRequired]
    public string TaskDefinitionHash { get; init; } = "";
}

public sealed record SignedJobAuthorizationReferenceV1
{
    [JsonRequired]
    public string AuthorizationId { get; init; } = "";
    [JsonRequired]
    public string BindingProfileId { get; init; } = "";
    [JsonRequired]
    public string BindingProfileHash { get; init; } = "";
}

/// <summary>
/// The three times are kept as strings, and this record does not enforce any order among them.
/// </summary>
public sealed record SignedJobValidityV1
{
    [JsonRequired]
    public string IssuedAt { get; init; } = "";
    [JsonRequired]
    public string NotBefore { get; init; } = "";
    [JsonRequired]
    public string ExpiresAt { get; init; } = "";
}
