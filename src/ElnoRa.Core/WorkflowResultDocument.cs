/*
 * Immutable records for the result of a workflow run, nested as run, then steps, then the
 * artifacts of each step. SchemaVersion defaults to 1, and the string and list properties default
 * to empty values rather than null, so a partly filled document still has no null text or
 * collections.
 */
namespace ElnoRa.Core;

public sealed record WorkflowResultDocument
{
    public int SchemaVersion { get; init; } = 1;
    public Guid WorkflowRunId { get; init; }
    public Guid RootWorkflowRunId { get; init; }
    public Guid WorkflowDefinitionId { get; init; }
    public string WorkflowName { get; init; } = "";
    public string Status { get; init; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset FinishedAtUtc { get; init; }
    public IReadOnlyList<WorkflowResultStepDocument> Steps { get; init; } = [];
}

public sealed record WorkflowResultStepDocument
{
    public Guid WorkflowStepId { get; init; }
    public WorkflowStepKind Kind { get; init; }
    public Guid TargetDefinitionId { get; init; }
    public TaskRunStatus Status { get; init; }
    /// <summary>
    /// Both ids are nullable, so a step can have no linked task run and no linked child workflow
    /// run.
    /// </summary>
    public Guid? TaskRunId { get; init; }
    public Guid? ChildWorkflowRunId { get; init; }
    public string ChildResultPath { get; init; } = "";
    public string ErrorCode { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
    /// <summary>
    /// Starts as an empty list, so a step with no artifacts needs no null check.
    /// </summary>
    public IReadOnlyList<WorkflowResultArtifactDocument> Artifacts { get; init; } = [];
}

public sealed record WorkflowResultArtifactDocument
{
    public string RelativePath { get; init; } = "";

    public string Path { get; init; } = "";

    public long SizeBytes { get; init; }

    public string Sha256 { get; init; } = "";

    public TaskArtifactStatus Status { get; init; }
}
