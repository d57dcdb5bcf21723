namespace ElnoRa.Infrastructure;

public sealed record IndexedWorkbookBatchCheckpoint
{
    /// <summary>
    /// A checkpoint built without setting SchemaVersion gets version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public Guid TaskRunId { get; init; }
    public string WorkbookSha256 { get; init; } = "";
    public string ConfigurationSha256 { get; init; } = "";
    public int NextIndex { get; init; }
    public int LastCompletedStartIndex { get; init; }
    public int LastCompletedEndIndex { get; init; }
    public int CompletedOutputCount { get; init; }
}
