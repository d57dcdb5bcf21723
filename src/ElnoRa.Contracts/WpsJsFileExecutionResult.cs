/*
 * Immutable outcome of one file run; unset strings are empty, never null, and numbers zero.
 */
namespace ElnoRa.Contracts;

public sealed record WpsJsFileExecutionResult
{
    public string FilePath { get; init; } = string.Empty;

    public int BatchIndex { get; init; }

    public int BatchTotal { get; init; }

    public int AttemptCount { get; init; }

    /// <summary>
    /// False by default, so an unset result reads as failed.
    /// </summary>
    public bool Succeeded { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string MacroReturn { get; init; } = string.Empty;

    public long DurationMilliseconds { get; init; }

    public int PopupConfirmationCount { get; init; }
}
