namespace ElnoRa.Contracts;

/// <summary>
/// Identity of an operating-system process.
/// </summary>
public sealed record ProcessIdentity
{
    /// <summary>
    /// Operating-system process ID.
    /// </summary>
    public int ProcessId { get; init; }

    /// <summary>
    /// Process start time in UTC ticks.
    /// </summary>
    public long StartTimeUtcTicks { get; init; }
}
