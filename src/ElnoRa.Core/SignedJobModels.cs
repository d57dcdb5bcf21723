/*
 * Immutable records describe a version 1 signed job as read from JSON, a ledger request wrapping
 * that job with a command id, hashes and receipt time, and an admission result carrying an allow
 * flag, stable code, message and optional authorization and local task id.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record SignedJobExecutionPolicyV1
{
    /// <summary>
    /// JsonRequired makes System.Text.Json throw a JsonException when this property is absent from
    /// the input, so the default here applies only to instances built in code.
    /// </summary>
    [JsonRequired]
    public string Priority { get; init; } = "Normal";

    [JsonRequired]
    public string ResultPolicy { get; init; } = "MetadataOnly";
}

public sealed record SignedJobRemoteExtensionV1
{
    [JsonRequired]
    public string TenantId { get; init; } = "";

    [JsonRequired]
    public string ControllerId { get; init; } = "";

    [JsonRequired]
    public string CommandId { get; init; } = "";
}

public sealed record SignedJobTransportExtensionV1
{
    /// <summary>
    /// Optional, so it may be missing or null in JSON, unlike the required fields of the nested
    /// record.
    /// </summary>
    public SignedJobRemoteExtensionV1? Remote { get; init; }
}

public sealed record SignedJobV1
{
    [JsonRequired]
    public int SchemaVersion { get; init; } = 1;

    [JsonRequired]
    public string JobId { get; init; } = "";

    [JsonRequired]
    public string IssuerId { get; init; } = "";

    [JsonRequired]
    public string SignerKeyId { get; init; } = "";

    [JsonRequired]
    public SignedJobTargetV1 Target { get; init; } = new();

    [JsonRequired]
    public SignedJobTaskReferenceV1 TaskRef { get; init; } = new();

    [JsonRequired]
    public SignedJobAuthorizationReferenceV1 AuthorizationRef { get; init; } = new();

    [JsonRequired]
    public SignedJobValidityV1 Validity { get; init; } = new();

    [JsonRequired]
    public SignedJobExecutionPolicyV1 ExecutionPolicy { get; init; } = new();

    public SignedJobTransportExtensionV1? TransportExtension { get; init; }
}

public sealed record SignedJobLedgerRequestV1
{
    /// <summary>
    /// C# required members must be set in every object initializer, and System.Text.Json also
    /// rejects JSON that omits them.
    /// </summary>
    public required SignedJobV1 Job { get; init; }

    public required Guid CommandId { get; init; }

    public required string JobContentHash { get; init; }

    public required string CommandDigest { get; init; }

    public required DateTimeOffset ReceivedAtUtc { get; init; }
}

public sealed record SignedJobAdmissionV1
{
    public required bool Allowed { get; init; }

    public SignedTaskAuthorizationV1? Authorization { get; init; }

    public Guid? LocalTaskId { get; init; }

    public required string StableCode { get; init; }

    public required string Message { get; init; }
}
