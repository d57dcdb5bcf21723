/*
 * Immutable log entry for one folder-queue automation step, recording the queue state, the Office
 * process, the current path, how many items remain and are selected, the related window, the retry
 * attempt and any error.
 */
using ElnoRa.Core;

namespace ElnoRa.Contracts;

public sealed record FolderQueueAutomationEvent
{
    /// <summary>
    /// Each instance is stamped with the UTC time at construction unless an initializer supplies
    /// another time.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    public EventLevel Level { get; init; } = EventLevel.Info;

    public string EventCode { get; init; } = "";

    public string Message { get; init; } = "";

    public FolderQueueState State { get; init; } = FolderQueueState.Idle;

    public int OfficePid { get; init; }

    public string CurrentPath { get; init; } = "";

    public int RemainingCount { get; init; }

    public int SelectedCount { get; init; }

    public string WindowTitle { get; init; } = "";

    public string WindowClass { get; init; } = "";

    public int RetryAttempt { get; init; }

    /// <summary>
    /// ErrorCode and ErrorReason default to empty strings when no error applies.
    /// </summary>
    public string ErrorCode { get; init; } = "";

    public string ErrorReason { get; init; } = "";
}
