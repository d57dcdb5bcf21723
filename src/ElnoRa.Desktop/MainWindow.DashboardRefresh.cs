/*
 * Turns the task, run, event and workflow-run lists passed in by the caller into the dashboard's
 * display. It fills the workflow list, the recent-task list, the metric text blocks and the step
 * breakdown for the selected workflow. RefreshDashboard first stores the runs, the task names and
 * the newest event per run in fields. CurrentProcess and the detail panel read those fields, so
 * RefreshDashboard has to fill them before building any rows. The detail panel prefers the
 * step-run records from the repository. When there are none, it falls back to the steps in the
 * workflow snapshot, matched against the stored runs.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Engines;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing.Windows;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ElnoRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds every dashboard list and metric from one snapshot of data. nowUtc is passed to
    /// every row builder, so open runs all measure their duration against the same instant.
    /// </summary>
    private void RefreshDashboard(
        IReadOnlyList<TaskDefinition> tasks,
        IReadOnlyList<TaskRunRecord> runs,
        IReadOnlyList<TaskEventRecord> events,
        IReadOnlyList<WorkflowRunRecord> workflowRuns,
        TaskUsageSummary usage,
        DateTimeOffset nowUtc)
    {
        // Saves the selected run id before ItemsSource is replaced, so the same workflow run can
        // be selected again in the rebuilt list.
        var selectedWorkflowRunId = (_dashboardWorkflowRuns.SelectedItem as DashboardWorkflowRow)?.Run.Id;
        _dashboardRuns = runs;
        // ToDictionary throws if two task definitions share an Id.
        _dashboardTaskNames = tasks.ToDictionary(item => item.Id, item => item.Name);
        // Events without a TaskRunId are dropped. For each run only the event with the latest
        // TimestampUtc is kept; CurrentProcess reads this lookup.
        _dashboardLatestEvents = events
            .Where(item => item.TaskRunId is not null)
            .GroupBy(item => item.TaskRunId!.Value)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.TimestampUtc).First());
        var workflowRows = workflowRuns.Select(run => CreateWorkflowRow(run, nowUtc)).ToArray();
        _dashboardWorkflowRuns.ItemsSource = workflowRows;
        // If the previous selection is gone, the first row is selected instead; with no rows the
        // selection becomes null.
        _dashboardWorkflowRuns.SelectedItem = workflowRows.FirstOrDefault(row => row.Run.Id == selectedWorkflowRunId)
                                      ?? workflowRows.FirstOrDefault();
        // Maps the id of every run in each listed workflow's tree to that workflow's display name.
        // Task runs in nested workflows then show the name of the listed workflow. If an id
        // appears in several trees, the last one wins.
        var workflowNames = new Dictionary<Guid, string>();
        foreach (var workflow in workflowRows)
        {
            foreach (var run in _repository.ListWorkflowTree(workflow.Run.Id))
            {
                workflowNames[run.Id] = workflow.Name;
            }
        }
        // Only the first 30 runs are shown, in the order given. A run whose workflow id is not in
        // the map is labelled as standalone.
        _dashboardRecentTasks.ItemsSource = runs.Take(30).Select(run => CreateRecentTaskRow(
            run,
            run.WorkflowRunId is { } workflowId && workflowNames.TryGetValue(workflowId, out var name) ? name : "Standalone task",
            nowUtc)).ToArray();

        // Counts active runs from the loaded runs list only, while the other metrics come from the
        // usage summary.
        var active = runs.Count(run => !TaskStateMachine.IsTerminal(run.Status));
        _metricTotalRuns.Text = usage.TotalRuns.ToString();
        _metricTotalUsage.Text = TaskRunUsage.FormatHoursMinutes(usage.TotalDuration);
        _metricActiveRuns.Text = active.ToString();
        _metricOutcome.Text = $"{usage.SucceededRuns} / {usage.FailedRuns}";
        RefreshDashboardWorkflowDetails(nowUtc);
    }

    /// <summary>
    /// Builds one workflow-list row. The run's stored snapshot supplies the name, and the
    /// repository's tree queries supply progress and duration.
    /// </summary>
    private DashboardWorkflowRow CreateWorkflowRow(WorkflowRunRecord run, DateTimeOffset nowUtc)
    {
        WorkflowDefinition workflow;
        try
        {
            workflow = ElnoRaJson.Deserialize<WorkflowDefinition>(run.SnapshotJson);
        }
        catch
        {
            // If the snapshot cannot be read, the name is built from the first 8 hex digits of the
            // run id so the row still renders.
            workflow = new WorkflowDefinition { Id = run.WorkflowDefinitionId, Name = "Workflow " + run.Id.ToString("N")[..8] };
        }
        var stepRuns = _repository.ListWorkflowTreeStepRuns(run.Id).ToArray();
        var taskRuns = _repository.ListWorkflowTreeTaskRuns(run.Id).ToArray();
        // Progress counts step runs when there are any, otherwise task runs. With 2 of 3 finished,
        // integer division gives 2*100/3 = 66%.
        var total = stepRuns.Length != 0 ? stepRuns.Length : taskRuns.Length;
        var terminal = stepRuns.Length != 0 ? stepRuns.Count(item => TaskStateMachine.IsTerminal(item.Status)) : taskRuns.Count(item => TaskStateMachine.IsTerminal(item.Status));
        var percent = total == 0 ? 0 : terminal * 100 / total;
        // Sums the task-run durations in the tree; Duration is given nowUtc so unfinished runs can
        // count up to the refresh time.
        var duration = taskRuns.Aggregate(TimeSpan.Zero, (value, item) => value + TaskRunUsage.Duration(item, nowUtc));
        return new DashboardWorkflowRow
        {
            Run = run,
            Workflow = workflow,
            Name = string.IsNullOrWhiteSpace(workflow.Name) ? "Unnamed workflow" : workflow.Name,
            Status = WorkflowStatusText(run.Status),
            Progress = $"{terminal}/{total} ({percent}%)",
            Duration = TaskRunUsage.FormatHoursMinutes(duration),
            StatusBrush = WorkflowStatusBrush(run.Status)
        };
    }
    /// <summary>
    /// Fills the progress text, the progress bar and the step list for the selected workflow row,
    /// or resets all three when nothing is selected.
    /// </summary>
    private void RefreshDashboardWorkflowDetails(DateTimeOffset nowUtc)
    {
        var selected = _dashboardWorkflowRuns.SelectedItem as DashboardWorkflowRow;
        if (selected is null)
        {
            _workflowProgressText.Text = "No workflow runs yet";
            _workflowProgress.Value = 0;
            _dashboardWorkflowTasks.ItemsSource = Array.Empty<DashboardTaskRow>();
            return;
        }

        var tree = _repository.ListWorkflowTree(selected.Run.Id).ToArray();
        var stepRuns = _repository.ListWorkflowTreeStepRuns(selected.Run.Id).ToArray();
        if (stepRuns.Length != 0)
        {
            // These lookups give CreateWorkflowStepRow each step's nesting depth, child workflow
            // snapshot and task run by id.
            var workflowRunsById = tree.ToDictionary(item => item.Id);
            var taskRunsById = _repository.ListWorkflowTreeTaskRuns(selected.Run.Id).ToDictionary(item => item.Id);
            // Steps of the selected run come first, then nested steps, each group by creation time
            // and then Order. Rows are numbered 1, 2, 3 in that order.
            var aggregateRows = stepRuns
                .OrderBy(item => item.WorkflowRunId == selected.Run.Id ? 0 : 1)
                .ThenBy(item => item.CreatedAtUtc)
                .ThenBy(item => item.Order)
                .Select((item, index) => CreateWorkflowStepRow(index + 1, item, workflowRunsById, taskRunsById, nowUtc)).ToArray();
            var aggregateTerminal = aggregateRows.Count(item => item.IsTerminal);
            // These checks compare against the display text from TaskStatusText. Here Skipped
            // counts as succeeded, unlike the fallback path below.
            var aggregateSucceeded = aggregateRows.Count(item => item.Status is "Succeeded" or "Skipped");
            var aggregateFailed = aggregateRows.Count(item => item.Status is "Failed" or "TimedOut" or "Error" or "Cancelled");
            _workflowProgressText.Text = $"{selected.Name}: {aggregateTerminal}/{aggregateRows.Length} finished, {aggregateSucceeded} succeeded, {aggregateFailed} failed/error";
            _workflowProgress.Value = aggregateRows.Length == 0 ? 0 : aggregateTerminal * 100.0 / aggregateRows.Length;
            _dashboardWorkflowTasks.ItemsSource = aggregateRows;
            return;
        }
        // Fallback path without step runs: for each step id, keep the newest stored run that
        // belongs to this workflow run.
        var latestRuns = _dashboardRuns.Where(item => item.WorkflowRunId == selected.Run.Id)
            .GroupBy(item => item.WorkflowStepId)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.CreatedAtUtc).First());
        var steps = selected.Workflow.Steps.OrderBy(item => item.Order).ToArray();
        var taskRows = new List<DashboardTaskRow>();
        for (var index = 0; index < steps.Length; index++)
        {
            var step = steps[index];
            // A step with no matching run gets a placeholder row that is not terminal, so it keeps
            // the workflow below 100%.
            _ = latestRuns.TryGetValue(step.Id, out var run);
            // Unknown task definitions are shown by the first 8 hex digits of their id.
            var taskName = _dashboardTaskNames.TryGetValue(step.TaskDefinitionId, out var value) ? value : "Task " + step.TaskDefinitionId.ToString("N")[..8];
            taskRows.Add(run is null
                ? new DashboardTaskRow
                {
                    Order = index + 1,
                    Name = taskName,
                    Status = "Not created",
                    Process = "Waiting for a run record",
                    Result = "—",
                    Duration = "0h 0m",
                    FinishedAt = "—",
                    StatusBrush = Brushes.SlateGray
                }
                : CreateWorkflowTaskRow(index + 1, run, nowUtc));
        }
        // A snapshot with no steps still lists this workflow's stored runs, ordered by creation
        // time.
        if (steps.Length == 0)
        {
            taskRows.AddRange(_dashboardRuns.Where(run => run.WorkflowRunId == selected.Run.Id)
                .OrderBy(run => run.CreatedAtUtc)
                .Select((run, index) => CreateWorkflowTaskRow(index + 1, run, nowUtc)));
        }
        var terminal = taskRows.Count(row => row.IsTerminal);
        var succeeded = taskRows.Count(row => row.Status == "Succeeded");
        var failed = taskRows.Count(row => row.Status is "Failed" or "TimedOut" or "Error" or "Cancelled");
        _workflowProgressText.Text = $"{selected.Name}: {terminal}/{taskRows.Count} finished, {succeeded} succeeded, {failed} failed/error";
        // Uses floating-point division so the bar is not rounded down; 2 of 3 finished gives
        // 66.67.
        _workflowProgress.Value = taskRows.Count == 0 ? 0 : terminal * 100.0 / taskRows.Count;
        _dashboardWorkflowTasks.ItemsSource = taskRows;
    }

    /// <summary>
    /// Builds one row from a step run in one of three ways: from its task run when that is loaded,
    /// as a subworkflow summary, or from the step record alone.
    /// </summary>
    private DashboardTaskRow CreateWorkflowStepRow(int order, WorkflowStepRunRecord step, IReadOnlyDictionary<Guid, WorkflowRunRecord> workflowRuns, IReadOnlyDictionary<Guid, TaskRunRecord> taskRuns, DateTimeOffset nowUtc)
    {
        var depth = workflowRuns.TryGetValue(step.WorkflowRunId, out var workflowRun) ? workflowRun.Depth : 0;
        // Indents by nesting depth; depth 2 gives the prefix "↳ ↳ ".
        var prefix = depth == 0 ? "" : string.Concat(Enumerable.Repeat("↳ ", depth));
        if (step.TaskRunId is { } taskRunId && taskRuns.TryGetValue(taskRunId, out var taskRun))
        {
            var row = CreateWorkflowTaskRow(order, taskRun, nowUtc);
            // Reuses the task-run row and only prepends the indentation to its name.
            return row with { Name = prefix + row.Name };
        }

        // Any step kind other than Task is shown as a subworkflow.
        if (step.Kind != WorkflowStepKind.Task)
        {
            var subworkflowName = "Subworkflow " + step.TargetDefinitionId.ToString("N")[..8];
            if (step.ChildWorkflowRunId is { } childWorkflowRunId && workflowRuns.TryGetValue(childWorkflowRunId, out var childWorkflowRun))
            {
                // Uses the child workflow's snapshot name when it can be read and is not blank;
                // otherwise the id-based name is kept.
                try
                {
                    var childWorkflow = ElnoRaJson.Deserialize<WorkflowDefinition>(childWorkflowRun.SnapshotJson);
                    if (!string.IsNullOrWhiteSpace(childWorkflow.Name))
                    {
                        subworkflowName = childWorkflow.Name;
                    }
                }
                catch
                {
                }
            }
            // A step that has not started shows zero; a started step with no finish time runs up
            // to nowUtc.
            var subworkflowDuration = step.StartedAtUtc is { } subworkflowStartedAt ? (step.FinishedAtUtc ?? nowUtc) - subworkflowStartedAt : TimeSpan.Zero;
            // For failure-like states, the error code and message are joined with ": ", blank
            // parts are skipped, and the text is redacted and shortened to 110 characters. If both
            // are blank the text is empty, and Result then falls back to the status text.
            var subworkflowStatusText = step.Status switch
            {
                TaskRunStatus.Succeeded => "Subworkflow finished",
                TaskRunStatus.Skipped => "Subworkflow skipped by the dependency rules",
                TaskRunStatus.Cancelled => "Subworkflow cancelled",
                TaskRunStatus.Failed or TaskRunStatus.TimedOut or TaskRunStatus.FailedRecovery or TaskRunStatus.Blocked or TaskRunStatus.NeedsReview =>
                    Compact(SecretRedactor.Redact(string.Join(": ", new[] { step.ErrorCode, step.ErrorMessage }.Where(item => !string.IsNullOrWhiteSpace(item)))), 110),
                _ => "Subworkflow in progress"
            };
            return new DashboardTaskRow
            {
                Order = order,
                Name = prefix + "[Subworkflow] " + subworkflowName,
                Status = TaskStatusText(step.Status),
                Process = "Subworkflow run summary",
                Result = string.IsNullOrWhiteSpace(subworkflowStatusText) ? TaskStatusText(step.Status) : subworkflowStatusText,
                Duration = TaskRunUsage.FormatHoursMinutes(subworkflowDuration),
                FinishedAt = FormatTime(step.FinishedAtUtc),
                IsTerminal = TaskStateMachine.IsTerminal(step.Status),
                StatusBrush = TaskStatusBrush(step.Status)
            };
        }
        // A task step whose task run is not in the loaded set is built from the step record alone.
        return new DashboardTaskRow
        {
            Order = order,
            Name = prefix + "[Task] " + step.TargetDefinitionId.ToString("N")[..8],
            Status = TaskStatusText(step.Status),
            Process = "The task run record is outside the loaded window",
            Result = string.IsNullOrWhiteSpace(step.ErrorMessage) ? TaskStatusText(step.Status) : Compact(SecretRedactor.Redact(step.ErrorMessage), 110),
            Duration = TaskRunUsage.FormatHoursMinutes(step.StartedAtUtc is { } startedAt ? (step.FinishedAtUtc ?? nowUtc) - startedAt : TimeSpan.Zero),
            FinishedAt = FormatTime(step.FinishedAtUtc),
            IsTerminal = TaskStateMachine.IsTerminal(step.Status),
            StatusBrush = TaskStatusBrush(step.Status)
        };
    }
    /// <summary>
    /// Shared row builder for task runs, used both by the step-run path and by the snapshot
    /// fallback path.
    /// </summary>
    private DashboardTaskRow CreateWorkflowTaskRow(int order, TaskRunRecord run, DateTimeOffset nowUtc) =>
        new()
        {
            Order = order,
            Name = run.DisplayTaskName,
            Status = TaskStatusText(run.Status),
            Process = CurrentProcess(run), Result = TaskResult(run),
            Duration = TaskRunUsage.FormatHoursMinutes(TaskRunUsage.Duration(run, nowUtc)), FinishedAt = FormatTime(run.FinishedAtUtc),
            IsTerminal = TaskStateMachine.IsTerminal(run.Status), StatusBrush = TaskStatusBrush(run.Status)
        };

    /// <summary>
    /// Row for the recent-task list; it shows the workflow label worked out in RefreshDashboard and
    /// the start time rather than the finish time.
    /// </summary>
    private DashboardRecentTaskRow CreateRecentTaskRow(TaskRunRecord run, string workflow, DateTimeOffset nowUtc) =>
        new()
        {
            Name = run.DisplayTaskName, Workflow = workflow, Status = TaskStatusText(run.Status),
            Process = CurrentProcess(run), Result = TaskResult(run),
            Duration = TaskRunUsage.FormatHoursMinutes(TaskRunUsage.Duration(run, nowUtc)),
            StartedAt = FormatTime(run.StartedAtUtc), StatusBrush = TaskStatusBrush(run.Status)
        };

    /// <summary>
    /// Describes what a run is currently doing from its newest cached event. For example, a blank
    /// CurrentStep, an Action of Copy, counts 3 and 10 and a file path ending in b.txt give "Copy
    /// (3/10) · b.txt". The result is cut to 96 characters. When nothing usable is found, the text
    /// falls back to one based on the run's status.
    /// </summary>
    private string CurrentProcess(TaskRunRecord run)
    {
        _dashboardLatestEvents.TryGetValue(run.Id, out var eventRecord);
        var process = eventRecord?.CurrentStep ?? "";
        if (string.IsNullOrWhiteSpace(process))
        {
            process = eventRecord?.Action ?? "";
        }

        // The count suffix is added only when both the processed and total counts are present.
        if (eventRecord?.ProcessedCount is { } processed && eventRecord.TotalCount is { } total)
        {
            process = $"{process} ({processed}/{total})";
        }

        if (!string.IsNullOrWhiteSpace(eventRecord?.CurrentFile))
        {
            process = $"{process} · {Path.GetFileName(eventRecord.CurrentFile)}";
        }

        return string.IsNullOrWhiteSpace(process) ? TaskProcessFallback(run.Status) : Compact(process, 96);
    }
}
