/*
 * Immutable record of one task run: its schedule and workflow links, engine, status, timing,
 * attempt count and error details.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record TaskRunRecord
{
    public Guid Id { get; init; }
    /// <summary>
    /// These links are nullable because a run need not belong to a workflow step or a schedule.
    /// </summary>
    public Guid? WorkflowRunId { get; init; }
    public Guid? WorkflowStepId { get; init; }
    public Guid? ScheduleId { get; init; }
    public string TaskName { get; init; } = "";
    /// <summary>
    /// The JsonIgnore attribute keeps this label out of System.Text.Json output, so it is not
    /// carried in the serialized form.
    /// </summary>
    [JsonIgnore]
    public string TaskTypeLabel { get; init; } = "";
    [JsonIgnore]
    public string DisplayTaskName => TaskTypeLabels.DisplayName(TaskName, TaskTypeLabel, Engine);
    public SpreadsheetEngineKind Engine { get; init; }
    public TaskRunStatus Status { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? FinishedAtUtc { get; init; }
    public int AttemptNumber { get; init; }
    public DateTimeOffset AvailableAtUtc { get; init; }
    public string SnapshotJson { get; init; } = "";
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public long RowVersion { get; init; }
}
