using ElnoRa.Core;

namespace ElnoRa.Desktop;

/// <summary>
/// Represents one task or sub-workflow available in the custom workflow editor.
/// </summary>
internal sealed record WorkflowEditorItem
{
    /// <summary>
    /// Gets the task definition id for task choices.
    /// </summary>
    public Guid? TaskDefinitionId { get; init; }

    /// <summary>
    /// Gets the workflow definition id for sub-workflow choices.
    /// </summary>
    public Guid? WorkflowDefinitionId { get; init; }

    /// <summary>
    /// Gets the task definition when this item is a task choice.
    /// </summary>
    public TaskDefinition? Task { get; init; }

    /// <summary>
    /// Gets the visible item label.
    /// </summary>
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// Gets the editable step when this item represents a sub-workflow placeholder.
    /// </summary>
    public WorkflowStep? OriginalStep { get; init; }

    /// <summary>
    /// Gets a stable key combining the item kind and its target id.
    /// </summary>
    public string Key => WorkflowDefinitionId is { } workflowDefinitionId
        ? $"workflow:{workflowDefinitionId:D}"
        : $"task:{TaskDefinitionId:D}";

    /// <summary>
    /// Creates a task-choice item.
    /// </summary>
    /// <param name="task">Task definition to wrap.</param>
    /// <returns>Workflow editor item wrapping the given task.</returns>
    public static WorkflowEditorItem ForTask(TaskDefinition task) => new()
    {
        TaskDefinitionId = task.Id,
        Task = task,
        DisplayName = $"[Task] {task.DisplayName}"
    };

    /// <summary>
    /// Creates a sub-workflow choice item.
    /// </summary>
    /// <param name="workflow">Workflow definition to wrap.</param>
    /// <returns>Workflow editor item wrapping the given workflow.</returns>
    public static WorkflowEditorItem ForWorkflow(WorkflowDefinition workflow) => new()
    {
        WorkflowDefinitionId = workflow.Id,
        DisplayName = $"[Sub-workflow] {workflow.Name}"
    };
}
