/*
 * Exercises ElnoRaRepository against a real temp home, covering catalogue persistence across a
 * reopen, reference checks on workflow save and delete, the run status machine with needs-review,
 * lock reconciliation, schedule enqueueing and workflow step release. Each test builds its own
 * InfrastructureTestHome, so no state carries between tests. Run status changes only through
 * Transition, which takes the expected current status and returns false when it does not match.
 */
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Tests.Infrastructure;

public sealed class RepositoryTests
{
    [Fact]
    public void Catalogue_survives_a_second_initialize()
    {
        using var home = new InfrastructureTestHome();
        var task = InfrastructureTestHome.ExcelTask();
        home.Repository.SaveTask(task);
        var workflow = new WorkflowDefinition { Name = "Close", Steps = [new WorkflowStep { TaskDefinitionId = task.Id, Order = 1 }] };
        home.Repository.SaveWorkflow(workflow);

        // The repository is rebuilt over the same paths, so the checks below can only see what was
        // persisted.
        home.Reopen();

        Assert.Equal(task.Id, Assert.Single(home.Repository.ListTasks()).Id);
        Assert.Equal(task.InputPaths, home.Repository.GetTask(task.Id)!.InputPaths);
        // The nested Single calls require exactly one workflow with exactly one step, and that
        // step's saved id must come back unchanged.
        Assert.Equal(workflow.Steps[0].Id, Assert.Single(Assert.Single(home.Repository.ListWorkflows()).Steps).Id);
        // The leaf tasks of this workflow must be exactly the one task its single step points to.
        Assert.Equal([task.Id], home.Repository.ListWorkflowLeafTasks(workflow.Id).Select(item => item.Id));
    }

    [Fact]
    public void Workflow_save_refuses_a_missing_task_and_delete_refuses_a_referenced_workflow()
    {
        using var home = new InfrastructureTestHome();
        // The step names a random Guid that matches no saved task, so the save must throw, and the
        // Empty check shows nothing was partly stored.
        Assert.ThrowsAny<InvalidOperationException>(() => home.Repository.SaveWorkflow(
            new WorkflowDefinition { Name = "Broken", Steps = [new WorkflowStep { TaskDefinitionId = Guid.NewGuid(), Order = 1 }] }));
        Assert.Empty(home.Repository.ListWorkflows());

        var task = InfrastructureTestHome.ExcelTask();
        home.Repository.SaveTask(task);
        var child = new WorkflowDefinition { Name = "Child", Steps = [new WorkflowStep { TaskDefinitionId = task.Id, Order = 1 }] };
        home.Repository.SaveWorkflow(child);
        // Parent's step points at Child as a nested workflow rather than at a task.
        home.Repository.SaveWorkflow(new WorkflowDefinition { Name = "Parent", Steps = [new WorkflowStep { WorkflowDefinitionId = child.Id, Order = 1 }] });

        // Parent still references Child, so deleting Child must throw and leave it in place.
        Assert.Throws<InvalidOperationException>(() => home.Repository.DeleteWorkflow(child.Id));
        Assert.NotNull(home.Repository.GetWorkflow(child.Id));
    }

    [Fact]
    public void Queued_run_walks_to_success_and_to_needs_review()
    {
        using var home = new InfrastructureTestHome();
        var task = InfrastructureTestHome.ExcelTask();
        home.Repository.SaveTask(task);
        var first = home.Repository.QueueTask(task.Id);
        var second = home.Repository.QueueTask(task.Id);
        // Both sides are sorted because the order in which ListReadyRuns returns runs is not part
        // of the check.
        Assert.Equal(new[] { first, second }.Order(), home.Repository.ListReadyRuns().Select(item => item.Id).Order());

        Assert.True(home.Repository.Transition(first, TaskRunStatus.Ready, TaskRunStatus.Running));
        Assert.Single(home.Repository.ListActiveRuns());
        Assert.True(home.Repository.Transition(first, TaskRunStatus.Running, TaskRunStatus.Succeeded));
        // The run is already Succeeded, not Running, so this compare-and-set returns false and the
        // stored status stays Succeeded.
        Assert.False(home.Repository.Transition(first, TaskRunStatus.Running, TaskRunStatus.Failed));
        Assert.Equal(TaskRunStatus.Succeeded, home.Repository.GetRun(first)!.Status);

        Assert.True(home.Repository.Transition(second, TaskRunStatus.Ready, TaskRunStatus.Running));
        // MarkNeedsReview moves the Running run to NeedsReview with a reason, together with the
        // event record passed in.
        Assert.True(home.Repository.MarkNeedsReview(second, "Worker lost", new TaskEventRecord { EventCode = "TASK_NEEDS_REVIEW", TaskRunId = second, TaskName = task.Name }));
        Assert.Equal(TaskRunStatus.NeedsReview, home.Repository.GetRun(second)!.Status);
        // Resolving with ConfirmedSucceeded turns the run into Succeeded, after which neither run
        // is Ready.
        Assert.True(home.Repository.ResolveNeedsReview(second, NeedsReviewResolution.ConfirmedSucceeded, "Output checked", "operator"));
        Assert.Equal(TaskRunStatus.Succeeded, home.Repository.GetRun(second)!.Status);
        Assert.Empty(home.Repository.ListReadyRuns());
    }

    [Fact]
    public void Scheduler_recovery_keeps_the_locks_of_a_dispatching_run_and_releases_a_finished_one()
    {
        using var home = new InfrastructureTestHome();
        var task = InfrastructureTestHome.ExcelTask();
        home.Repository.SaveTask(task);
        var dispatching = home.Repository.QueueTask(task.Id);
        var finished = home.Repository.QueueTask(task.Id);
        // Each run locks a different file resource on a five-minute lease, and the out value is
        // discarded.
        Assert.True(home.Repository.TryAcquireResources(dispatching, ["file:/data/a.xlsx"], TimeSpan.FromMinutes(5), out _));
        Assert.True(home.Repository.TryAcquireResources(finished, ["file:/data/b.xlsx"], TimeSpan.FromMinutes(5), out _));
        Assert.True(home.Repository.Transition(finished, TaskRunStatus.Ready, TaskRunStatus.Running));
        Assert.True(home.Repository.Transition(finished, TaskRunStatus.Running, TaskRunStatus.Succeeded));

        // Only the lock held by the run that reached Succeeded is released, giving a count of 1.
        // The still Ready run keeps its lock. Backup creation is turned off for the test.
        Assert.Equal(1, home.Repository.ReconcileSchedulerState(createBackup: false).ReleasedResourceLocks);
        Assert.True(home.Repository.OwnsResources(dispatching, ["file:/data/a.xlsx"], DateTimeOffset.UtcNow));
    }

    [Fact]
    public void Due_schedule_enqueues_one_run_for_its_fire_time()
    {
        using var home = new InfrastructureTestHome();
        var task = InfrastructureTestHome.ExcelTask();
        home.Repository.SaveTask(task);
        home.Repository.SaveSchedule(new ScheduleDefinition
        {
            Name = "Daily", TaskDefinitionId = task.Id, Kind = ScheduleKind.Daily, TimeZoneId = "UTC", LocalStart = DateTime.UtcNow.Date.AddHours(6)
        });
        // Saving the schedule is expected to set NextFireUtc, and the checks below use that value
        // as the boundary.
        var fireTime = Assert.Single(home.Repository.ListSchedules()).NextFireUtc!.Value;

        // One second before the fire time nothing is due. At the fire time exactly one run is
        // enqueued. A second call at the same instant enqueues none, because NextFireUtc has
        // already moved past fireTime, as the last line confirms.
        Assert.Equal(0, home.Repository.EnqueueDueSchedules(fireTime.AddSeconds(-1)));
        Assert.Equal(1, home.Repository.EnqueueDueSchedules(fireTime));
        Assert.Equal(0, home.Repository.EnqueueDueSchedules(fireTime));

        var run = Assert.Single(home.Repository.ListReadyRuns());
        Assert.NotNull(run.ScheduleId);
        Assert.True(Assert.Single(home.Repository.ListSchedules()).NextFireUtc > fireTime);
    }

    [Fact]
    public void Workflow_run_releases_the_next_step_when_its_predecessor_succeeds()
    {
        using var home = new InfrastructureTestHome();
        var extract = InfrastructureTestHome.ExcelTask("Extract");
        var publish = InfrastructureTestHome.ExcelTask("Publish");
        home.Repository.SaveTask(extract);
        home.Repository.SaveTask(publish);
        var first = new WorkflowStep { TaskDefinitionId = extract.Id, Order = 1 };
        var workflow = new WorkflowDefinition
        {
            Name = "Close",
            Steps = [first, new WorkflowStep { TaskDefinitionId = publish.Id, Order = 2, DependsOnStepIds = [first.Id] }]
        };
        home.Repository.SaveWorkflow(workflow);

        // Only the Extract step has no dependency, so it is the single Ready run once the workflow
        // is queued.
        var root = home.Repository.QueueWorkflow(workflow.Id);
        var ready = Assert.Single(home.Repository.ListReadyRuns());
        Assert.Equal("Extract", ready.TaskName);

        Assert.True(home.Repository.Transition(ready.Id, TaskRunStatus.Ready, TaskRunStatus.Running));
        Assert.True(home.Repository.Transition(ready.Id, TaskRunStatus.Running, TaskRunStatus.Succeeded));
        // After Extract succeeds, RefreshWorkflowReadiness is called so the dependent Publish step
        // becomes Ready.
        home.Repository.RefreshWorkflowReadiness();

        Assert.Equal("Publish", Assert.Single(home.Repository.ListReadyRuns()).TaskName);
        // The root workflow run stays RUNNING while Publish has yet to finish.
        Assert.Equal("RUNNING", home.Repository.GetWorkflowRun(root)!.Status);
    }
}
