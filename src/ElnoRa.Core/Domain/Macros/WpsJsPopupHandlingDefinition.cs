/*
 * Immutable popup-handling settings, with timing in milliseconds and caps on confirmations per
 * file and on repeats of the same popup.
 */
namespace ElnoRa.Core;

public sealed record WpsJsPopupHandlingDefinition
{
    /// <summary>
    /// Defaults to false, so handling must be switched on explicitly even though the other flags
    /// default to true.
    /// </summary>
    public bool Enabled { get; init; }

    public bool BindToCurrentWpsProcess { get; init; } = true;

    public WpsJsPopupButton DefaultButton { get; init; }

    public int InitialDelayMilliseconds { get; init; } = 200;

    public int PollIntervalMilliseconds { get; init; } = 100;

    public int MaxConfirmationsPerFile { get; init; } = 10;

    public int MaxSamePopupRepeats { get; init; } = 3;

    public WpsJsUnknownPopupPolicy UnknownPopupPolicy { get; init; }

    public bool LogTitle { get; init; } = true;

    public bool LogBody { get; init; } = true;
}
