/*
 * Records one attempt of one external action, identified by action, run and attempt ids together
 * with a fence token; process and timing members are nullable and text members default to empty.
 */
using System;

namespace ElnoRa.Core;

/// <summary>One attempt's execution of an external action (the plugin process that ran it and its outcome).</summary>
public sealed record ExternalActionAttemptRecord
{
    public string ActionId { get; init; } = "";
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public Guid FenceToken { get; init; }
    public ExternalActionExecutionStatus Status { get; init; }
    public int? ProcessId { get; init; }
    public long? ProcessStartTimeUtcTicks { get; init; }
    public string ResultCode { get; init; } = "";
    public string ResultMessage { get; init; } = "";
    public string ExternalReference { get; init; } = "";
    public string EvidenceDigest { get; init; } = "";
    /// <summary>
    /// Defaults to the moment the record is constructed, in UTC, unlike the nullable start and
    /// completion times.
    /// </summary>
    public DateTimeOffset PreparedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
}
