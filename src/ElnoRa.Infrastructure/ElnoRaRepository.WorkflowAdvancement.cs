/*
 * Moves stored workflow runs through their lifecycle using conditional SQL updates on task_runs,
 * workflow_step_runs and workflow_runs. Each update matches the status the caller expects, and its
 * change count is summed, so callers can tell whether anything moved. AdvanceSingleWorkflow
 * dispatches on the run's status, skips dependents of failed steps, releases ready steps and then
 * tries to finalize. Finalizing writes a result file and then closes the row. The recovery helpers
 * requeue failed task runs left in running workflows and release or fail review trees once nothing
 * in them still needs review.
 */
using System.Security.Cryptography;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// Requeues Failed or TimedOut task runs whose workflow is still RUNNING, optionally limited to
    /// one root tree, and returns how many were restored.
    /// </summary>
    private int RecoverInterruptedWorkflowRetries(Guid? rootWorkflowRunId)
    {
        // A null root means every tree; otherwise the subquery keeps only workflow runs whose
        // root_run_id matches.
        var workflowScope = rootWorkflowRunId is { } selectedRootWorkflowRunId
            ? " AND workflow_run_id IN (SELECT id FROM workflow_runs WHERE root_run_id=" + Q(selectedRootWorkflowRunId.ToString("D")) + ")"
            : "";
        var candidates = QueryRuns(
            "WHERE status IN (" + $"{(int)TaskRunStatus.Failed},{(int)TaskRunStatus.TimedOut}" + ")"
            + " AND workflow_run_id IN (SELECT id FROM workflow_runs WHERE status='RUNNING')" + workflowScope);
        var restored = 0;
        foreach (var candidate in candidates)
        {
            var snapshot = GetSnapshot(candidate.Id);
            var settings = GetSettings();
            // If the recovery mode is not Off or any of the five Drareria flags is set, every
            // candidate is skipped and the method restores nothing.
            var drareriaV2Active = settings.DrareriaRecoveryControlMode != DrareriaControlMode.Off
                || settings.DrareriaSameRouteRetryEnabled || settings.DrareriaCleanInstanceRestartEnabled
                || settings.DrareriaCheckpointRecoveryEnabled || settings.DrareriaBatchShrinkRecoveryEnabled
                || settings.DrareriaSameEngineVersionFallbackEnabled;
            // Attempts up to RetryCount qualify: with RetryCount 2, attempts 1 and 2 can be
            // restored but attempt 3 cannot.
            if (candidate.AttemptNumber > snapshot.Task.RetryCount
                || !AutomaticRetrySafetyPolicy.Evaluate(snapshot).Allowed || drareriaV2Active) continue;
            // The run becomes Ready but is not available until the retry delay passes; a 30 second
            // delay gives now plus 30 s.
            var delay = DateTimeOffset.UtcNow.AddSeconds(snapshot.Task.RetryDelaySeconds);
            // Matching on the candidate's status read earlier makes this a compare-and-set. If
            // another writer changed the row since QueryRuns, no row is updated and no event is
            // added.
            var changes = ExecuteAndCountChanges(
                "UPDATE task_runs SET" + $" status={(int)TaskRunStatus.Ready}," + " available_at_utc=" + Q(Iso(delay))
                + ",finished_at_utc=NULL, error_code=NULL,error_message=NULL,row_version=row_version+1 WHERE id=" + Q(candidate.Id.ToString("D")) + $" AND status={(int)candidate.Status};");
            if (changes != 1) continue;
            AddEvent(new TaskEventRecord
            {
                EventCode = "TASK_RETRYING", WorkflowRunId = candidate.WorkflowRunId, TaskRunId = candidate.Id,
                TaskName = candidate.TaskName, Engine = candidate.Engine.ToString(),
                Action = "recovered-after-interrupted-failure-commit"
            });
            restored++;
        }
        return restored;
    }

    /// <summary>
    /// Handles every root tree that has a NEEDS_REVIEW workflow run. Once no task run in the tree
    /// is still NeedsReview, the tree is either failed or released back to RUNNING.
    /// </summary>
    private int RestoreResolvedReviewTrees(Guid? selectedRootWorkflowRunId)
    {
        var rootScope = selectedRootWorkflowRunId is { } id ? " AND root_run_id=" + Q(id.ToString("D")) : "";
        var roots = _database.Query(
                "SELECT DISTINCT root_run_id FROM workflow_runs WHERE status='NEEDS_REVIEW'" + rootScope
                + " AND root_run_id IS NOT NULL;")
            .Select(row => Guid.Parse(row["root_run_id"])).ToArray();
        var changed = 0;
        foreach (var root in roots)
        {
            var rootId = Q(root.ToString("D"));
            // A tree with any task run still in NeedsReview is left untouched until a later call.
            if (_database.Query(
                "SELECT 1 AS found FROM task_runs WHERE status=" + ((int)TaskRunStatus.NeedsReview).ToString()
                + " AND workflow_run_id IN (SELECT id FROM workflow_runs WHERE root_run_id=" + rootId + ") LIMIT 1;").Count > 0) continue;
            // A single OF-OUTCOME-002 task run anywhere in the tree sends the whole tree down the
            // failed branch, even if OF-OUTCOME-001 blocked runs also exist.
            var failedOutcomes = _database.Query(
                "SELECT 1 AS found FROM task_runs WHERE error_code=" + Q("OF-OUTCOME-002")
                + " AND workflow_run_id IN (SELECT id FROM workflow_runs WHERE root_run_id=" + rootId + ") LIMIT 1;").Count > 0;
            if (failedOutcomes)
            {
                // Step rows are first refreshed from their task and child runs, deepest workflows
                // first, so each child is synced before its parent.
                foreach (var audited in QueryWorkflowRuns("WHERE root_run_id=" + rootId + " AND status='NEEDS_REVIEW' ORDER BY depth DESC"))
                    changed += SynchronizeWorkflowStepRuns(audited.Id);
                // Any step row still in NeedsReview after syncing is marked Failed with
                // OF-OUTCOME-002.
                changed += ExecuteAndCountChanges(
                    "UPDATE workflow_step_runs SET" + $" status={(int)TaskRunStatus.Failed},finished_at_utc=" + Q(Now()) + ","
                    + "error_code=" + Q("OF-OUTCOME-002") + ",error_message='Manual review confirmed a failed outcome',"
                    + "row_version=row_version+1 WHERE root_workflow_run_id=" + rootId + $" AND status={(int)TaskRunStatus.NeedsReview};");
                // Workflows go to FAILING rather than FAILED, so AdvanceSingleWorkflow later stops
                // their direct children and finalizes them as FAILED.
                changed += ExecuteAndCountChanges(
                    "UPDATE workflow_runs SET status='FAILING',finished_at_utc=NULL,row_version=row_version+1 WHERE root_run_id=" + rootId
                    + " AND status='NEEDS_REVIEW';");
                continue;
            }
            // These runs are read before the update below because afterwards they are Pending and
            // no longer match this filter, and the release events need them.
            var runs = QueryRuns(
                "WHERE workflow_run_id IN (SELECT id FROM workflow_runs WHERE root_run_id=" + rootId + ")"
                + $" AND status={(int)TaskRunStatus.Blocked}" + " AND error_code=" + Q("OF-OUTCOME-001")).ToArray();
            changed += ExecuteAndCountChanges(
                "UPDATE workflow_runs SET status='RUNNING',finished_at_utc=NULL,row_version=row_version+1 WHERE root_run_id=" + rootId
                + " AND status='NEEDS_REVIEW';");
            // Blocked OF-OUTCOME-001 task runs return to Pending with their error cleared, so the
            // planner can pick them up again.
            changed += ExecuteAndCountChanges(
                "UPDATE task_runs SET" + $" status={(int)TaskRunStatus.Pending},finished_at_utc=NULL,"
                + "error_code=NULL,error_message=NULL,row_version=row_version+1 WHERE workflow_run_id IN "
                + "(SELECT id FROM workflow_runs WHERE root_run_id=" + rootId + ")" + $" AND status={(int)TaskRunStatus.Blocked}" + " AND error_code=" + Q("OF-OUTCOME-001") + ";");
            foreach (var run in runs)
                AddEvent(new TaskEventRecord
                {
                    EventCode = "TASK_REVIEW_RELEASED", WorkflowRunId = run.WorkflowRunId, TaskRunId = run.Id,
                    TaskName = run.TaskName, Engine = run.Engine.ToString(),
                    ErrorMessage = "Manual verification is complete, waiting to be scheduled again."
                });
            // The matching step rows are released in the same way, keeping step and task status in
            // line.
            changed += ExecuteAndCountChanges(
                "UPDATE workflow_step_runs SET" + $" status={(int)TaskRunStatus.Pending},finished_at_utc=NULL,"
                + "error_code=NULL,error_message=NULL,row_version=row_version+1 WHERE root_workflow_run_id=" + rootId
                + $" AND status={(int)TaskRunStatus.Blocked}" + " AND error_code=" + Q("OF-OUTCOME-001") + ";");
        }
        return changed;
    }

    /// <summary>
    /// Copies the observed status of each step's task run or child workflow onto the step row and
    /// returns the number of rows changed. A step whose association is missing or dangling throws
    /// InvalidDataException.
    /// </summary>
    private int SynchronizeWorkflowStepRuns(Guid workflowRunId)
    {
        var changed = 0;
        foreach (var step in ListWorkflowStepRuns(workflowRunId))
        {
            TaskRunStatus observed;
            string? observedCode = null;
            string? observedMessage = null;
            if (step.Kind == WorkflowStepKind.Task)
            {
                if (step.TaskRunId is not { } taskRunId) throw new InvalidDataException("The task step run is missing its TaskRun association.");
                var task = GetRun(taskRunId) ?? throw new InvalidDataException("The task run referenced by the step run does not exist.");
                observed = task.Status;
                observedCode = task.ErrorCode;
                observedMessage = task.ErrorMessage;
            }
            else
            {
                if (step.ChildWorkflowRunId is not { } child) throw new InvalidDataException("The child workflow step is missing its ChildWorkflowRun association.");
                var childWorkflow = GetWorkflowRun(child) ?? throw new InvalidDataException("The child workflow run referenced by the step run does not exist.");
                // For child workflow steps no error code or message is carried over.
                observed = MapWorkflowStatusToStepStatus(childWorkflow.Status, step.Status);
            }
            // Only differing steps are written, and the write is conditional on the status just
            // read.
            if (observed != step.Status) changed += SetWorkflowStepStatus(step.Id, step.Status, observed, observedCode, observedMessage);
        }
        return changed;
    }

    /// <summary>
    /// Advances one workflow run by one round and returns the total number of rows changed.
    /// </summary>
    private int AdvanceSingleWorkflow(WorkflowRunRecord run)
    {
        // PENDING and NEEDS_REVIEW runs are not advanced here.
        if (run.Status == "PENDING") return 0;
        if (run.Status == "NEEDS_REVIEW") return 0;
        // CANCELLING and FAILING runs schedule nothing new. Their direct children are wound down,
        // and finalizing with that expected status yields CANCELLED or FAILED.
        if (run.Status == "CANCELLING") return CancelDirectWorkflowChildren(run) + FinalizeWorkflowIfComplete(run.Id, "CANCELLING");
        if (run.Status == "FAILING") return StopDirectWorkflowChildren(run) + FinalizeWorkflowIfComplete(run.Id, "FAILING");
        var definition = ElnoRaJson.Deserialize<WorkflowDefinition>(run.SnapshotJson);
        var stepRuns = ListWorkflowStepRuns(run.Id);
        // Any step waiting for review holds the whole workflow before failure policies are
        // applied.
        if (stepRuns.Any(step => step.Status == TaskRunStatus.NeedsReview)) return HoldWorkflowForReview(run, stepRuns);
        // A failed step whose policy is RetryThenStop or StopWorkflow stops the entire root tree,
        // not only this run.
        if (stepRuns.FirstOrDefault(step => IsFailedStepStatus(step.Status)
            && step.FailurePolicy is FailurePolicy.RetryThenStop or FailurePolicy.StopWorkflow) is not null)
            return StopWorkflowTreeInternal(run.RootRunId, null);
        var changed = 0;
        var explicitlySkipped = stepRuns.Where(step => IsFailedStepStatus(step.Status) && step.FailurePolicy == FailurePolicy.SkipDependents)
            .Select(step => step.WorkflowStepId).ToArray();
        // SkipDependents failures skip their dependent subgraph first.
        if (explicitlySkipped.Length > 0) changed += SkipDependentSubgraph(run, definition, explicitlySkipped);
        // Step rows are re-read because the skipping above may have changed them.
        stepRuns = ListWorkflowStepRuns(run.Id);
        var statuses = stepRuns.ToDictionary(step => step.WorkflowStepId, step => step.Status);
        var runsByStep = stepRuns.ToDictionary(step => step.WorkflowStepId);
        // Maps each step id to the steps that depend on it. If B and C both depend on A, A maps to
        // [B, C].
        var consumers = definition.Steps.SelectMany(step => step.DependsOnStepIds.Select(dependency => (dependency, step)))
            .GroupBy(item => item.dependency).ToDictionary(group => group.Key, group => group.Select(item => item.step).ToArray());
        // The queue is seeded with every terminal step that did not succeed. Skipping spreads from
        // there through Pending OnSuccess consumers. If A failed, B depends on A and C depends on
        // B, then B is skipped and queued, and C is skipped after it.
        var queue = new Queue<Guid>(statuses.Where(item => TaskStateMachine.IsTerminal(item.Value)
            && item.Value != TaskRunStatus.Succeeded).Select(item => item.Key));
        while (queue.Count > 0)
        {
            var changedStepId = queue.Dequeue();
            if (!consumers.TryGetValue(changedStepId, out var downstream)) continue;
            foreach (var step in downstream)
            {
                if (!statuses.TryGetValue(step.Id, out var status) || status != TaskRunStatus.Pending
                    || step.DependencyCondition != DependencyCondition.OnSuccess) continue;
                var stepRun = runsByStep[step.Id];
                changed += SkipWorkflowStep(stepRun, "WORKFLOW_DEPENDENCY_FAILED", out var applied);
                // If the conditional skip did not apply, the local status stays as it was and
                // nothing is propagated from this step.
                if (!applied) continue;
                statuses[step.Id] = TaskRunStatus.Skipped;
                queue.Enqueue(step.Id);
            }
        }
        // ReadySteps sees the in-memory statuses, including the skips just applied.
        var ready = WorkflowPlanner.ReadySteps(definition, statuses);
        foreach (var step in ready)
        {
            var stepRun = runsByStep[step.Id];
            if (stepRun.Kind == WorkflowStepKind.Task)
            {
                if (stepRun.TaskRunId is not { } taskRunId) throw new InvalidDataException("The task step is missing its TaskRun.");
                // The task run moves Pending to Ready; the step follows only if exactly one task
                // row changed.
                var taskCount = ExecuteAndCountChanges(
                    "UPDATE task_runs SET" + $" status={(int)TaskRunStatus.Ready},row_version=row_version+1"
                    + " WHERE id=" + Q(taskRunId.ToString("D")) + $" AND status={(int)TaskRunStatus.Pending};");
                if (taskCount == 1)
                {
                    changed += taskCount;
                    changed += SetWorkflowStepStatus(stepRun.Id, TaskRunStatus.Pending, TaskRunStatus.Ready);
                }
            }
            else
            {
                if (stepRun.ChildWorkflowRunId is not { } childRunId) throw new InvalidDataException("The child workflow step is missing its ChildWorkflowRun.");
                // A child workflow starts by moving PENDING to RUNNING, and its step becomes
                // Running.
                var count = ExecuteAndCountChanges(
                    "UPDATE workflow_runs SET status='RUNNING',row_version=row_version+1 WHERE id=" + Q(childRunId.ToString("D")) + " AND status='PENDING';");
                if (count == 1)
                {
                    changed += count;
                    changed += SetWorkflowStepStatus(stepRun.Id, TaskRunStatus.Pending, TaskRunStatus.Running);
                }
            }
        }
        // Finalizing returns 0 while any step is still non-terminal.
        return changed + FinalizeWorkflowIfComplete(run.Id, "RUNNING");
    }

    /// <summary>
    /// Compare-and-set on a step row: it changes only if its status still equals expected.
    /// </summary>
    private int SetWorkflowStepStatus(
        Guid stepRunId, TaskRunStatus expected, TaskRunStatus target,
        string? errorCode = null, string? errorMessage = null)
    {
        // COALESCE keeps the first start time, so a later move to Running does not overwrite it.
        var startedAt = target == TaskRunStatus.Running ? ",started_at_utc=COALESCE(started_at_utc," + Q(Now()) + ")" : "";
        // Terminal targets stamp finished_at_utc; any other target clears it.
        var finishedAt = TaskStateMachine.IsTerminal(target) ? ",finished_at_utc=" + Q(Now()) : ",finished_at_utc=NULL";
        return ExecuteAndCountChanges(
            "UPDATE workflow_step_runs SET" + $" status={(int)target},error_code={QN(errorCode)}," +  "error_message=" + QN(SecretRedactor.Redact(errorMessage)) + ",row_version=row_version+1"
            + startedAt + finishedAt + " WHERE id=" + Q(stepRunId.ToString("D")) + $" AND status={(int)expected};");
    }

    /// <summary>
    /// Turns a child workflow status into the parent's step status. Unknown values throw.
    /// </summary>
    private static TaskRunStatus MapWorkflowStatusToStepStatus(string workflowStatus, TaskRunStatus current) =>
        workflowStatus switch
        {
            "PENDING" => current is TaskRunStatus.Ready or TaskRunStatus.Skipped or TaskRunStatus.Cancelled or TaskRunStatus.Blocked ? current : TaskRunStatus.Pending,
            "RUNNING" => TaskRunStatus.Running,
            "CANCELLING" => TaskRunStatus.Cancelling,
            "FAILING" => TaskRunStatus.Running,
            "SUCCEEDED" => TaskRunStatus.Succeeded,
            "FAILED" => TaskRunStatus.Failed,
            "CANCELLED" => TaskRunStatus.Cancelled,
            "SKIPPED" => TaskRunStatus.Skipped,
            "NEEDS_REVIEW" => TaskRunStatus.NeedsReview,
            _ => throw new InvalidDataException("Unknown child workflow run status: " + workflowStatus)
        };

    /// <summary>
    /// Blocked counts as failed, so failure policies and skipping also apply to blocked steps.
    /// </summary>
    private static bool IsFailedStepStatus(TaskRunStatus status) =>
        status is TaskRunStatus.Failed or TaskRunStatus.TimedOut or TaskRunStatus.Blocked;

    /// <summary>
    /// Closes a workflow run once every step is terminal and returns 1 if the row was updated,
    /// otherwise 0.
    /// </summary>
    private int FinalizeWorkflowIfComplete(Guid workflowRunId, string expectedStatus)
    {
        var stepRuns = ListWorkflowStepRuns(workflowRunId);
        if (!stepRuns.All(step => TaskStateMachine.IsTerminal(step.Status))) return 0;
        // NeedsReview wins, then CANCELLING gives CANCELLED and FAILING gives FAILED. A RUNNING
        // run succeeds only if all steps succeeded, so two Succeeded steps and one Skipped step
        // give FAILED. With no steps, All is true and Any is false, so a RUNNING run becomes
        // SUCCEEDED.
        var status = stepRuns.Any(step => step.Status == TaskRunStatus.NeedsReview) ? "NEEDS_REVIEW"
            : expectedStatus == "CANCELLING" ? "CANCELLED"
            : expectedStatus == "FAILING" ? "FAILED"
            : stepRuns.All(step => step.Status == TaskRunStatus.Succeeded) ? "SUCCEEDED" : "FAILED";
        var run = GetWorkflowRun(workflowRunId) ?? throw new InvalidDataException($"Workflow run does not exist: {workflowRunId:D}");
        var finished = Now();
        var result = BuildWorkflowResult(run, stepRuns, status, ParseTime(finished));
        var resultPath = _paths.WorkflowResultPath(workflowRunId);
        // The result file is written before the row update. If the update then matches no row
        // because the status changed, the file stays but no event is added.
        Directory.CreateDirectory(Path.GetDirectoryName(resultPath)!);
        AtomicJsonFile.Write(resultPath, result);
        var resultJson = ElnoRaJson.Serialize(result);
        // Matching on expectedStatus keeps a concurrent status change from being overwritten.
        var changes = ExecuteAndCountChanges(
            "UPDATE workflow_runs SET" + $" status={Q(status)},finished_at_utc={Q(finished)}," +  $" summary_json={Q(resultJson)},result_path={Q(resultPath)}," + "row_version=row_version+1 WHERE id=" + Q(workflowRunId.ToString("D")) + " AND status=" + Q(expectedStatus) + ";");
        // Any outcome other than SUCCEEDED is logged as a Warn WORKFLOW_FAILED event carrying the
        // status as its error code.
        if (changes == 1)
            AddEvent(new TaskEventRecord
            {
                Level = status == "SUCCEEDED" ? EventLevel.Info : EventLevel.Warn,
                EventCode = status == "SUCCEEDED" ? "WORKFLOW_COMPLETED" : "WORKFLOW_FAILED",
                WorkflowRunId = workflowRunId,
                TaskName = ElnoRaJson.Deserialize<WorkflowDefinition>(run.SnapshotJson).Name,
                ErrorCode = status == "SUCCEEDED" ? "" : status,
                ErrorMessage = status == "SUCCEEDED" ? "" : "Workflow ended: " + status
            });
        return changes;
    }
}
