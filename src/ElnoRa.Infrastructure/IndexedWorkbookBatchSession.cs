using ElnoRa.Contracts;

namespace ElnoRa.Infrastructure;

public sealed record IndexedWorkbookBatchSession
{
    public RuntimeContext Context { get; init; } = new();
    public string OriginalWorkbookPath { get; init; } = "";
    public string StagingOutputPath { get; init; } = "";
    public string CheckpointPath { get; init; } = "";
    public string WorkbookSha256 { get; init; } = "";
    public string ConfigurationSha256 { get; init; } = "";
    public int NextIndex { get; init; }
    /// <summary>
    /// The batch counts as complete once NextIndex passes LastIndex. With LastIndex 9, a NextIndex
    /// of 10 is complete.
    /// </summary>
    public bool IsComplete => NextIndex > Context.IndexedWorkbookBatch.LastIndex;
}
