/*
 * Maps one root directory onto the fixed layout of files and folders the application uses, all
 * computed from that root each time a property or method is read. Per-run locations are keyed by
 * GUIDs in hyphenated "D" form. Two methods create the directory trees: EnsureCreated for the main
 * layout, and EnsureServiceCenterCreated for the service-center tree on its own. Neither creates
 * files, per-run directories or the Drareria materials directory; callers create those.
 */
namespace ElnoRa.Infrastructure;

public sealed class ElnoRaPaths
{
    /// <summary>
    /// GetFullPath resolves a relative root against the working directory once, here, so a later
    /// change of working directory does not move the layout; an empty or invalid root makes the
    /// constructor throw.
    /// </summary>
    public ElnoRaPaths(string root)
    {
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    public string DatabasePath => Path.Combine(Root, "elnora.db");
    public string LogsDirectory => Path.Combine(Root, "Logs");
    public string RuntimeRoot => Path.Combine(Root, "Runtime");
    public string RecoveryRoot => Path.Combine(Root, "Recovery");
    public string DiagnosticsDirectory => Path.Combine(Root, "Diagnostics");
    public string BackupsDirectory => Path.Combine(Root, "Backups");
    public string WorkflowResultsRoot => Path.Combine(Root, "WorkflowResults");
    public string PluginsDirectory => Path.Combine(Root, "Plugins");
    public string DrareriaStageFiveMaterialsDirectory => Path.Combine(Root, "Drareria", "StageFiveMaterials");
    /// <summary>
    /// Plugin staging sits under Root/Temp rather than the system temp folder, so it lives on the
    /// same tree as the plugins directory.
    /// </summary>
    public string PluginStagingDirectory => Path.Combine(Root, "Temp", "PluginInstall");
    public string SignedTasksRoot => Path.Combine(Root, "SignedTasks");
    public string SignedTaskPackagesDirectory => Path.Combine(SignedTasksRoot, "Packages");
    public string SignedTaskQuarantineDirectory => Path.Combine(SignedTasksRoot, "Quarantine");
    public string SignedTaskStagingDirectory => Path.Combine(SignedTasksRoot, "Temp");
    public string AgentStatusPath => Path.Combine(Root, "agent-status.json");
    public string ServiceCenterRoot => Path.Combine(Root, "service-center");
    public string ServiceCenterCacheRoot => Path.Combine(ServiceCenterRoot, "cache");
    public string ServiceCenterActiveCacheRoot => Path.Combine(ServiceCenterCacheRoot, "active");
    public string ServiceCenterPreviousCacheRoot => Path.Combine(ServiceCenterCacheRoot, "previous");
    public string ServiceCenterStateRoot => Path.Combine(ServiceCenterRoot, "state");
    public string ServiceCenterReminderStatePath => Path.Combine(ServiceCenterStateRoot, "reminder-state.json");
    public string ServiceCenterMessageStatePath => Path.Combine(ServiceCenterStateRoot, "message-state.json");
    public string ServiceCenterMessageNotificationStatePath => Path.Combine(ServiceCenterStateRoot, "message-notification-state.json");

    /// <summary>
    /// The "D" format gives the 36-character hyphenated GUID, e.g.
    /// Root/Runtime/0f8fad5b-d9cb-469f-a165-70867728950e.
    /// </summary>
    public string RuntimeDirectory(Guid taskRunId) =>
        Path.Combine(RuntimeRoot, taskRunId.ToString("D"));

    /// <summary>
    /// Attempts nest inside their task run, e.g. Runtime/&lt;run id&gt;/attempts/&lt;attempt
    /// id&gt;, so removing a run directory also removes its attempts.
    /// </summary>
    public string RuntimeAttemptDirectory(Guid taskRunId, Guid attemptId) =>
        Path.Combine(RuntimeDirectory(taskRunId), "attempts", attemptId.ToString("D"));

    public string WorkflowResultDirectory(Guid workflowRunId) =>
        Path.Combine(WorkflowResultsRoot, workflowRunId.ToString("D"));

    public string WorkflowResultPath(Guid workflowRunId) =>
        Path.Combine(WorkflowResultDirectory(workflowRunId), "workflow-result.json");

    /// <summary>
    /// Artifacts are grouped per task run beneath the workflow run's result directory, next to
    /// workflow-result.json.
    /// </summary>
    public string WorkflowArtifactDirectory(Guid workflowRunId, Guid taskRunId) =>
        Path.Combine(WorkflowResultDirectory(workflowRunId), "artifacts", taskRunId.ToString("D"));

    /// <summary>
    /// Uses the per-user local application data folder with an "ElnoRa" subfolder.
    /// </summary>
    public static ElnoRaPaths CreateDefault()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new ElnoRaPaths(Path.Combine(localAppData, "ElnoRa"));
    }

    /// <summary>
    /// Directory.CreateDirectory creates missing parents and does nothing for existing directories,
    /// so the order of this list does not matter and the method can be called repeatedly.
    /// </summary>
    public void EnsureCreated()
    {
        foreach (var directory in new[]
        {
            Root,
            LogsDirectory,
            RuntimeRoot,
            RecoveryRoot,
            DiagnosticsDirectory,
            BackupsDirectory,
            WorkflowResultsRoot,
            PluginsDirectory,
            PluginStagingDirectory,
            SignedTasksRoot,
            SignedTaskPackagesDirectory,
            SignedTaskQuarantineDirectory,
            SignedTaskStagingDirectory
        })
        {
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>
    /// Creates only the directories; the reminder, message and notification state files are not
    /// written here.
    /// </summary>
    public void EnsureServiceCenterCreated()
    {
        foreach (var directory in new[]
        {
            ServiceCenterRoot,
            ServiceCenterCacheRoot,
            ServiceCenterActiveCacheRoot,
            ServiceCenterPreviousCacheRoot,
            ServiceCenterStateRoot
        })
        {
            Directory.CreateDirectory(directory);
        }
    }
}
