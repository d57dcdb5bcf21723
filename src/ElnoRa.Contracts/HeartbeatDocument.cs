/*
 * Holds one snapshot of TaskWorker progress; text members default to empty strings.
 */
namespace ElnoRa.Contracts;

/// <summary>heartbeat.json: the TaskWorker's progress, rewritten atomically while it runs.</summary>
public sealed record HeartbeatDocument
{
    public Guid TaskRunId { get; init; }
    /// <summary>
    /// Defaults to the moment the record is constructed, so a snapshot built without it still
    /// carries a UTC timestamp.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public long MonotonicMilliseconds { get; init; }
    public string CurrentStep { get; init; } = "";
    public string CurrentFile { get; init; } = "";
    public int ProcessedCount { get; init; }
    public int TotalCount { get; init; }
    public double ProgressPercent { get; init; }
    public string Message { get; init; } = "";
}
