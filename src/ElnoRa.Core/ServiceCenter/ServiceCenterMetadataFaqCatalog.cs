/*
 * Holds a fixed set of 23 FAQ entries, built once when the class is first used and exposed through
 * All. Every entry goes through the Entry helper, which supplies the same category string, the
 * catalog timestamp and the same two boolean flags; only the ID, question, answer and keywords
 * vary. The IDs all share the "metadata-" prefix and are distinct. The text is plain data: nothing
 * here reads or changes task, plugin or license state.
 */
namespace ElnoRa.Core;

/// <summary>
/// Client-side FAQ entries about task, plugin and diagnostic metadata. They are bundled with the client, so they do
/// not add a content hosting dependency or send those identifiers to a website, CDN or AI service.
/// </summary>
public static class ServiceCenterMetadataFaqCatalog
{
    /// <summary>The bundled documentation revision represented by these static entries.</summary>
    private static readonly DateTimeOffset CatalogUpdatedAtUtc = new(2026, 8, 3, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Static initializers run in declaration order, so CatalogUpdatedAtUtc must stay above this
    /// property; moved below it, Entry would stamp every entry with default(DateTimeOffset).
    /// Keywords are free text, and under LocalFaqIndex they are lowercased and split on
    /// punctuation. As a result, "Attempt" and "attempt" match identically, and the multi-word
    /// keyword "task kind" matches the single term "kind".
    /// </summary>
    public static IReadOnlyList<ServiceCenterFaqEntry> All { get; } =
    [
        Entry("metadata-task-status", "What does task status mean?",
            "Task status describes whether the definition itself is enabled; run status describes a single execution. Enabled does not mean running, and the scheduler creates no new runs for a disabled task.",
            "task", "status", "enabled", "disabled", "run"),
        Entry("metadata-task-kind", "What is the difference between the task kind values?",
            "Task kind decides the executor: Excel macro tasks run on the Microsoft Office engine, packaged EXE plugin tasks run on the plugin executor, and workflows combine tasks according to their dependencies.",
            "task kind", "Excel", "EXE", "workflow"),
        Entry("metadata-engine", "What is the Engine or execution engine field?",
            "The execution engine says whether the task goes to Microsoft Excel or the packaged plugin runtime. It affects the available capabilities, resource locks and how the run starts, and it does not convert workbook content for you.",
            "engine", "execution engine", "Excel", "EXE", "plugin"),
        Entry("metadata-macro-source", "What do the MacroSource values mean?",
            "Workbook calls an existing macro in the workbook, InlineVba uses the code stored inline on the task, and ModuleLibrary resolves the code from the versioned VBA module library.",
            "MacroSource", "Workbook", "InlineVba", "ModuleLibrary", "macro source"),
        Entry("metadata-input-mode", "What is the input path handling mode?",
            "Normal input hands the configured path straight to the task; the folder selection queue feeds directories one at a time to a plugin that declares support for the capability, and identifies the selection dialog safely.",
            "input path", "folder", "queue", "batch", "InputPathHandlingMode"),
        Entry("metadata-folder-queue", "Why did the folder queue for an EXE plugin not run?",
            "The task must select the folder queue and the plugin manifest must set automation.folderSelectionQueue to true; if either is missing, automating the dialog is refused.",
            "EXE", "plugin", "folder queue", "manifest", "folderSelectionQueue"),
        Entry("metadata-output-path", "How is the output directory field used?",
            "The output directory is where the task publishes its final result. With the workspace copy enabled, the task writes to an isolated workspace first and publishes atomically to the output directory once it succeeds.",
            "output directory", "OutputPath", "publish", "workspace", "atomic"),
        Entry("metadata-backup-policy", "What is the difference between the backup policies?",
            "None creates no working copy; OutputOnly manages the output only; CopyToWorkspace copies the input into an isolated workspace and publishes the result when the run finishes. Which options are available depends on the task kind.",
            "backup", "BackupPolicy", "CopyToWorkspace", "OutputOnly"),
        Entry("metadata-timeout", "What is the difference between maximum run time and inactivity timeout?",
            "Maximum run time caps the total duration; the inactivity timeout watches for a heartbeat or progress that stops changing. Reaching either threshold can trigger cancellation and recovery.",
            "timeout", "maximum run time", "inactivity", "heartbeat", "cancel"),
        Entry("metadata-retry", "How is the retry count calculated?",
            "The first execution is attempt 1, and retries only start after it fails. Every attempt has its own identifier and temporary result, and batch checkpoints can be kept according to the policy.",
            "retry", "attempt", "Attempt", "failed", "checkpoint"),
        Entry("metadata-workflow", "What do workflow dependencies mean?",
            "A dependency releases the following node only after the preceding node succeeds. Parallel nodes still obey resource locks and licensed concurrency limits, and a failed predecessor stops its dependent nodes from starting.",
            "workflow", "dependency", "node", "parallel", "resource lock"),
        Entry("metadata-schedule", "Why did a schedule not run immediately?",
            "A schedule creates a run only when it is enabled, the next trigger time has arrived, and the task meets the authorization and resource conditions. Whether a missed trigger is caught up depends on the schedule policy.",
            "schedule", "scheduling", "trigger", "authorization", "resource"),
        Entry("metadata-plugin-id-version", "What do the plugin ID and version fields do?",
            "The plugin ID identifies the plugin product, and Version identifies a specific content version. The task snapshot pins the resolved version and content hash so that nothing is silently swapped during a run.",
            "plugin", "PluginId", "Version", "content hash", "snapshot"),
        Entry("metadata-plugin-source", "What does the plugin source field mean?",
            "Official means the plugin was installed through the trusted publishing flow; Custom and local EXE mean you supplied it yourself. The source label says nothing about the outcome of a run, and the manifest, path and content hash are still checked before execution.",
            "plugin source", "Official", "Custom", "local EXE", "hash"),
        Entry("metadata-plugin-validation", "What happens when the plugin validation status is invalid?",
            "A plugin that fails validation is never used as a runnable version. Check the entry file, manifest, content hash and architecture in plugin management, and do not work around it by editing the database.",
            "plugin validation", "ValidationStatus", "manifest", "entry file", "architecture"),
        Entry("metadata-plugin-permissions", "Does the plugin permissions field grant anything automatically?",
            "No. permissions is a capability declaration and a validation input; it does not raise Windows privileges and it does not grant file, network or process capabilities that were never declared.",
            "permissions", "permission", "plugin", "administrator", "capability declaration"),
        Entry("metadata-worker", "What do Agent and TaskWorker each do?",
            "Agent handles scheduling, resource coordination and lifecycle; TaskWorker runs a single task attempt in an isolated process. Service Center content plays no part in starting or authorizing either one.",
            "Agent", "TaskWorker", "Worker", "isolation", "scheduling"),
        Entry("metadata-run-state", "How do succeeded, failed and cancelled run results differ?",
            "Succeeded means the executor finished and the result protocol is valid; failed means an execution or validation error; cancelled means an explicit cancellation or a timeout stop. Check the matching run events for the detailed reason.",
            "run result", "succeeded", "failed", "cancelled", "event"),
        Entry("metadata-logs", "Where are the log and diagnostic files?",
            "By default under ElnoRa/Logs and Diagnostics inside LocalAppData on this machine. Logs are redacted, but you should still review them before sending them to support.",
            "log", "Diagnostics", "LocalAppData", "redaction", "diagnostics"),
        Entry("metadata-license", "Where do the authorization fields shown in Service Center come from?",
            "Plan, status, expiry and entitlements are read-only and come from the existing local authorization decision. Online announcements, FAQ entries and messages cannot change authorization status and are not a second source of authorization.",
            "authorization", "plan", "expiry", "entitlement", "local decision"),
        Entry("metadata-data-location", "Does the Service Center cache write to the task database?",
            "No. The signed content cache and the message read state live in a separate service-center subdirectory; they never enter the task SQLite database and never store business files or search terms.",
            "cache", "SQLite", "service-center", "search term", "business file"),
        Entry("metadata-content-trust", "Why can online product news be shown offline?",
            "The client caches only feeds that pass an independent ES256 content signature check along with strict schema, domain and version validation, and it keeps two trusted copies, active and previous.",
            "content signature", "ES256", "Feed", "offline", "active", "previous"),
        Entry("metadata-faq-privacy", "Is what I search for in the FAQ uploaded or logged?",
            "No. FAQ indexing and search happen entirely inside the current Desktop process; search terms are not written to state files, not logged, and not sent to the content service.",
            "FAQ", "search", "privacy", "log", "upload")
    ];

    /// <summary>
    /// Under LocalFaqIndex scoring, the query "folder queue" gives metadata-folder-queue 11 points
    /// per term, 1 + 6 for the question + 4 for the keyword, for a total of 22. It gives
    /// metadata-input-mode 5 per term, for 10, because only its answer and keywords contain the
    /// words. The folder-queue entry therefore ranks first, and keeping a topic's key words in its
    /// question is what lifts it.
    /// </summary>
    private static ServiceCenterFaqEntry Entry(string id, string question, string answer, params string[] keywords) =>
        new(id, "metadata", question, answer, keywords, CatalogUpdatedAtUtc, false, true);
}
