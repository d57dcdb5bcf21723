/*
 * Declares the result record whose content digest SignedProtocolDigests computes. Through
 * identifiers and hashes, it ties one task run to its job, task definition, authorization,
 * attempt, package and artifacts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record SignedResultV1
{
    /// <summary>
    /// JsonRequired makes deserialization fail when the property is absent, so these initializers
    /// only supply values for objects built in code.
    /// </summary>
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public string ResultPolicy { get; init; } = "MetadataOnly";
    [JsonRequired] public string ResultId { get; init; } = "";
    /// <summary>
    /// The nullable identifiers lack JsonRequired and may be omitted from incoming JSON, which
    /// leaves them null.
    /// </summary>
    public string? JobId { get; init; }
    public string? CommandId { get; init; }
    public string? IssuerId { get; init; }
    public string? ControllerId { get; init; }
    [JsonRequired] public string DeviceId { get; init; } = "";
    [JsonRequired] public string TaskRunId { get; init; } = "";
    [JsonRequired] public string TaskDefinitionId { get; init; } = "";
    [JsonRequired] public string TaskVersion { get; init; } = "";
    [JsonRequired] public string TaskDefinitionHash { get; init; } = "";
    [JsonRequired] public string AuthorizationId { get; init; } = "";
    [JsonRequired] public string BindingProfileHash { get; init; } = "";
    [JsonRequired] public string AttemptId { get; init; } = "";
    [JsonRequired] public string FenceTokenHash { get; init; } = "";
    [JsonRequired] public string StartedAt { get; init; } = "";
    [JsonRequired] public string FinishedAt { get; init; } = "";
    [JsonRequired] public string FinalStatus { get; init; } = "";
    [JsonRequired] public string StableResultCode { get; init; } = "";
    [JsonRequired] public string ArtifactManifestHash { get; init; } = "";
    [JsonRequired] public string EvidenceBundleHash { get; init; } = "";
    public string? ExternalActionReceiptHash { get; init; }
    [JsonRequired] public string DeviceSignerKeyId { get; init; } = "";
    [JsonRequired] public string PackageHash { get; init; } = "";
    /// <summary>
    /// Callers may list summaries in any order, since the result digest sorts them by RelativeName
    /// before canonicalizing.
    /// </summary>
    [JsonRequired] public IReadOnlyList<SignedResultArtifactSummaryV1> ArtifactSummaries { get; init; } = Array.Empty<SignedResultArtifactSummaryV1>();
}
