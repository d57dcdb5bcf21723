/*
 * Plain data records: a ledger entry for one signed result, keyed by its result ID and package
 * hash together with job, command, device, run and attempt identifiers, and a receipt for one
 * import carrying its outcome and stable code. Non-nullable strings default to empty rather than
 * null.
 */
using System;

namespace ElnoRa.Core;

public sealed record SignedResultLedgerRecordV1
{
    public string ResultId { get; init; } = "";

    public string PackageHash { get; init; } = "";

    public string ResultContentHash { get; init; } = "";

    public string JobId { get; init; } = "";

    public string CommandId { get; init; } = "";

    public string DeviceId { get; init; } = "";

    public string TaskRunId { get; init; } = "";

    public string AttemptId { get; init; } = "";

    public string FinalStatus { get; init; } = "";

    public string StableResultCode { get; init; } = "";

    public string Origin { get; init; } = "";

    public DateTimeOffset CreatedAtUtc { get; init; }

    public DateTimeOffset RecordedAtUtc { get; init; }

    /// <summary>
    /// These three remote fields are nullable, unlike the local status fields, so a missing remote
    /// status is told apart from an empty one.
    /// </summary>
    public string? RemoteStatus { get; init; }

    public string? RemoteStableCode { get; init; }

    public DateTimeOffset? RemoteRecordedAtUtc { get; init; }
}

public sealed record SignedResultImportReceiptV1
{
    public string ReceiptId { get; init; } = "";

    public string ResultId { get; init; } = "";

    public string PackageHash { get; init; } = "";

    public SignedResultImportOutcomeV1 Outcome { get; init; }

    public string StableCode { get; init; } = "";

    public DateTimeOffset RecordedAtUtc { get; init; }
}
