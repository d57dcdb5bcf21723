/*
 * Two immutable records describe a signed job: a ledger entry for a received command, and a
 * summary of one produced result artifact. Both use init-only properties, so values are fixed once
 * the record is built.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record SignedJobLedgerRecordV1
{
    public required string JobId { get; init; }
    public required string CommandId { get; init; }
    public required string ContentHash { get; init; }
    public required string TaskDefinitionHash { get; init; }
    public required string AuthorizationId { get; init; }
    public required string BindingProfileHash { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// TaskRunId is the only optional ledger member and may stay null; every other member must be
    /// set in the object initializer.
    /// </summary>
    public string? TaskRunId { get; init; }
    public required string StableCode { get; init; }
    public required DateTimeOffset ReceivedAtUtc { get; init; }
}

public sealed record SignedResultArtifactSummaryV1
{
    /// <summary>
    /// JsonRequired makes deserialization throw when the property is missing from the JSON, so the
    /// defaults below only apply to records built in code.
    /// </summary>
    [JsonRequired]
    public string RelativeName { get; init; } = "";

    [JsonRequired]
    public string MimeType { get; init; } = "application/octet-stream";

    [JsonRequired]
    public long Size { get; init; }

    [JsonRequired]
    public string Sha256 { get; init; } = "";

    [JsonRequired]
    public string TaskRunId { get; init; } = "";

    [JsonRequired]
    public string AttemptId { get; init; } = "";

    [JsonRequired]
    public string ArtifactCommitRecordHash { get; init; } = "";

    [JsonRequired]
    public string DataClassification { get; init; } = "";

    [JsonRequired]
    public bool ExportAllowed { get; init; }

    [JsonRequired]
    public bool UploadAllowed { get; init; }
}
