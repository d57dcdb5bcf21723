/*
 * Records one attempt to run a task run, including the worker process identity and an optional
 * Office process identity. Each newly constructed record gets a fresh Id and FenceToken.
 */
using System;

namespace ElnoRa.Core;

public sealed record TaskAttemptRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid FenceToken { get; init; } = Guid.NewGuid();
    public Guid TaskRunId { get; init; }
    public int AttemptNumber { get; init; }
    public int WorkerPid { get; init; }
    public long WorkerStartTimeUtcTicks { get; init; }
    /// <summary>
    /// A null here means no Office process was recorded, independently of the worker fields.
    /// </summary>
    public int? OfficePid { get; init; }
    public long? OfficeStartTimeUtcTicks { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastHeartbeatAtUtc { get; init; }
    public string RuntimeDirectory { get; init; } = "";
}
