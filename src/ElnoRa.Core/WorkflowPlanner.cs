/*
 * Validates workflow definitions and picks the steps that may run next. ValidateAcyclic checks one
 * workflow's own steps: IDs, orders, targets, artifact bindings and the dependency graph.
 * ReadySteps calls it before filtering by recorded statuses. ValidateHierarchy walks nested
 * subworkflows depth-first and runs ValidateAcyclic on each one, enforcing limits on depth, total
 * expanded steps and total dependency edges. The walk caches resolved subworkflows and tracks the
 * current chain of workflows to reject recursion.
 */
using System.Text.Json;

namespace ElnoRa.Core;

public static class WorkflowPlanner
{
    /// <summary>
    /// Default nesting limit, counted with the root workflow at depth 1; MaximumHierarchyDepth is
    /// the same value under a second name.
    /// </summary>
    public const int MaxHierarchyDepth = 8;
    public const int MaximumHierarchyDepth = MaxHierarchyDepth;
    /// <summary>
    /// Hierarchy-wide caps are summed over every subworkflow reference, so a subworkflow used twice
    /// counts twice.
    /// </summary>
    public const int MaximumExpandedSteps = 2000;
    public const int MaximumExpandedDependencyEdges = 20000;

    /// <summary>
    /// A step is ready when it has no recorded status or is Pending, and every dependency has a
    /// recorded status that meets its DependencyCondition. A step with no dependencies is ready at
    /// once, while a dependency missing from stepStatuses holds the step back. The result is sorted
    /// by Order.
    /// </summary>
    public static IReadOnlyList<WorkflowStep> ReadySteps(
        WorkflowDefinition workflow,
        IReadOnlyDictionary<Guid, TaskRunStatus> stepStatuses)
    {
        ValidateAcyclic(workflow);
        return workflow.Steps
            .Where(step => !stepStatuses.TryGetValue(step.Id, out var status) ||
                           status == TaskRunStatus.Pending)
            .Where(step => step.DependsOnStepIds.All(dependency =>
                stepStatuses.TryGetValue(dependency, out var status) &&
                DependencySatisfied(step.DependencyCondition, status)))
            .OrderBy(step => step.Order)
            .ToArray();
    }

    /// <summary>
    /// Throws InvalidOperationException at the first broken rule. Structure is checked before
    /// bindings and the graph, so later checks can rely on non-null steps, unique IDs and non-null
    /// dependency lists.
    /// </summary>
    public static void ValidateAcyclic(WorkflowDefinition workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        if (workflow.Id == Guid.Empty)
        {
            throw new InvalidOperationException("The workflow ID must not be empty.");
        }

        if (workflow.Steps is null)
        {
            throw new InvalidOperationException("The workflow steps must not be empty.");
        }

        // Materialised once so every check below reads the same snapshot.
        var steps = workflow.Steps.ToArray();
        if (steps.Any(step => step is null))
        {
            throw new InvalidOperationException(
                "The workflow steps must not contain null values.");
        }

        if (steps.Any(step => step.Id == Guid.Empty))
        {
            throw new InvalidOperationException("The workflow step ID must not be empty.");
        }

        var duplicateIds = steps.GroupBy(step => step.Id)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToArray();
        if (duplicateIds.Length > 0)
        {
            throw new InvalidOperationException(
                $"Duplicate workflow step IDs: {string.Join(", ", duplicateIds)}");
        }

        var duplicateOrders = steps.GroupBy(step => step.Order)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToArray();
        if (duplicateOrders.Length > 0)
        {
            throw new InvalidOperationException(
                $"Duplicate workflow step orders: {string.Join(", ", duplicateOrders)}");
        }

        // Targets and dependency lists are checked for all steps before the binding loop, which
        // calls DependsOnStepIds.Contains.
        foreach (var step in steps)
        {
            ValidateStepTarget(step);
            if (step.DependsOnStepIds is null)
            {
                throw new InvalidOperationException(
                    $"The workflow step dependencies must not be empty: {step.Id}");
            }
        }

        foreach (var step in steps)
        {
            // A step may hold at most 64 bindings and only task steps may hold any; target
            // parameter names must be unique ignoring case.
            if (step.ArtifactBindings is null || step.ArtifactBindings.Count > 64)
            {
                throw new InvalidOperationException(
                    $"Workflow artifact binding count is invalid: {step.Id}");
            }

            if (step.Kind != WorkflowStepKind.Task && step.ArtifactBindings.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Only task steps may consume workflow artifacts: {step.Id}");
            }

            if (step.ArtifactBindings.GroupBy(item => item.TargetParameter, StringComparer.OrdinalIgnoreCase)
                .Any(group => group.Count() > 1))
            {
                throw new InvalidOperationException(
                    $"Workflow artifact target parameters must be unique: {step.Id}");
            }

            // Requiring each binding's source to be a direct dependency ties every artifact to a
            // step that ReadySteps makes this step wait on.
            foreach (var binding in step.ArtifactBindings)
            {
                if (!WorkflowArtifactBindingRules.IsValidTargetParameter(binding.TargetParameter) ||
                    binding.SourceStepId == Guid.Empty ||
                    !step.DependsOnStepIds.Contains(binding.SourceStepId) ||
                    !WorkflowArtifactBindingRules.IsSafeRelativePath(binding.ArtifactRelativePath) ||
                    !Enum.IsDefined(binding.PathKind))
                {
                    throw new InvalidOperationException(
                        $"Workflow artifact binding is invalid: {step.Id}");
                }
            }
        }

        var byId = steps.ToDictionary(item => item.Id);
        var visiting = new HashSet<Guid>();
        var visited = new HashSet<Guid>();

        // Depth-first search with two sets: visiting holds steps on the current path, and visited
        // holds steps whose dependencies are fully checked. If A depends on B and B on A, Visit(A)
        // marks A, Visit(B) marks B, then Visit(A) fails to add A again and throws. A step that
        // depends on itself fails the same way.
        void Visit(Guid id)
        {
            if (visited.Contains(id))
            {
                return;
            }

            // Catches a dependency that names an ID that is not a step in this workflow.
            if (!byId.ContainsKey(id))
            {
                throw new InvalidOperationException(
                    $"The workflow dependency does not exist: {id}");
            }

            if (!visiting.Add(id))
            {
                throw new InvalidOperationException(
                    "The workflow contains a circular dependency.");
            }

            foreach (var dependency in byId[id].DependsOnStepIds)
            {
                Visit(dependency);
            }

            visiting.Remove(id);
            visited.Add(id);
        }

        // Starting from every step reaches groups of steps that are not linked to the rest, and
        // visited keeps each step from being explored twice.
        foreach (var step in steps)
        {
            Visit(step.Id);
        }
    }

    /// <summary>
    /// Passes a check that accepts every task ID, so only the workflows, their nesting and the
    /// limits are validated.
    /// </summary>
    public static void ValidateHierarchy(
        WorkflowDefinition root,
        Func<Guid, WorkflowDefinition?> workflowResolver,
        int maximumDepth = MaximumHierarchyDepth,
        int maximumExpandedSteps = MaximumExpandedSteps,
        int maximumExpandedDependencyEdges = MaximumExpandedDependencyEdges)
    {
        ValidateHierarchy(
            root,
            _ => true,
            workflowResolver,
            maximumDepth,
            maximumExpandedSteps,
            maximumExpandedDependencyEdges);
    }

    public static void ValidateHierarchy(
        WorkflowDefinition root,
        IReadOnlyDictionary<Guid, TaskDefinition> taskDefinitions,
        IReadOnlyDictionary<Guid, WorkflowDefinition> workflowDefinitions,
        int maximumDepth = MaximumHierarchyDepth,
        int maximumExpandedSteps = MaximumExpandedSteps,
        int maximumExpandedDependencyEdges = MaximumExpandedDependencyEdges)
    {
        ArgumentNullException.ThrowIfNull(taskDefinitions);
        ArgumentNullException.ThrowIfNull(workflowDefinitions);
        // The resolver answers the root's own ID with root and otherwise looks up
        // workflowDefinitions, returning null for unknown IDs so the core walk reports a missing
        // subworkflow.
        ValidateHierarchy(
            root,
            taskDefinitions.ContainsKey,
            id => id == root.Id
                ? root
                : workflowDefinitions.TryGetValue(id, out var workflow)
                    ? workflow
                    : null,
            maximumDepth,
            maximumExpandedSteps,
            maximumExpandedDependencyEdges);
    }

    public static void ValidateHierarchy(
        WorkflowDefinition root,
        Func<Guid, bool> taskExists,
        Func<Guid, WorkflowDefinition?> workflowResolver,
        int maximumDepth = MaximumHierarchyDepth,
        int maximumExpandedSteps = MaximumExpandedSteps,
        int maximumExpandedDependencyEdges = MaximumExpandedDependencyEdges)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(taskExists);
        ArgumentNullException.ThrowIfNull(workflowResolver);
        if (maximumDepth < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumDepth));
        }
        if (maximumExpandedSteps < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumExpandedSteps));
        }
        if (maximumExpandedDependencyEdges < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumExpandedDependencyEdges));
        }

        // The cache is seeded with root, and each subworkflow ID is resolved at most once however
        // many steps reference it.
        var definitions = new Dictionary<Guid, WorkflowDefinition>
        {
            [root.Id] = root
        };
        // Holds the workflows on the chain from root to the one being visited, so the same child
        // may still appear in separate branches.
        var activePath = new HashSet<Guid>();
        int expandedStepCount = 0;
        int expandedDependencyEdgeCount = 0;

        void Visit(WorkflowDefinition workflow, int depth)
        {
            // Root is visited at depth 1, so with the default limit of 8 the eighth nesting level
            // passes and a ninth throws.
            if (depth > maximumDepth)
            {
                throw new InvalidOperationException(
                    $"Workflow nesting depth exceeds the limit {maximumDepth}: {workflow.Id}");
            }
            var workflowSteps = workflow.Steps
                ?? throw new InvalidOperationException(
                    "The workflow steps must not be empty.");
            // Comparing against the remaining budget keeps the sum from overflowing: with a limit
            // of 2000 and 1990 steps already counted, a 15-step workflow fails because 15 > 10.
            if (workflowSteps.Count > maximumExpandedSteps - expandedStepCount)
            {
                throw new InvalidOperationException(
                    $"Workflow expanded step count exceeds the limit {maximumExpandedSteps}.");
            }
            int remainingDependencyEdges = maximumExpandedDependencyEdges -
                expandedDependencyEdgeCount;
            int dependencyEdgeCount = 0;
            foreach (var candidate in workflowSteps)
            {
                if (candidate is null)
                {
                    throw new InvalidOperationException(
                        "The workflow steps must not contain null values.");
                }
                if (candidate.DependsOnStepIds is null)
                {
                    throw new InvalidOperationException(
                        $"The workflow step dependencies must not be empty: {candidate.Id}");
                }
                // Applies the same remaining-budget test step by step, using this workflow's
                // running edge total before anything is committed.
                if (candidate.DependsOnStepIds.Count > remainingDependencyEdges -
                    dependencyEdgeCount)
                {
                    throw new InvalidOperationException(
                        "Workflow expanded dependency edges exceed the limit " +
                        $"{maximumExpandedDependencyEdges}.");
                }
                dependencyEdgeCount += candidate.DependsOnStepIds.Count;
            }
            // Totals are committed only after the whole workflow fits, and before its children are
            // visited, so each child is checked against the budget its parent left.
            expandedStepCount += workflowSteps.Count;
            expandedDependencyEdgeCount += dependencyEdgeCount;
            ValidateAcyclic(workflow);
            // Rejects a workflow that is already on the active chain.
            if (!activePath.Add(workflow.Id))
            {
                throw new InvalidOperationException(
                    $"The workflow contains a recursive reference: {workflow.Id}");
            }

            try
            {
                foreach (var step in workflowSteps)
                {
                    // Task steps end the descent here, and taskExists decides whether the
                    // referenced task is known.
                    if (step.Kind == WorkflowStepKind.Task)
                    {
                        if (!taskExists(step.TaskDefinitionId))
                        {
                            throw new InvalidOperationException(
                                $"The workflow task does not exist: {step.TaskDefinitionId}");
                        }
                        continue;
                    }

                    // Non-task steps are read as subworkflow references; ValidateAcyclic above has
                    // required a Subworkflow step to carry a non-null, non-empty
                    // WorkflowDefinitionId.
                    var childId = step.WorkflowDefinitionId!.Value;
                    if (activePath.Contains(childId))
                    {
                        throw new InvalidOperationException(
                            $"The workflow contains a recursive reference: {childId}");
                    }

                    if (!definitions.TryGetValue(childId, out var child))
                    {
                        child = workflowResolver(childId)
                            ?? throw new InvalidOperationException(
                                $"The subworkflow does not exist: {childId}");
                        // A resolver that returns a workflow other than the one requested is
                        // rejected before the result enters the cache.
                        if (child.Id != childId)
                        {
                            throw new InvalidOperationException(
                                "The resolved subworkflow ID does not match: " +
                                $"expected {childId}, actual {child.Id}");
                        }

                        definitions.Add(childId, child);
                    }
                    // Cached children are still visited for each reference, so their steps and
                    // edges count toward the limits every time.
                    Visit(child, depth + 1);
                }
            }
            finally
            {
                // Runs on success and on exception, so the active chain never keeps a workflow
                // whose visit has ended.
                activePath.Remove(workflow.Id);
            }
        }

        Visit(root, 1);
    }

    /// <summary>
    /// Rejects undefined enum values. It then requires a task step to name a non-empty task and no
    /// workflow, and a subworkflow step to name a non-empty workflow and no task.
    /// </summary>
    private static void ValidateStepTarget(WorkflowStep step)
    {
        if (!Enum.IsDefined(step.Kind))
        {
            throw new InvalidOperationException(
                $"The workflow step kind is invalid: {step.Kind}");
        }

        if (!Enum.IsDefined(step.DependencyCondition))
        {
            throw new InvalidOperationException(
                "The workflow dependency condition is invalid: " +
                $"{step.DependencyCondition}");
        }

        if (step.FailurePolicyOverride is { } failurePolicy &&
            !Enum.IsDefined(failurePolicy))
        {
            throw new InvalidOperationException(
                $"The workflow failure policy is invalid: {failurePolicy}");
        }

        switch (step.Kind)
        {
            case WorkflowStepKind.Task:
                if (step.TaskDefinitionId == Guid.Empty ||
                    step.WorkflowDefinitionId is not null)
                {
                    throw new InvalidOperationException(
                        $"A task step must reference exactly one task: {step.Id}");
                }
                break;

            case WorkflowStepKind.Subworkflow:
                if (step.TaskDefinitionId != Guid.Empty ||
                    step.WorkflowDefinitionId is null ||
                    step.WorkflowDefinitionId == Guid.Empty)
                {
                    throw new InvalidOperationException(
                        "A subworkflow step must reference exactly one subworkflow: " +
                        $"{step.Id}");
                }
                break;
        }
    }

    /// <summary>
    /// None accepts any recorded status, OnCompletion accepts any status that TaskStateMachine
    /// treats as terminal, and OnSuccess accepts only Succeeded; an unrecognised condition never
    /// releases the step.
    /// </summary>
    private static bool DependencySatisfied(
        DependencyCondition condition,
        TaskRunStatus status) => condition switch
    {
        DependencyCondition.None => true,
        DependencyCondition.OnCompletion => TaskStateMachine.IsTerminal(status),
        DependencyCondition.OnSuccess => status == TaskRunStatus.Succeeded,
        _ => false
    };
}
