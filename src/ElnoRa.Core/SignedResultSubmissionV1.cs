/*
 * Defines the JSON shape of a signed result submission: a package manifest of hashes and a signer
 * key ID, the result, evidence bundle, artifact manifest and receipt summaries, and a device JWS
 * signature, plus a separate context record of device, signer, issuer, controller and creation
 * time.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record SignedResultPackageManifestV1
{
    /// <summary>
    /// Under System.Text.Json, JsonRequired makes deserialization throw when the property is
    /// absent, so these defaults only apply to instances built in code.
    /// </summary>
    [JsonRequired]
    public int SchemaVersion { get; init; } = 1;

    [JsonRequired]
    public string PackageType { get; init; } = "ElnoRa.SignedResultPackage";

    [JsonRequired]
    public string ResultPolicy { get; init; } = "MetadataOnly";

    [JsonRequired]
    public string ResultId { get; init; } = "";

    [JsonRequired]
    public string ResultContentHash { get; init; } = "";

    [JsonRequired]
    public string PackageHash { get; init; } = "";

    [JsonRequired]
    public string ArtifactManifestHash { get; init; } = "";

    [JsonRequired]
    public string EvidenceBundleHash { get; init; } = "";

    /// <summary>
    /// It has no JsonRequired and no initializer, so it stays null when the JSON omits it.
    /// </summary>
    public string ExternalActionReceiptHash { get; init; }

    [JsonRequired]
    public string DeviceSignerKeyId { get; init; } = "";

    [JsonRequired]
    public string CreatedAtUtc { get; init; } = "";
}

public sealed record SignedResultSubmissionV1
{
    [JsonRequired]
    public SignedResultPackageManifestV1 Manifest { get; init; } = new();

    [JsonRequired]
    public SignedResultV1 Result { get; init; } = new();

    [JsonRequired]
    public SignedResultEvidenceBundleV1 Evidence { get; init; } = new();

    [JsonRequired]
    public SignedResultArtifactManifestV1 ArtifactManifest { get; init; } = new();

    [JsonRequired]
    public IReadOnlyList<SignedExternalActionReceiptSummaryV1> ExternalActionReceipts { get; init; } = [];

    [JsonRequired]
    public string DeviceSignatureJws { get; init; } = "";
}

public sealed record SignedResultBuildContextV1
{
    public string DeviceId { get; init; } = "";

    public string DeviceSignerKeyId { get; init; } = "";

    public string IssuerId { get; init; }

    public string ControllerId { get; init; }

    /// <summary>
    /// The initializer runs per instance, so each context defaults to its own creation time.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
