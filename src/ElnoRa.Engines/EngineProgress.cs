namespace ElnoRa.Engines;

/// <summary>Progress of one engine execution, written by the worker into its heartbeat.</summary>
public sealed record EngineProgress
{
    public string CurrentStep { get; init; } = "";
    public string CurrentFile { get; init; } = "";
    /// <summary>
    /// This is counted against TotalCount.
    /// </summary>
    public int ProcessedCount { get; init; }
    public int TotalCount { get; init; }
}
