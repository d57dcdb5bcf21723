/*
 * An immutable record holding the machine-readable evidence for one external action invocation; an
 * unset instance is Prepared with empty strings and a creation timestamp.
 */
using System;

namespace ElnoRa.Contracts;

/// <summary>
/// 固有証跡を機械可読で表す契約。
/// </summary>
public sealed record ExternalActionEvidenceDocument
{
    /// <summary>
    /// Defaults to the shared schema constant, so the document carries its format version even when
    /// callers don't set it.
    /// </summary>
    public int SchemaVersion { get; init; } = ElnoRaDocumentSchemaVersions.ExternalActionEvidence;

    public string ActionId { get; init; } = "";

    public Guid TaskRunId { get; init; }

    public Guid AttemptId { get; init; }

    public int InvocationIndex { get; init; }

    public int InvocationTotal { get; init; }

    public string IdempotencyKey { get; init; } = "";

    public string RequestHash { get; init; } = "";

    public Core.ExternalActionExecutionStatus Status { get; init; } = Core.ExternalActionExecutionStatus.Prepared;

    public int? ProcessId { get; init; }

    public long? ProcessStartTimeUtcTicks { get; init; }

    public string ResultCode { get; init; } = "";

    public string ResultMessage { get; init; } = "";

    public string ExternalReference { get; init; } = "";

    /// <summary>
    /// Without an init value, this is the UTC time the record was constructed.
    /// </summary>
    public DateTimeOffset OccurredAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public string EvidenceDigest { get; init; } = "";
}
