/*
 * Immutable records for a workflow run and its step runs. A step run holds the IDs of its own
 * workflow run and of the root run. A workflow run may hold its parent run and parent step run,
 * which links nested runs back up their chain.
 */
namespace ElnoRa.Core;

public sealed record WorkflowStepRunRecord
{
    public Guid Id { get; init; }
    public Guid RootWorkflowRunId { get; init; }
    public Guid WorkflowRunId { get; init; }
    public Guid WorkflowStepId { get; init; }
    public int Order { get; init; }
    public WorkflowStepKind Kind { get; init; }
    public Guid TargetDefinitionId { get; init; }
    /// <summary>
    /// Both IDs are nullable, and this record does not ensure that only one is set.
    /// </summary>
    public Guid? TaskRunId { get; init; }
    public Guid? ChildWorkflowRunId { get; init; }
    public TaskRunStatus Status { get; init; }
    public FailurePolicy FailurePolicy { get; init; } = FailurePolicy.Continue;
    public string SnapshotJson { get; init; } = "";
    /// <summary>
    /// SummaryJson starts as an empty JSON object, while SnapshotJson starts as an empty string,
    /// which is not valid JSON.
    /// </summary>
    public string SummaryJson { get; init; } = "{}";
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? FinishedAtUtc { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public long RowVersion { get; init; }
}

public sealed record WorkflowRunRecord
{
    public Guid Id { get; init; }
    public Guid RootRunId { get; init; }
    public Guid? ParentWorkflowRunId { get; init; }
    public Guid? ParentStepRunId { get; init; }
    public int Depth { get; init; }
    public Guid WorkflowDefinitionId { get; init; }
    public Guid? ScheduleId { get; init; }
    /// <summary>
    /// The run status is free text and empty by default, unlike the step record's enum status.
    /// </summary>
    public string Status { get; init; } = "";
    public string SnapshotJson { get; init; } = "";
    public string SummaryJson { get; init; } = "{}";
    public string ResultPath { get; init; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? FinishedAtUtc { get; init; }
    public long RowVersion { get; init; }
}
