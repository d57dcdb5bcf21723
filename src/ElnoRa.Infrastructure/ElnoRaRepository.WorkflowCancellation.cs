using ElnoRa.Core;
using ElnoRa.Contracts;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Provides SQLite-backed storage for Client tasks, workflows, review decisions, runtimes, history, and artifact indexes.
/// </summary>
public sealed partial class ElnoRaRepository : IDisposable
{
    private ElnoRa.Core.WorkflowResultDocument BuildWorkflowResult(ElnoRa.Core.WorkflowRunRecord run, IReadOnlyList<ElnoRa.Core.WorkflowStepRunRecord> steps, string outcome, DateTimeOffset finishedAtUtc)
    {
        var snapshot = ElnoRa.Contracts.ElnoRaJson.Deserialize<ElnoRa.Core.WorkflowDefinition>(run.SnapshotJson);
        var resultSteps = steps.OrderBy(step => step.Order).Select(step =>
        {
            var child = step.ChildWorkflowRunId is { } childId ? GetWorkflowRun(childId) : null;
            var artifacts = step.TaskRunId is { } taskRunId ? ListArtifacts(taskRunId).Select(item => new WorkflowResultArtifactDocument { RelativePath = item.RelativePath, Path = item.CommittedPath, SizeBytes = item.SizeBytes, Sha256 = item.Sha256, Status = item.Status }).ToArray() : Array.Empty<WorkflowResultArtifactDocument>();
            return new WorkflowResultStepDocument { WorkflowStepId = step.WorkflowStepId, Kind = step.Kind, TargetDefinitionId = step.TargetDefinitionId, Status = step.Status, TaskRunId = step.TaskRunId, ChildWorkflowRunId = step.ChildWorkflowRunId, ChildResultPath = child?.ResultPath ?? "", ErrorCode = step.ErrorCode ?? "", ErrorMessage = step.ErrorMessage ?? "", Artifacts = artifacts };
        }).ToArray();
        return new ElnoRa.Core.WorkflowResultDocument { WorkflowRunId = run.Id, RootWorkflowRunId = run.RootRunId, WorkflowDefinitionId = run.WorkflowDefinitionId, WorkflowName = snapshot.Name, Status = outcome, CreatedAtUtc = run.CreatedAtUtc, FinishedAtUtc = finishedAtUtc, Steps = resultSteps };
    }

    private int CancelDirectWorkflowChildren(ElnoRa.Core.WorkflowRunRecord workflowRun)
    {
        var changes = 0;
        foreach (var step in ListWorkflowStepRuns(workflowRun.Id))
        {
            if (ElnoRa.Core.TaskStateMachine.IsTerminal(step.Status))
            {
                continue;
            }

            if (step.Kind == ElnoRa.Core.WorkflowStepKind.Task && step.TaskRunId is { } taskRunId)
            {
                var task = GetRun(taskRunId);
                if (task is not null && !ElnoRa.Core.TaskStateMachine.IsTerminal(task.Status))
                {
                    changes += RequestTaskCancellationChangeCount(taskRunId, "WORKFLOW_CANCELLED");
                }

                continue;
            }

            if (step.ChildWorkflowRunId is { } childId)
            {
                changes += ExecuteAndCountChanges(
                    "UPDATE workflow_runs SET status='CANCELLING',finished_at_utc=NULL,row_version=row_version+1 WHERE id=" +
                    Q(childId.ToString("D")) +
                    " AND status IN ('PENDING','RUNNING','FAILING');");
            }
        }

        return changes;
    }

    private int StopDirectWorkflowChildren(ElnoRa.Core.WorkflowRunRecord workflowRun)
    {
        var changes = 0;
        foreach (var step in ListWorkflowStepRuns(workflowRun.Id))
        {
            if (ElnoRa.Core.TaskStateMachine.IsTerminal(step.Status))
            {
                continue;
            }

            if (step.Kind == ElnoRa.Core.WorkflowStepKind.Task && step.TaskRunId is { } taskRunId)
            {
                var task = GetRun(taskRunId);
                if (task is null || ElnoRa.Core.TaskStateMachine.IsTerminal(task.Status))
                {
                    continue;
                }

                if (task.Status is ElnoRa.Core.TaskRunStatus.Pending or
                    ElnoRa.Core.TaskRunStatus.Ready or
                    ElnoRa.Core.TaskRunStatus.WaitingForResource or
                    ElnoRa.Core.TaskRunStatus.Blocked or
                    ElnoRa.Core.TaskRunStatus.WaitingForLicense)
                {
                    var skipTransition = Transition(task.Id, task.Status, ElnoRa.Core.TaskRunStatus.Skipped, "WORKFLOW_STOPPED", "The workflow stopped because another step failed.");
                    if (!skipTransition)
                    {
                        continue;
                    }

                    changes++;
                    AddEvent(new ElnoRa.Core.TaskEventRecord { Level = ElnoRa.Core.EventLevel.Warn, EventCode = "TASK_SKIPPED", WorkflowRunId = workflowRun.Id, TaskRunId = task.Id, WorkflowStepRunId = step.Id, TaskName = task.TaskName, Engine = task.Engine.ToString(), ErrorCode = "WORKFLOW_STOPPED", ErrorMessage = "The workflow stopped because another step failed." });
                }
                else
                {
                    changes += RequestTaskCancellationChangeCount(task.Id, "WORKFLOW_STOPPED");
                }

                continue;
            }

            if (step.ChildWorkflowRunId is { } childId)
            {
                var child = GetWorkflowRun(childId);
                if (child?.Status == "PENDING")
                {
                    changes += MarkWorkflowSubtreeSkipped(childId, "WORKFLOW_STOPPED");
                }
                else if (child is not null && !IsWorkflowTerminal(child.Status))
                {
                    changes += ExecuteAndCountChanges(
                        "UPDATE workflow_runs SET status='CANCELLING',finished_at_utc=NULL,row_version=row_version+1 WHERE id=" +
                        Q(childId.ToString("D")) + " AND status='RUNNING';");
                }
            }
        }

        return changes;
    }

    private int HoldWorkflowForReview(ElnoRa.Core.WorkflowRunRecord workflowRun, IReadOnlyList<ElnoRa.Core.WorkflowStepRunRecord> steps)
    {
        var changes = ExecuteAndCountChanges("UPDATE workflow_runs SET status='NEEDS_REVIEW',finished_at_utc=" + Q(Now()) + ",row_version=row_version+1 WHERE id=" + Q(workflowRun.Id.ToString("D")) + " AND status='RUNNING';");
        foreach (var step in steps)
        {
            if (ElnoRa.Core.TaskStateMachine.IsTerminal(step.Status))
            {
                continue;
            }

            if (step.Kind == ElnoRa.Core.WorkflowStepKind.Task && step.TaskRunId is { } taskRunId)
            {
                var task = GetRun(taskRunId);
                if (task is null || ElnoRa.Core.TaskStateMachine.IsTerminal(task.Status))
                {
                    continue;
                }

                if (task.Status is ElnoRa.Core.TaskRunStatus.Pending or
                    ElnoRa.Core.TaskRunStatus.Ready or
                    ElnoRa.Core.TaskRunStatus.WaitingForResource or
                    ElnoRa.Core.TaskRunStatus.Blocked or
                    ElnoRa.Core.TaskRunStatus.WaitingForLicense)
                {
                    var held = Transition(task.Id, task.Status, ElnoRa.Core.TaskRunStatus.Blocked, "OF-OUTCOME-001", "The workflow has unresolved unknown results.");
                    if (!held)
                    {
                        continue;
                    }

                    changes++;
                    continue;
                }

                changes += RequestTaskCancellationChangeCount(task.Id, "WORKFLOW_NEEDS_REVIEW");
                continue;
            }

            if (step.ChildWorkflowRunId is { } childId)
            {
                var child = GetWorkflowRun(childId);
                if (child?.Status == "PENDING")
                {
                    changes += SetWorkflowStepStatus(step.Id, step.Status, ElnoRa.Core.TaskRunStatus.Blocked, "OF-OUTCOME-001", "The workflow has unresolved unknown results.");
                }
                else if (child is not null && !IsWorkflowTerminal(child.Status))
                {
                    changes += ExecuteAndCountChanges("UPDATE workflow_runs SET status='CANCELLING',finished_at_utc=NULL,row_version=row_version+1 WHERE id=" + Q(childId.ToString("D")) + " AND status IN ('RUNNING','FAILING');");
                }
            }
        }

        return changes;
    }

    private int SkipDependentSubgraph(
        ElnoRa.Core.WorkflowRunRecord workflowRun,
        ElnoRa.Core.WorkflowDefinition workflow,
        IReadOnlyCollection<Guid> failedWorkflowStepIds)
    {
        var descendants = new HashSet<Guid>();
        var dependentsByStep = workflow.Steps
            .SelectMany(step => step.DependsOnStepIds.Select(dependency => (Dependency: dependency, Dependent: step.Id)))
            .GroupBy(item => item.Dependency)
            .ToDictionary(group => group.Key, group => group.Select(item => item.Dependent).ToArray());

        var queue = new Queue<Guid>(failedWorkflowStepIds);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!dependentsByStep.TryGetValue(current, out var dependents))
            {
                continue;
            }

            foreach (var dependent in dependents)
            {
                if (descendants.Add(dependent))
                {
                    queue.Enqueue(dependent);
                }
            }
        }

        var changes = 0;
        foreach (var step in ListWorkflowStepRuns(workflowRun.Id).Where(item => descendants.Contains(item.WorkflowStepId) && !ElnoRa.Core.TaskStateMachine.IsTerminal(item.Status)))
        {
            changes += SkipWorkflowStep(step, "WORKFLOW_SKIP_DEPENDENTS");
        }

        return changes;
    }

    private int SkipWorkflowStep(ElnoRa.Core.WorkflowStepRunRecord step, string reason)
    {
        return SkipWorkflowStep(step, reason, out _);
    }

    private int SkipWorkflowStep(ElnoRa.Core.WorkflowStepRunRecord step, string reason, out bool finalizedAsSkipped)
    {
        var changes = 0;
        var skippedNow = true;
        if (step.Kind == ElnoRa.Core.WorkflowStepKind.Task && step.TaskRunId is { } stepTaskRunId)
        {
            var run = GetRun(stepTaskRunId);
            if (run is not null && !ElnoRa.Core.TaskStateMachine.IsTerminal(run.Status))
            {
                if (run.Status is ElnoRa.Core.TaskRunStatus.Pending or
                    ElnoRa.Core.TaskRunStatus.Ready or
                    ElnoRa.Core.TaskRunStatus.WaitingForResource or
                    ElnoRa.Core.TaskRunStatus.Blocked or
                    ElnoRa.Core.TaskRunStatus.WaitingForLicense)
                {
                    if (Transition(run.Id, run.Status, ElnoRa.Core.TaskRunStatus.Skipped, reason, "The workflow dependency branch was skipped."))
                    {
                        changes++;
                    }
                }
                else
                {
                    changes += RequestTaskCancellationChangeCount(run.Id, reason);
                    skippedNow = false;
                }
            }
        }
        else if (step.ChildWorkflowRunId is { } childId)
        {
            changes += MarkWorkflowSubtreeSkipped(childId, reason);
            skippedNow = GetWorkflowRun(childId)?.Status == "SKIPPED";
        }

        if (!skippedNow)
        {
            finalizedAsSkipped = false;
            return changes;
        }

        changes += SetWorkflowStepStatus(step.Id, step.Status, ElnoRa.Core.TaskRunStatus.Skipped, reason, "The workflow dependency branch was skipped.");
        finalizedAsSkipped = true;
        return changes;
    }

    private int MarkWorkflowSubtreeSkipped(Guid workflowRunId, string reason)
    {
        var subtree = SqlGuidList(GetWorkflowSubtreeRunIds(workflowRunId));
        var tasks = QueryRuns("WHERE workflow_run_id IN (" + subtree + ")").ToArray();
        if (tasks.Any(task => task.Status is ElnoRa.Core.TaskRunStatus.Running or ElnoRa.Core.TaskRunStatus.Stalled or ElnoRa.Core.TaskRunStatus.Cancelling))
        {
            var cancellingChanges = 0;
            foreach (var task in tasks.Where(item => !ElnoRa.Core.TaskStateMachine.IsTerminal(item.Status)))
            {
                cancellingChanges += RequestTaskCancellationChangeCount(task.Id, reason);
            }
            cancellingChanges += ExecuteAndCountChanges("UPDATE workflow_runs SET status='CANCELLING',finished_at_utc=NULL,row_version=row_version+1 WHERE id IN (" + subtree + ") AND status IN ('PENDING','RUNNING','FAILING');");
            return cancellingChanges;
        }

        return ExecuteAndCountChanges("UPDATE task_runs SET" +
                           $" status={(int)ElnoRa.Core.TaskRunStatus.Skipped}," +
                           $"finished_at_utc={Q(Now())}," +
                           "error_code=" + Q(reason) + ",error_message='The workflow branch did not start and was skipped'," +
                           "row_version=row_version+1 WHERE workflow_run_id IN (" + subtree + ")" +
                           $" AND status IN ({(int)ElnoRa.Core.TaskRunStatus.Pending},{(int)ElnoRa.Core.TaskRunStatus.Ready},{(int)ElnoRa.Core.TaskRunStatus.Blocked},{(int)ElnoRa.Core.TaskRunStatus.WaitingForLicense},{(int)ElnoRa.Core.TaskRunStatus.WaitingForResource});") +
                ExecuteAndCountChanges("UPDATE workflow_step_runs SET" +
                           $" status={(int)ElnoRa.Core.TaskRunStatus.Skipped}," +
                           $"finished_at_utc={Q(Now())}," +
                           "error_code=" + Q(reason) + ",error_message='The workflow branch did not start and was skipped'," +
                           "row_version=row_version+1 WHERE workflow_run_id IN (" + subtree + ")" +
                           $" AND status IN ({(int)ElnoRa.Core.TaskRunStatus.Pending},{(int)ElnoRa.Core.TaskRunStatus.Ready});") +
                ExecuteAndCountChanges("UPDATE workflow_runs SET status='SKIPPED',finished_at_utc=" + Q(Now()) + ",row_version=row_version+1 WHERE id IN (" + subtree + ") AND status IN ('PENDING','RUNNING');");
    }

    private int StopWorkflowTreeInternal(Guid rootWorkflowRunId, Guid? failedTaskRunId)
    {
        var rootExpression = Q(rootWorkflowRunId.ToString("D"));
        var changed = ExecuteAndCountChanges("UPDATE workflow_runs SET status='FAILING',finished_at_utc=NULL,row_version=row_version+1 WHERE root_run_id=" + rootExpression + " AND status IN ('PENDING','RUNNING');");
        var predicate = "WHERE workflow_run_id IN (SELECT id FROM workflow_runs WHERE root_run_id=" + rootExpression + ")";
        var excluded = failedTaskRunId is { } failed ? " AND id<>" + Q(failed.ToString("D")) : "";
        foreach (var task in QueryRuns(predicate + excluded))
        {
            if (ElnoRa.Core.TaskStateMachine.IsTerminal(task.Status))
            {
                continue;
            }

            if (task.Status is ElnoRa.Core.TaskRunStatus.Pending or ElnoRa.Core.TaskRunStatus.Ready or ElnoRa.Core.TaskRunStatus.WaitingForResource or ElnoRa.Core.TaskRunStatus.Blocked or ElnoRa.Core.TaskRunStatus.WaitingForLicense)
            {
                if (Transition(task.Id, task.Status, ElnoRa.Core.TaskRunStatus.Skipped, "WORKFLOW_STOPPED", "The root workflow stopped because a step failed."))
                {
                    changed++;
                }

                continue;
            }

            changed += RequestTaskCancellationChangeCount(task.Id, "WORKFLOW_STOPPED");
        }

        return changed;
    }

    private Guid[] GetWorkflowSubtreeRunIds(Guid workflowRunId)
    {
        var sql = "WITH RECURSIVE tree(id) AS (SELECT id FROM workflow_runs WHERE id=" + Q(workflowRunId.ToString("D")) +
                  " UNION ALL SELECT child.id FROM workflow_runs AS child JOIN tree AS parent ON child.parent_workflow_run_id=parent.id) SELECT id FROM tree;";
        return _database.Query(sql).Select(row => Guid.Parse(row["id"])).ToArray();
    }

    private int RequestTaskCancellationChangeCount(Guid taskRunId, string reason)
    {
        var wasRequested = IsTaskCancellationRequested(taskRunId);
        var beforeStatus = GetRun(taskRunId)?.Status;
        if (!RequestTaskCancellation(taskRunId, reason))
        {
            return 0;
        }

        var afterStatus = GetRun(taskRunId)?.Status;
        return wasRequested && beforeStatus == afterStatus ? 0 : 1;
    }

    private static string SqlGuidList(IReadOnlyCollection<Guid> ids)
    {
        if (ids.Count == 0)
        {
            throw new InvalidOperationException("The workflow subtree must not be empty.");
        }

        return string.Join(",", ids.Select(id => Q(id.ToString("D"))));
    }

    private static bool IsWorkflowTerminal(string status) => status is "SUCCEEDED" or "FAILED" or "CANCELLED" or "SKIPPED" or "NEEDS_REVIEW";

    /// <summary>
    /// Fails a root workflow run, requests cancellation for its entire subtree, and marks unstarted tasks skipped.
    /// </summary>
    public void StopWorkflow(Guid workflowRunId, Guid failedTaskRunId)
    {
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT stop_workflow;");
            var savepointOpen = true;
            try
            {
                var workflowRun = GetWorkflowRun(workflowRunId) ?? throw new InvalidOperationException("The workflow run does not exist.");
                StopWorkflowTreeInternal(workflowRun.RootRunId, failedTaskRunId);
                AdvanceWorkflowTreeInternal(workflowRun.RootRunId);
                _database.Execute("RELEASE SAVEPOINT stop_workflow;");
                savepointOpen = false;
            }
            catch
            {
                if (savepointOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT stop_workflow;");
                    _database.Execute("RELEASE SAVEPOINT stop_workflow;");
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Requests cooperative cancellation for all nonterminal work in a root workflow tree.
    /// </summary>
    public bool RequestWorkflowCancellation(Guid workflowRunId, string reason = "USER_REQUESTED")
    {
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT request_workflow_cancellation;");
            var savepointOpen = true;
            try
            {
                var workflowRun = GetWorkflowRun(workflowRunId);
                if (workflowRun is null || IsWorkflowTerminal(workflowRun.Status))
                {
                    _database.Execute("RELEASE SAVEPOINT request_workflow_cancellation;");
                    savepointOpen = false;
                    return false;
                }

                var subtree = SqlGuidList(GetWorkflowSubtreeRunIds(workflowRunId));
                _database.Execute("UPDATE workflow_runs SET status='CANCELLING',finished_at_utc=NULL,row_version=row_version+1 WHERE id IN (" + subtree + ") AND status IN ('PENDING','RUNNING','FAILING','CANCELLING');");
                foreach (var task in QueryRuns("WHERE workflow_run_id IN (" + subtree + ")"))
                {
                    if (!ElnoRa.Core.TaskStateMachine.IsTerminal(task.Status))
                    {
                        RequestTaskCancellation(task.Id, reason);
                    }
                }

                AdvanceWorkflowTreeInternal(workflowRun.RootRunId);
                _database.Execute("RELEASE SAVEPOINT request_workflow_cancellation;");
                savepointOpen = false;
            }
            catch
            {
                if (savepointOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT request_workflow_cancellation;");
                    _database.Execute("RELEASE SAVEPOINT request_workflow_cancellation;");
                }

                throw;
            }

            return true;
        }
    }

    /// <summary>Persists a canonical caller DRARERIA run intent.</summary>
    public void AddDrareriaRunIntent(RunIntentSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.RunId == Guid.Empty || !DrareriaExecutionContractBuilder.Verify(snapshot)) throw new ArgumentException("DRARERIA run-intent snapshot is invalid.", nameof(snapshot));
        var json = ElnoRaJson.Serialize(snapshot);
        InsertImmutableJson("drareria_run_intent_snapshots", "run_id", snapshot.RunId.ToString("D"), snapshot.ContentHash, json,
            "schema_version,content_hash,snapshot_json,created_at_utc",
            $"{snapshot.SchemaVersion},{Q(snapshot.ContentHash)},{Q(json)},{Q(Iso(snapshot.CreatedAtUtc))}");
    }

    /// <summary>Loads and recomputes the canonical caller DRARERIA run intent.</summary>
    public RunIntentSnapshot? GetDrareriaRunIntent(Guid runId)
    {
        var row = _database.Query("SELECT run_id,content_hash,snapshot_json FROM drareria_run_intent_snapshots WHERE run_id=" + Q(runId.ToString("D")) + ";").SingleOrDefault();
        if (row is null) return null;
        var snapshot = ElnoRaJson.Deserialize<RunIntentSnapshot>(row["snapshot_json"]);
        if (snapshot.RunId != runId || row["run_id"] != runId.ToString("D") || row["content_hash"] != snapshot.ContentHash || !DrareriaExecutionContractBuilder.Verify(snapshot)) throw new InvalidDataException("Stored DRARERIA run-intent identity or digest is invalid.");
        return snapshot;
    }
}
