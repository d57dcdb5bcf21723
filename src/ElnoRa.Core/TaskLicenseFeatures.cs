/*
 * Names the license features a task or workflow needs, maps spreadsheet engines onto them and
 * gives their display names. A workflow needs the workflow feature plus the feature of each of its
 * tasks.
 */
namespace ElnoRa.Core;

public static class TaskLicenseFeatures
{
    public const string Excel = "excel";
    public const string Plugin = "plugin";
    public const string Workflow = "workflow";
    public const string Scheduler = "scheduler";
    public const string RemoteWorker = "remote_worker";

    /// <summary>
    /// Auto is licensed as Excel; any other engine value throws.
    /// </summary>
    public static string RequiredFeature(SpreadsheetEngineKind engine) => engine switch
    {
        SpreadsheetEngineKind.Excel or SpreadsheetEngineKind.Auto => Excel,
        SpreadsheetEngineKind.Executable => Plugin,
        _ => throw new EnglishEditionCapabilityException()
    };

    /// <summary>
    /// The input is lowercased before matching the lowercase constants, so "EXCEL" gives "Excel
    /// macro"; unknown values come back unchanged.
    /// </summary>
    public static string DisplayName(string feature) => feature.ToLowerInvariant() switch
    {
        Plugin => "EXE plugin",
        Excel => "Excel macro",
        Workflow => "Workflow",
        Scheduler => "Scheduler",
        RemoteWorker => "Remote Worker",
        _ => feature
    };
}

public static class WorkflowLicenseFeatures
{
    public static IReadOnlySet<string> RequiredFor(IEnumerable<TaskDefinition> tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        // The set ignores case, so repeated features collapse. Example: two Excel tasks and one
        // Executable task give workflow, excel and plugin, while no tasks give workflow alone.
        var features = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { TaskLicenseFeatures.Workflow };
        foreach (var task in tasks)
        {
            ArgumentNullException.ThrowIfNull(task);
            features.Add(TaskLicenseFeatures.RequiredFeature(task.Engine));
        }
        return features;
    }
}
