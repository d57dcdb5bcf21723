/*
 * Immutable record of one event during a file run; init-only properties with non-null defaults let
 * callers set just the fields that apply.
 */
using ElnoRa.Core;

namespace ElnoRa.Contracts;

public sealed record WpsJsFileExecutionEvent
{
    /// <summary>
    /// Set at construction time unless an initializer supplies a value.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    public EventLevel Level { get; init; } = EventLevel.Info;

    public string EventCode { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string FilePath { get; init; } = string.Empty;

    public int BatchIndex { get; init; }

    public int BatchTotal { get; init; }

    public int Attempt { get; init; }

    public long DurationMilliseconds { get; init; }

    public int PopupConfirmationCount { get; init; }

    public string ErrorCode { get; init; } = string.Empty;
}
