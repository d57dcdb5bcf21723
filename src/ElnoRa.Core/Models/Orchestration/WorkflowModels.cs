/*
 * Records describe workflows, their ordered steps, dependencies and artifact bindings. Static
 * rules check binding parameter names and relative paths, and a resolver picks the failure policy
 * for a task run, falling back from a step override to the workflow default, or to the task's own
 * policy when no matching step is found.
 */
namespace ElnoRa.Core;

public sealed record WorkflowStep
{
    /// <summary>
    /// Stays null unless Kind is set, so Kind can derive a default from WorkflowDefinitionId.
    /// </summary>
    private WorkflowStepKind? _declaredKind;

    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TaskDefinitionId { get; init; }
    public Guid? WorkflowDefinitionId { get; init; }
    public int Order { get; init; }
    public IReadOnlyList<Guid> DependsOnStepIds { get; init; } = Array.Empty<Guid>();
    public DependencyCondition DependencyCondition { get; init; }
    public FailurePolicy? FailurePolicyOverride { get; init; }
    public bool AllowParallel { get; init; }
    public IReadOnlyList<WorkflowArtifactBinding> ArtifactBindings { get; init; } = Array.Empty<WorkflowArtifactBinding>();
    /// <summary>
    /// A set kind wins; otherwise a step with a workflow definition id is a Subworkflow and any
    /// other step is a Task.
    /// </summary>
    public WorkflowStepKind Kind { get => _declaredKind ?? (WorkflowDefinitionId.HasValue ? WorkflowStepKind.Subworkflow : WorkflowStepKind.Task); init => _declaredKind = value; }
}

public sealed record WorkflowDefinition
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public int MaxConcurrency { get; init; } = 1;
    public bool Enabled { get; init; } = true;
    public FailurePolicy DefaultFailurePolicy { get; init; } = FailurePolicy.Continue;
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public IReadOnlyList<WorkflowStep> Steps { get; init; } = Array.Empty<WorkflowStep>();
}

public sealed record WorkflowArtifactBinding
{
    public string TargetParameter { get; init; } = "";
    public Guid SourceStepId { get; init; }
    public string ArtifactRelativePath { get; init; } = "";
    public WorkflowArtifactPathKind PathKind { get; init; }
}

public static class WorkflowArtifactBindingRules
{
    public const int MaximumBindingsPerStep = 64;

    public static bool IsValidTargetParameter(string? value)
    {
        // Requires a leading letter, then only letters, digits, hyphens, dots or underscores:
        // "out.file" passes, "1out" and "out file" fail.
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= MaximumBindingsPerStep
            && char.IsLetter(value[0])
            && value.All(character => char.IsLetterOrDigit(character)
                || character is '-' or '.' or '_');
    }

    public static bool IsSafeRelativePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512)
        {
            return false;
        }

        // Rooted paths and characters such as ':' or '*' are refused before segments are checked.
        if (Path.IsPathRooted(value)
            || value.IndexOfAny(['\0', ':', '*', '?', '"', '<', '>', '|']) >= 0)
        {
            return false;
        }

        // Backslashes act as separators, so "a\..\b" fails like "a/../b"; empty segments fail too,
        // rejecting "a//b" and a trailing slash.
        return value.Replace('\\', '/').Split('/').All(segment =>
            !string.IsNullOrWhiteSpace(segment)
            && segment is not "."
            && segment is not "..");
    }
}

public sealed class WorkflowArtifactBindingException : Exception
{
    public WorkflowArtifactBindingException(string message) : base(message)
    {
    }
}

public static class WorkflowFailurePolicyResolver
{
    public static FailurePolicy Resolve(
        TaskDefinition task,
        WorkflowDefinition? workflow,
        Guid? workflowStepId)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (workflow is null || workflowStepId is not { } stepId)
        {
            return task.FailurePolicy;
        }

        // A step id not in this workflow falls back to the task's policy, not the workflow
        // default.
        var step = workflow.Steps.FirstOrDefault(item => item.Id == stepId);
        if (step is null)
        {
            return task.FailurePolicy;
        }

        // Once the step is found the task's policy is ignored: the override wins, else the
        // workflow default.
        return step.FailurePolicyOverride ?? workflow.DefaultFailurePolicy;
    }
}
