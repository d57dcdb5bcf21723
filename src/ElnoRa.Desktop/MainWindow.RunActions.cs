/*
 * Handles the main window's run actions: starting, cancelling and inspecting task runs, plus
 * editing, deleting and running workflows and schedules. RunTask checks a selected task in a fixed
 * order: edition support, the TaskStartIssues checks, agent version compatibility, then license.
 * Only then does it queue the task through _repository, optionally record a draft, start the agent
 * and refresh. Every other action also works through _repository and calls RefreshAll after a
 * change, so the lists show what was saved. Run inspection reads the latest attempt record and
 * falls back to _paths.RuntimeDirectory when there is none. Many exception messages pass through
 * SecretRedactor before they are shown.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>The refusals Run now makes before it queues a task; "Test configuration" reports the same.</summary>
    private IReadOnlyList<ValidationIssue> TaskStartIssues(TaskDefinition task)
    {
        // Starts from the validator's issues. Each later stage runs only while the list is still
        // empty, and each stage replaces the list rather than adding to it, so the first failing
        // stage decides what is reported.
        var errors = TaskValidator.Validate(task, true);
        string macroCapability = _repository.DescribeMacroLibraryCapability(task);
        // A missing capability replaces any validator issues with a single OF-VBA-LIBRARY-001
        // issue, even when validation had already found others. The prefix test is ordinal, so the
        // text must match exactly, including case.
        if (macroCapability.StartsWith("Missing capability: ", StringComparison.Ordinal))
            errors = [new ValidationIssue("macroLibrary", "OF-VBA-LIBRARY-001", macroCapability)];
        if (errors.Count == 0 && task.MacroSource == MacroSourceKind.ModuleLibrary)
        {
            // The library is checked only for ModuleLibrary sources. The listed exception types
            // become OF-VBA-LIBRARY-002 with a redacted message; any other exception type leaves
            // this method.
            try { _repository.ValidateMacroLibraryForTask(task); }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                errors = [new ValidationIssue("macroLibrary",
                    "OF-VBA-LIBRARY-002", SecretRedactor.Redact(exception.Message))];
            }
        }
        if (errors.Count == 0 && task.TaskKind == AutomationTaskKind.ExecutablePlugin)
        {
            var plugin = _repository.ResolvePluginForTask(task);
            // A plugin that does not resolve gets OF-PLUGIN-002. One that exists but is disabled
            // or not Valid gets OF-PLUGIN-001 with its own ValidationMessage, and the generic text
            // is used only when that message is null.
            if (plugin is null || !plugin.IsEnabled || plugin.ValidationStatus != PluginValidationStatus.Valid)
            {
                errors = [new ValidationIssue("pluginId", plugin is null ? "OF-PLUGIN-002" : "OF-PLUGIN-001",
                    plugin?.ValidationMessage ?? "The plugin does not exist or is not available.")];
            }
            else
            {
                // Parameter issues and automation issues are joined into one array, so both kinds
                // are reported together.
                errors = PluginManifestRules.ValidateParameterValues(
                    plugin.Manifest, task.PluginActionId, task.PluginParameters, task.PluginCredentialIds, true)
                    .Concat(PluginManifestRules.ValidateTaskAutomation(plugin.Manifest, task))
                    .ToArray();
                if (errors.Count == 0)
                {
                    // Credentials are looked up only after the manifest rules pass. Each entry
                    // whose value cannot be read from the Windows store is reported by its key.
                    // For example, with entries "api" and "db" where only "db" is absent, the
                    // message ends with "db".
                    var store = new WindowsCredentialStore();
                    var missing = task.PluginCredentialIds.Where(item => store.Read(item.Value) is null)
                        .Select(item => item.Key).ToArray();
                    if (missing.Length > 0)
                        errors = [new ValidationIssue("pluginCredentialIds", "OF-CRED-001",
                            "Windows credential does not exist: " + string.Join(", ", missing))];
                }
            }
        }
        if (errors.Count == 0 && task.InputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue)
        {
            try
            {
                // The resolved queue is thrown away; the call is made only to see whether it
                // throws for the stored input paths.
                BatchInputResolver.ResolveFolderSelectionQueue(task.InputPaths);
            }
            catch (Exception exception) when (exception is FolderQueueInputException or UnauthorizedAccessException)
            {
                errors = [new ValidationIssue("inputPaths", "OF-FOLDER-001",
                    SecretRedactor.Redact(exception.Message))];
            }
        }
        // An empty list means RunTask may go on to queue the task.
        return errors;
    }

    private void RunTask()
    {
        // Nothing happens when no task is selected. Edition support is checked before
        // TaskStartIssues, so an unsupported task never reaches the repository checks.
        var task = Selected<TaskDefinition>(_tasks);
        if (task is null) return;
        if (!EnglishEditionPolicy.IsSupported(task))
        {
            MessageBox.Show("OF-EDITION-001: Legacy WPS capabilities are not supported by the ElnoRa English edition.",
                "Task Cannot Run", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var errors = TaskStartIssues(task);
        if (errors.Count > 0)
        {
            // Each issue is shown as "code: message" on its own line in one dialog.
            MessageBox.Show(string.Join(Environment.NewLine, errors.Select(issue => $"{issue.Code}: {issue.Message}")),
                "Task did not start", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The agent and license checks come after validation. Each one shows its own dialog when
        // it refuses, so a false result here just stops the run.
        if (!EnsureAgentCompatibility(task)) return;
        if (!EnsureLicenseAllowsStart([task])) return;

        Guid runId;
        try
        {
            // Queueing can still fail after the checks. The listed exception types are shown
            // redacted and no run id exists, so no draft is recorded and the agent is not started.
            runId = _repository.QueueTask(task.Id);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(SecretRedactor.Redact(exception.Message), "Task did not start", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RecordedOflDraft? draft = null;
        string? draftWarning = null;
        // 先成功入队再写草稿，避免把入队失败误显示成“已录制草稿”。
        if (_recordOflDraftOnRun.IsChecked == true)
        {
            // Draft recording is tied to the run id that was just queued. Any exception becomes a
            // warning, and the queued run stays in place.
            try { draft = _repository.RecordOflDraft(runId); }
            catch (Exception exception) { draftWarning = SecretRedactor.Redact(exception.Message); }
        }
        // The agent is started and the views are refreshed before any draft dialog. When the draft
        // checkbox is off, no confirmation dialog follows at all.
        Program.StartAgent(_paths);
        RefreshAll();
        if (draft is not null)
            MessageBox.Show(
                $"Task queued\nTaskRunId: {runId:D}\n\n" +
                $"Draft OFL recorded / DraftId: {draft.Id:D}\n" +
                "Status: disabled by default. Review and explicitly enable it on the OFL Drafts page.",
                "OFL recording complete", MessageBoxButton.OK, MessageBoxImage.Information);
        else if (draftWarning is not null)
            MessageBox.Show(
                $"Task queued successfully\nTaskRunId: {runId:D}\n\n" +
                "Draft OFL recording failed, but it did not change the task execution result.\n" +
                draftWarning,
                "OFL recording warning", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private bool EnsureAgentCompatibility(TaskDefinition task)
    {
        // With no status file there is no running agent to compare against, so the task is
        // allowed.
        if (!File.Exists(_paths.AgentStatusPath)) return true;
        try
        {
            var status = AtomicJsonFile.Read<AgentStatusDocument>(_paths.AgentStatusPath);
            // A status counts as fresh only if it was updated less than 30 seconds ago. For
            // example, one written 40 seconds ago is stale, so the task is allowed even if that
            // agent is old.
            var fresh = DateTimeOffset.UtcNow - status.UpdatedAtUtc < TimeSpan.FromSeconds(30);
            var required = task.TaskKind == AutomationTaskKind.ExecutablePlugin ? new Version(2, 0) : new Version(1, 2);
            // Plugin tasks need 2.0 and others need 1.2. A reported "1.5" therefore blocks a
            // plugin task but not other tasks. A version string that cannot be parsed counts as
            // incompatible, but it blocks only while the status is fresh.
            var compatible = Version.TryParse(status.Version, out var version) && version >= required;
            if (fresh && !compatible)
            {
                MessageBox.Show(
                    $"The Agent {status.Version} that is still running is not compatible with this task; {required} or later is required.{Environment.NewLine}Wait for the older tasks to finish and restart ElnoRa before you save or run this task.",
                    $"ElnoRa {required} Agent required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
        catch (Exception)
        {
            // An unreadable or malformed status file does not block the run.
            return true;
        }
        return true;
    }

    private void EditWorkflow(WorkflowDefinition? workflow = null)
    {
        // 受限编辑器不能表达 DAG/混合条件/重复边；打开再保存会静默改写生产流程。
        if (workflow is not null && !WorkflowEditorWindow.CanSafelyEdit(workflow))
        {
            MessageBox.Show(
                "This workflow contains a branching DAG, mixed dependency conditions or repeated calls, which the current simplified editor cannot express without loss.\n\nTo avoid changing production execution semantics, it will not be opened or saved this time; the original definition is kept intact.",
                "ElnoRa protects complex workflows", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The editor receives the current task and workflow lists, read fresh from the repository
        // each time it opens.
        var window = new WorkflowEditorWindow(_repository.ListTasks(), _repository.ListWorkflows(), workflow)
        {
            Owner = this
        };
        // Saving happens only when the dialog returns true. If the save throws, the redacted
        // reason is shown and RefreshAll is skipped.
        if (window.ShowDialog() == true)
        {
            // 工作流引用的任务可能在打开编辑器期间被并发删除，保存必须失败闭合并显示清晰原因。
            try { _repository.SaveWorkflow(window.Value); RefreshAll(); }
            catch (Exception exception)
            {
                MessageBox.Show(SecretRedactor.Redact(exception.Message), "ElnoRa workflow validation failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void DeleteWorkflow()
    {
        // Deletion needs both a selected row and the user's confirmation; a failure leaves the
        // workflow listed and shows why.
        if (Selected<WorkflowDefinition>(_workflows) is { } workflow && Confirm($"Delete workflow \"{workflow.Name}\"?"))
        {
            // 历史运行会冻结定义快照，但最新定义引用工作流时不能静默级联删除。
            // 保留原错误可让用户先修改或删除引用工作流的定义，避免破坏调度和审计上下文。
            try { _repository.DeleteWorkflow(workflow.Id); RefreshAll(); }
            catch (Exception exception)
            {
                MessageBox.Show(SecretRedactor.Redact(exception.Message),
                    "ElnoRa cannot delete the workflow", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    private void RunWorkflow()
    {
        if (Selected<WorkflowDefinition>(_workflows) is { } workflow)
        {
            // The license is judged against the workflow's leaf tasks, so the features required by
            // those tasks decide whether it may start.
            var leaves = _repository.ListWorkflowLeafTasks(workflow.Id);
            if (!EnsureLicenseAllowsStart(leaves)) return;
            _repository.QueueWorkflow(workflow.Id);
            Program.StartAgent(_paths);
            RefreshAll();
        }
    }


    private bool EnsureLicenseAllowsStart(IReadOnlyCollection<TaskDefinition> tasks)
    {
        // Overload for a set of tasks: it first checks the current decision in general, then
        // checks the features those tasks need.
        var decision = _license.GetCurrentDecision();
        // When the decision forbids starting any new task, the parameterless overload shows the
        // status dialog and returns false.
        if (!decision.CanStartNewTask) return EnsureLicenseAllowsStart();
        // Required features are sorted case-insensitively, so the missing-feature names appear in
        // a stable order.
        var required = WorkflowLicenseFeatures.RequiredFor(tasks)
            .OrderBy(static feature => feature, StringComparer.OrdinalIgnoreCase).ToArray();
        var guardDecision = LicensePolicy.EnforceTask(decision, required, 0);
        // Only a FeatureNotGranted denial stops the start here; any other reason, including none,
        // returns true.
        if (guardDecision.Reason is not LicenseDenialReason.FeatureNotGranted) return true;
        // Missing features are the required ones absent from decision.Features. For example, if
        // "excel" and "word" are required and only "excel" is granted, the dialog names only the
        // display name for "word".
        var missing = required.Where(feature => !decision.Features.Contains(feature))
            .Select(TaskLicenseFeatures.DisplayName).ToArray();
        var names = string.Join(", ", missing);
        MessageBox.Show(
            $"The current license is still valid, but the authorization level does not include the \"{names}\" feature." + Environment.NewLine + "This task was not queued, and the current authorization is not modified, overwritten or disabled." + Environment.NewLine + "Authorized features such as Microsoft Excel remain usable." + Environment.NewLine + "To run this task, upgrade with an authorization code that includes the required feature.",
            "ElnoRa authorization level insufficient", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private bool EnsureLicenseAllowsStart()
    {
        // Returns true whenever the license allows a new task; otherwise it shows the current
        // status and the places where the user can fix it.
        var decision = _license.GetCurrentDecision();
        if (decision.CanStartNewTask) return true;
        MessageBox.Show(
            $"The current authorization status is {decision.Status}, so no new task can start.{Environment.NewLine}Complete activation, online verification or renewal on the License page.{Environment.NewLine}Logs, recovery data and configuration remain accessible.",
            "ElnoRa authorization", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void EditSchedule(ScheduleDefinition? schedule = null)
    {
        // The schedule editor is given the current tasks and workflows as possible targets.
        var window = new ScheduleEditorWindow(_repository.ListTasks(), _repository.ListWorkflows(), schedule)
        {
            Owner = this
        };
        if (window.ShowDialog() == true)
        {
            // 无论新建还是编辑，保存后都立即刷新列表和详情；
            // 调度一旦保存，“下一次执行/是否启用”必须立刻反映磁盘上的定义。
            _repository.SaveSchedule(window.Value);
            RefreshAll();
        }
    }

    private void DeleteSchedule()
    {
        // Requires a selected schedule and the user's confirmation before the repository deletes
        // it.
        if (Selected<ScheduleDefinition>(_schedules) is { } schedule && Confirm($"Delete schedule \"{schedule.Name}\"?"))
        {
            _repository.DeleteSchedule(schedule.Id);
            RefreshAll();
        }
    }

    private void CancelRun()
    {
        var run = SelectedRun();
        // No selection, or a run already in a terminal status, leaves the view unchanged without a
        // message.
        if (run is null || TaskStateMachine.IsTerminal(run.Status)) return;
        // 先原子写入状态和取消级联，再执行进程/系统清理。即使清理过程中崩溃，
        // toolRun 与下一次 Watchdog 仍能从已持久化的终态继续恢复，不会回滚用户取消。
        if (!_repository.RequestTaskCancellation(run.Id, "USER_REQUESTED"))
        {
            MessageBox.Show("The task has already finished and can no longer be cancelled.", "ElnoRa");
            RefreshAll();
            return;
        }
        // A cancel.request file is written only for statuses where a process may still be alive.
        // It goes in the latest attempt's runtime directory, or the default run directory when
        // there is no attempt.
        if (run.Status is TaskRunStatus.Running or TaskRunStatus.Stalled or TaskRunStatus.Cancelling)
        {
            string directory = _repository.GetLatestAttempt(run.Id)?.RuntimeDirectory ??
                _paths.RuntimeDirectory(run.Id);
            // Creates the directory in case the run has not produced one yet, so the marker write
            // does not fail.
            Directory.CreateDirectory(directory);
            // 等真正运行中的进程由 ToolHost/Watchdog 杀掉后，再由调用方执行清理阶段。
            File.WriteAllText(Path.Combine(directory, "cancel.request"), DateTimeOffset.UtcNow.ToString("O"));
        }
        MessageBox.Show(run.Status is TaskRunStatus.Running or TaskRunStatus.Stalled
                ? "The cancellation request was saved; cancellation continues after the program restarts. Ownership verification only runs if there is still no response after the watchdog grace period."
                : "The task was cancelled before it started.", "ElnoRa");
        RefreshAll();
    }

    private void ResolveSelectedReview(NeedsReviewResolution resolution)
    {
        var run = SelectedRun();
        if (run is null)
            return;
        // Resolution applies only to runs in NeedsReview; the dialog and repository are not
        // reached otherwise.
        if (run.Status != TaskRunStatus.NeedsReview)
        {
            MessageBox.Show(
                "Only tasks with the \"Needs review\" status support this action.",
                "ElnoRa");
            return;
        }
        // The dialog collects the note that is stored with the resolution; closing it without
        // confirming stops here.
        var dialog = new NeedsReviewResolutionWindow(run, resolution) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        bool succeeded = resolution == NeedsReviewResolution.ConfirmedSucceeded;
        // A second confirmation, worded for the chosen outcome, comes before anything is saved.
        if (!Confirm(succeeded
            ? "Please confirm: you have verified in the ERP, the target file or another external system that the business result of the task really succeeded. After you confirm, only the steps that have not started and are blocked by this unknown result are resumed."
            : "Please confirm: you have verified the business result and judged this task to have failed. After you confirm, the workflow is closed with a failed status.")) return;
        try
        {
            // The current Windows user is recorded with the resolution. A false result means the
            // run's status changed since it was selected, and the user is asked to retry.
            bool resolved = _repository.ResolveNeedsReview(run.Id, resolution, dialog.Note, CurrentWindowsUser());
            MessageBox.Show(!resolved
                    ? "The task status has changed. Refresh and try again."
                    : succeeded
                    ? "The verification record was saved. Eligible steps that had not started are scheduled again."
                    : "The verification record was saved and the workflow was closed with a failed result.",
                "ElnoRa");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            MessageBox.Show(exception.Message, "ElnoRa");
        }
        // Refreshes after success, refusal or a caught exception alike.
        RefreshAll();
    }

    private void CancelSelectedWorkflowRun()
    {
        // 使用 SelectedItem 而不是当前单元格对象：工作流取消按钮属于 DataGridRow
        // 内容，直接从列模板绑定读 DataContext 可能得到 null；这里先按当前行实体
        // 判定，再请求持久化取消，失败时不会触发工作流事件或杀死其他进程。
        if (_dashboardWorkflowRuns.SelectedItem is not DashboardWorkflowRow run)
            return;
        // The status is a string here, compared in upper case. For example, "Succeeded" and
        // "SUCCEEDED" both count as finished.
        string status = run.Run.Status.ToUpperInvariant();
        if (status is "SUCCEEDED" or "FAILED" or "CANCELLED" or "NEEDS_REVIEW")
        {
            MessageBox.Show("The workflow has already finished and can no longer be cancelled.",
                "ElnoRa");
            return;
        }
        if (!Confirm($"Cancel workflow \"{run.Name}\" and all of its unfinished tasks?"))
            return;
        // The repository checks again; a workflow that finished after the check above is reported
        // the same way.
        if (!_repository.RequestWorkflowCancellation(run.Run.Id, "USER_REQUESTED"))
        {
            MessageBox.Show("The workflow has already finished and can no longer be cancelled.", "ElnoRa");
            RefreshAll();
            return;
        }
        MessageBox.Show(
            "The workflow cancellation request was saved; all waiting tasks are cancelled, running tasks exit safely, and processing continues after the program restarts.",
            "ElnoRa");
        RefreshAll();
    }

    private void OpenRunDirectory()
    {
        // Opens the latest attempt's runtime directory, or the default directory for the run when
        // no attempt is recorded.
        if (SelectedRun() is { } run)
            OpenDirectory(_repository.GetLatestAttempt(run.Id)?.RuntimeDirectory ?? _paths.RuntimeDirectory(run.Id));
    }

    private void ShowRunResult()
    {
        var run = SelectedRun();
        if (run is null) return;
        var attempt = _repository.GetLatestAttempt(run.Id);
        // Looks for result.json in the same directory OpenRunDirectory would open.
        string file = Path.Combine(attempt?.RuntimeDirectory ?? _paths.RuntimeDirectory(run.Id), "result.json");
        if (!File.Exists(file))
        {
            MessageBox.Show("This run has no result.json yet.", "ElnoRa");
            return;
        }
        try
        {
            // A result without an attempt record is raised as invalid data so that it ends up in
            // the same validation-failed dialog.
            if (attempt is null)
                throw new InvalidDataException("No attempt record was found for this task.");
            // The file is checked against the run's snapshot and attempt before anything from it
            // is displayed.
            var document = ResultCommitService.ReadAndValidate(_repository.GetSnapshot(run.Id), attempt, file);
            var committed = _repository.ListArtifacts(run.Id);
            // When the repository has committed artifacts, they replace the file's artifact list
            // and result files. With none, the validated document is shown as read.
            if (committed.Count > 0)
                // 详情必须显示数据库验证过的已提交路径；result.json 中的工具路径仅是诊断输入。
                document = document with
                {
                    CommitStatus = "committed",
                    Artifacts = committed.Select(item => new ResultArtifactDocument
                    {
                        RelativePath = item.RelativePath, Path = item.CommittedPath,
                        SizeBytes = item.SizeBytes, Sha256 = item.Sha256, Status = item.Status.ToString()
                    }).ToArray(),
                    ResultFiles = committed.Select(item => item.CommittedPath).ToArray()
                };
            var window = new PluginRunResultWindow(document) { Owner = this };
            window.ShowDialog();
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or JsonException)
        {
            MessageBox.Show("Result file validation failed: " + exception.Message, "ElnoRa");
        }
    }

    /// <summary>
    /// Shows the recorded failure explanation of the selected run, redacted before display.
    /// It reads neither result.json nor any artifact paths.
    /// </summary>
    private void ShowFailureReason()
    {
        var selected = SelectedRun();
        if (selected is null)
            return;
        // Null means the repository has no record for the run id.
        var explanation = _repository.ExplainTaskFailure(selected.Id);
        if (explanation is null)
        {
            MessageBox.Show("The task run record was not found.", "ElnoRa");
            return;
        }

        // A run with a failure gets one line per recorded field, with "-" when no Office PID was
        // recorded. Any other run gets a single status sentence.
        string message = explanation.HasFailure
            ? $"Task: {explanation.TaskRunId:D}\r\n" +
                $"Status: {TaskStatusText(explanation.Status)}\r\n" +
                $"Error code: {explanation.ErrorCode}\r\n" +
                $"Failure reason: {explanation.Summary}\r\n" +
                $"Error category: {explanation.Category}\r\n" +
                $"Error rule: {explanation.PatternId}\r\n" +
                $"DRARERIA decision: {explanation.DrareriaDecisionId}\r\n" +
                $"DRARERIA policy/score: v{explanation.DrareriaPolicyVersion} / {explanation.DrareriaScore}\r\n" +
                $"Hard gate: {(explanation.DrareriaHardGatePassed ? "passed" : "not passed")}\r\n" +
                $"Status path: {string.Join(" → ", explanation.DrareriaStatePath)}\r\n" +
                $"Recovery choice: {explanation.DrareriaSelectedRecovery}\r\n" +
                $"Automatic retry allowed: {(explanation.DrareriaAllowsAutomaticRetry ? "Yes" : "No")}\r\n" +
                $"Decision reasons: {string.Join(", ", explanation.DrareriaReasonCodes)}\r\n" +
                $"Recommended status: {explanation.RecommendedState}\r\n" +
                $"Current file: {explanation.CurrentFile}\r\n" +
                $"Office PID: {(explanation.OfficePid?.ToString() ?? "-")}\r\n" +
                $"Window fingerprint: {explanation.Fingerprint}\r\n" +
                $"Recommended action: {explanation.RecommendedAction}\r\n" +
                $"Evidence event: {explanation.EvidenceEventCode}"
            : $"The task is currently in status \"{TaskStatusText(explanation.Status)}\" and has no failure record.";
        // The whole assembled text is redacted, since fields such as the current file and window
        // fingerprint are included.
        MessageBox.Show(SecretRedactor.Redact(message), "ElnoRa · Failure reason");
    }

    /// <summary>Exports a redacted run evidence bundle built from the recorded DRARERIA data.</summary>
    private void ExportRunDiagnostic()
    {
        var selected = SelectedRun();
        if (selected is null)
            return;
        // The default name uses the run id in N format, which is 32 hex digits without hyphens.
        var dialog = new SaveFileDialog
        {
            Filter = "ElnoRa diagnostic bundle|*.zip",
            FileName = $"ElnoRa-Run-{selected.Id:N}.zip"
        };
        // Cancelling the dialog returns before any repository read or file creation.
        if (dialog.ShowDialog() != true)
            return;

        // The evidence bundle is built from DRARERIA records only.
        // It never opens result.json, stdout or workbook files.
        RunIntentSnapshot? intent = _repository.GetDrareriaRunIntent(selected.Id);
        // A stored intent is used first. Otherwise one is rebuilt from the run snapshot, and if
        // rebuilding fails the export stops before the target file is created.
        if (intent is null)
        {
            try
            {
                intent = DrareriaRunBindingService.BuildIntent(
                    _repository.GetSnapshot(selected.Id), selected.ScheduleId, selected.CreatedAtUtc);
            }
            catch (Exception exception) when (exception is ArgumentException
                or InvalidDataException or InvalidOperationException)
            {
                MessageBox.Show("This run has no verifiable DRARERIA RunIntent, so the 3.3.0 redacted " +
                    "evidence bundle cannot be exported.\r\n" +
                    SecretRedactor.Redact(exception.Message),
                    "ElnoRa");
                return;
            }
        }
        var latestAttempt = _repository.GetLatestAttempt(selected.Id);
        // The bound snapshot and execution plan are looked up only when an attempt exists;
        // otherwise they are passed as null.
        BoundRunSnapshot? bound = latestAttempt is null ? null
            : _repository.GetDrareriaBoundSnapshot(selected.Id, latestAttempt.Id);
        DrareriaStageFiveExecutionPlan? executionPlan = latestAttempt is null ? null
            : _repository.GetDrareriaStageFiveExecutionPlan(selected.Id, latestAttempt.Id);
        // A missing explanation leaves the failure fields as empty strings and the reason codes as
        // an empty array.
        var explanation = _repository.ExplainTaskFailure(selected.Id);
        var evidence = DrareriaEvidenceBundleBuilder.Build(new DrareriaEvidenceBundleBuildRequest
        {
            Intent = intent,
            Bound = bound,
            Decisions = _repository.ListVerifiedDrareriaDecisionsByRun(selected.Id),
            Recoveries = _repository.ListDrareriaRecoveryActions(selected.Id),
            Receipts = _repository.ListArtifactReceipts(selected.Id),
            ExecutionPlan = executionPlan,
            FailureCode = explanation?.ErrorCode ?? "",
            FailureCategory = explanation?.Category ?? "",
            FailurePatternId = explanation?.PatternId ?? "",
            FailureFingerprint = explanation?.Fingerprint ?? "",
            EvidenceEventCode = explanation?.EvidenceEventCode ?? "",
            FailureReasonCodes = explanation?.DrareriaReasonCodes ?? Array.Empty<string>(),
            CreatedAtUtc = DateTimeOffset.UtcNow
        });
        // FileMode.Create overwrites an existing file of the same name, and FileShare.None keeps
        // it locked while the archive is written.
        using var output = new FileStream(dialog.FileName, FileMode.Create,
            FileAccess.Write, FileShare.None);
        // Declared after the stream, so it is disposed first, which completes the zip before the
        // stream closes.
        using var archive = new System.IO.Compression.ZipArchive(output,
            System.IO.Compression.ZipArchiveMode.Create);
        // Each entry is written as UTF-8 without a byte-order mark, and its writer is disposed
        // before the next entry is created.
        void AddText(string name, string content)
        {
            var entry = archive.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
            using var writer = new StreamWriter(entry.Open(), new System.Text.UTF8Encoding(false));
            writer.Write(content);
        }
        // The bundle holds exactly one entry: the serialized evidence document.
        AddText("run-evidence.json", ElnoRaJson.Serialize(evidence));
        MessageBox.Show("The redacted Run Evidence Bundle was exported; it contains no local paths, " +
            "PID/HWND, window text, plugin EXE, VBA source code, parameter values or credentials.",
            "ElnoRa");
    }
}
