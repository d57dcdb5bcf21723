/*
 * Records counts of what a scheduler recovery changed, plus a backup path; TotalChanges sums the
 * four counts and is left out of JSON, so it is always recomputed.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record SchedulerRecoveryReport
{
    public int ReleasedResourceLocks { get; init; }
    public int WaitingReturnedToReady { get; init; }
    public int RetryingReturnedToReady { get; init; }
    public int WorkflowTasksSkipped { get; init; }
    public string BackupPath { get; init; } = "";

    [JsonIgnore]
    public int TotalChanges =>
        ReleasedResourceLocks +
        WaitingReturnedToReady +
        RetryingReturnedToReady +
        WorkflowTasksSkipped;
}
