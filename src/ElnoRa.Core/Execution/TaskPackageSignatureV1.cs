/*
 * Immutable records describing a signed task package: declared requirements, the signed payload
 * fields, the payload-plus-signature envelope, and export inputs. The first three mark every
 * property JsonRequired, so System.Text.Json deserialization throws when any is absent; their
 * defaults apply only to instances built in code.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record TaskPackageRequirementsV1
{
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public string RequiredElnoRaVersion { get; init; } = "";
    [JsonRequired] public string RequiredEngine { get; init; } = "";
    /// <summary>
    /// Record equality compares these lists by reference, so equal contents in different list
    /// instances are not equal.
    /// </summary>
    [JsonRequired] public IReadOnlyList<string> RequiredCapabilities { get; init; } = [];
    [JsonRequired] public IReadOnlyList<string> RequiredPlugins { get; init; } = [];
    [JsonRequired] public IReadOnlyList<string> RequiredPluginActions { get; init; } = [];
    [JsonRequired] public IReadOnlyList<string> RequiredExternalActionScopes { get; init; } = [];
}

public sealed record TaskPackageSignaturePayloadV1
{
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public string Type { get; init; } = "ElnoRa.Oftask.V1";
    /// <summary>
    /// ES256 is the JWS name for ECDSA over P-256 with SHA-256.
    /// </summary>
    [JsonRequired] public string Algorithm { get; init; } = "ES256";
    [JsonRequired] public string PublisherId { get; init; } = "";
    [JsonRequired] public string PublisherKeyId { get; init; } = "";
    [JsonRequired] public string PackageId { get; init; } = "";
    [JsonRequired] public string TaskDefinitionId { get; init; } = "";
    [JsonRequired] public string TaskVersion { get; init; } = "";
    [JsonRequired] public string TaskDefinitionHash { get; init; } = "";
    [JsonRequired] public string PackageHash { get; init; } = "";
    [JsonRequired] public string SignedAt { get; init; } = "";
}

public sealed record TaskPackageSignatureV1
{
    [JsonRequired] public TaskPackageSignaturePayloadV1 Payload { get; init; } = new();
    [JsonRequired] public string Signature { get; init; } = "";
}

public sealed record SignedTaskPackageExportRequestV1
{
    public TaskPackageManifestV1 Manifest { get; init; } = new();
    public PortableTaskDefinitionV1 TaskDefinition { get; init; } = new();
    public IReadOnlyDictionary<string, byte[]> AdditionalFiles { get; init; } = new Dictionary<string, byte[]>();
    /// <summary>
    /// Read once per instance at construction, so if unset it holds when the request object was
    /// created.
    /// </summary>
    public DateTimeOffset SignedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
