/*
 * Tests WorkflowPlanner in two ways. ReadySteps takes a workflow and the known run statuses keyed
 * by step Id, and returns the steps whose dependencies meet their DependencyCondition.
 * ValidateAcyclic refuses a dependency cycle and a repeated Order value.
 */
using ElnoRa.Core;

namespace ElnoRa.Tests.Core;

public sealed class WorkflowPlannerTests
{
    /// <summary>
    /// Builds a step with a new TaskDefinitionId. Its Id is not set here, and the tests use that Id
    /// to wire dependencies between steps.
    /// </summary>
    private static WorkflowStep Step(int order, DependencyCondition condition = DependencyCondition.OnSuccess, params Guid[] dependsOn)
        => new() { TaskDefinitionId = Guid.NewGuid(), Order = order, DependencyCondition = condition, DependsOnStepIds = dependsOn };

    [Fact]
    public void Ready_steps_wait_for_their_dependencies()
    {
        var extract = Step(1);
        var report = Step(2, DependencyCondition.OnSuccess, extract.Id);
        var cleanup = Step(3, DependencyCondition.OnCompletion, extract.Id);
        var workflow = new WorkflowDefinition { Steps = [extract, report, cleanup] };

        // With no statuses known, only extract, which has no dependencies, is ready.
        Assert.Equal([extract.Id], WorkflowPlanner.ReadySteps(workflow, new Dictionary<Guid, TaskRunStatus>()).Select(step => step.Id));
        var failed = WorkflowPlanner.ReadySteps(workflow, new Dictionary<Guid, TaskRunStatus> { [extract.Id] = TaskRunStatus.Failed });
        // After extract fails, the OnSuccess report stays blocked and the OnCompletion cleanup
        // runs. Extract itself is not offered again once it has a status.
        Assert.Equal([cleanup.Id], failed.Select(step => step.Id));
        var succeeded = WorkflowPlanner.ReadySteps(workflow, new Dictionary<Guid, TaskRunStatus> { [extract.Id] = TaskRunStatus.Succeeded });
        // After success both dependants are ready and come back in Order, report (2) before
        // cleanup (3).
        Assert.Equal([report.Id, cleanup.Id], succeeded.Select(step => step.Id));
    }

    [Fact]
    public void Cycles_and_duplicate_orders_are_refused()
    {
        var first = Step(1);
        var second = Step(2, DependencyCondition.OnSuccess, first.Id);
        // `with` keeps first's Id, so first now depends on second while second still depends on
        // first.
        var cycle = new WorkflowDefinition { Steps = [first with { DependsOnStepIds = [second.Id] }, second] };
        Assert.Throws<InvalidOperationException>(() => WorkflowPlanner.ValidateAcyclic(cycle));
        // Step(1) has no dependencies, so this workflow has no cycle and is refused only for the
        // repeated Order 1.
        var sameOrder = new WorkflowDefinition { Steps = [first, Step(1)] };
        Assert.Throws<InvalidOperationException>(() => WorkflowPlanner.ValidateAcyclic(sameOrder));
    }
}
