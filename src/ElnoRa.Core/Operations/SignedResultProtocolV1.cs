/*
 * Defines the version-1 contract for signed result packages: shared limits, type and policy
 * strings, a fence-token hash helper, and an allow-list of artifact MIME types. It also defines
 * immutable records for evidence events, evidence bundles, external action receipt summaries and
 * artifact manifests, read and written with System.Text.Json. Properties marked JsonRequired must
 * be present in incoming JSON, so their initializers only take effect for objects built in code.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace ElnoRa.Core;

public static class SignedResultProtocolV1
{
    public const string ResultJwsType = "OFD-SIGNED-RESULT+jws";
    public const string PackageType = "ElnoRa.SignedResultPackage";
    public const string ResultPolicy = "MetadataOnly";
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; typed long so it compares directly against stream or
    /// file lengths.
    /// </summary>
    public const long MaximumPackageBytes = 10L * 1024L * 1024L;
    /// <summary>
    /// A character count rather than a byte count, so a JWS of this length can exceed it in UTF-8
    /// bytes only if it holds non-ASCII characters.
    /// </summary>
    public const int MaximumResultJwsCharacters = 10 * 1024 * 1024;
    public const int MaximumArtifactSummaries = 128;
    public const int MaximumDecompressionRatio = 100;
    public const int MaximumEvidenceEvents = 2000;
    public const int MaximumExternalActionReceipts = 128;
    public const string SealRejectedEventCode = "SIGNED_RESULT_SEAL_REJECTED";

    /// <summary>
    /// Formats the Guid in "D" form (36 lowercase hyphenated characters), hashes its UTF-8 bytes
    /// with SHA-256, and lowercases the hex. The result is "sha256:" plus 64 hex characters, 71 in
    /// all, and the same Guid always gives the same string.
    /// </summary>
    public static string ComputeFenceTokenHash(Guid fenceToken) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fenceToken.ToString("D")))).ToLowerInvariant();

    /// <summary>
    /// Matching is ordinal and exact, so "Text/CSV" or "text/csv; charset=utf-8" are not members.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedArtifactMimeTypes =
        new HashSet<string>(
            [
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "application/vnd.ms-excel.sheet.macroenabled.12",
                "application/vnd.ms-excel",
                "text/csv",
                "application/json",
                "text/plain",
                "application/pdf",
                "application/octet-stream"
            ],
            StringComparer.Ordinal);
}

/// <summary>
/// Timestamps are kept as strings, and nothing here checks their format. Nullable members may be
/// absent from the JSON.
/// </summary>
public sealed record SignedResultEvidenceEventV1
{
    [JsonRequired] public string TimestampUtc { get; init; } = "";
    [JsonRequired] public string Level { get; init; } = "";
    [JsonRequired] public string EventCode { get; init; } = "";
    public string? AttemptId { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorPatternId { get; init; }
    public string? ErrorFingerprint { get; init; }
    public int? ProcessedCount { get; init; }
    public int? TotalCount { get; init; }
}

public sealed record SignedResultEvidenceBundleV1
{
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public string ResultPolicy { get; init; } = SignedResultProtocolV1.ResultPolicy;
    [JsonRequired] public string ResultId { get; init; } = "";
    [JsonRequired] public string TaskRunId { get; init; } = "";
    [JsonRequired] public string AttemptId { get; init; } = "";
    [JsonRequired] public string FinalStatus { get; init; } = "";
    [JsonRequired] public string StableResultCode { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list so code-built bundles never hold a null Events.
    /// </summary>
    [JsonRequired] public IReadOnlyList<SignedResultEvidenceEventV1> Events { get; init; } = [];
}

public sealed record SignedExternalActionReceiptSummaryV1
{
    [JsonRequired] public string ActionId { get; init; } = "";
    [JsonRequired] public string AttemptId { get; init; } = "";
    [JsonRequired] public string PluginId { get; init; } = "";
    [JsonRequired] public string PluginVersion { get; init; } = "";
    [JsonRequired] public string PluginActionId { get; init; } = "";
    [JsonRequired] public string OperationType { get; init; } = "";
    [JsonRequired] public string Status { get; init; } = "";
    [JsonRequired] public string RequestHash { get; init; } = "";
    /// <summary>
    /// Only the digest and the start and completion times are optional here. Every other member
    /// must be in the JSON.
    /// </summary>
    public string? EvidenceDigest { get; init; }
    [JsonRequired] public string PreparedAtUtc { get; init; } = "";
    public string? StartedAtUtc { get; init; }
    public string? CompletedAtUtc { get; init; }
}

public sealed record SignedResultArtifactManifestV1
{
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public string ResultPolicy { get; init; } = SignedResultProtocolV1.ResultPolicy;
    [JsonRequired] public string ResultId { get; init; } = "";
    [JsonRequired] public IReadOnlyList<SignedResultArtifactSummaryV1> Artifacts { get; init; } = [];
}
