/*
 * Immutable log entry for one Office dialog interaction, recording the dialog's window title,
 * class and body, the button chosen and the buttons offered, the file being processed, the running
 * confirmation count and an optional failure diagnostic.
 */
using ElnoRa.Core;

namespace ElnoRa.Contracts;

public sealed record OfficeDialogAutomationEvent
{
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    public EventLevel Level { get; init; } = EventLevel.Info;

    public string EventCode { get; init; } = "";

    public string Message { get; init; } = "";

    public int OfficePid { get; init; }

    public string WindowTitle { get; init; } = "";

    public string WindowClass { get; init; } = "";

    public string ButtonName { get; init; } = "";

    public string Body { get; init; } = "";

    /// <summary>
    /// Defaults to an empty array, so an unset list can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> AvailableButtons { get; init; } = Array.Empty<string>();

    public string CurrentFile { get; init; } = "";

    public int ConfirmationCount { get; init; }

    public string ErrorCode { get; init; } = "";

    /// <summary>
    /// Left null when no diagnostic document is attached.
    /// </summary>
    public FailureDiagnosticDocument? FailureDiagnostic { get; init; }
}
