/*
 * An immutable record that bundles everything one task attempt needs: the run and attempt IDs,
 * recovery and control switches, engine and macro settings, input and output paths, plugin data,
 * time limits and working directories. It has no behaviour. The runner fills it with an object
 * initializer and the agent only reads it, so changing a value means making a copy with a
 * with-expression. Any property left unset keeps its initializer: an empty string, an empty list
 * or dictionary, zero or false, the zero value of its enum, or one of the few explicit non-zero
 * defaults below.
 */
using System.Text.Json;
using ElnoRa.Core;

namespace ElnoRa.Contracts;

/// <summary>运行器解析后传给 Agent 的任务上下文。旧字段保留；插件字段可为空以兼容旧契约。</summary>
public sealed record RuntimeContext
{
    public Guid TaskDefinitionId { get; init; }
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public int AttemptNumber { get; init; }
    public int RemainingAutomaticRetries { get; init; }
    public bool DrareriaAutomaticRecoverySafe { get; init; }
    public DrareriaControlMode DrareriaRouteDecisionMode { get; init; }
    public DrareriaControlMode DrareriaUiErrorControlMode { get; init; }
    public DrareriaControlMode DrareriaRecoveryControlMode { get; init; }
    public bool DrareriaKillSwitchEngaged { get; init; }
    public bool DrareriaDynamicTimeoutEnabled { get; init; }
    public bool DrareriaSameEngineRecoveryEnabled { get; init; }
    public bool DrareriaSameRouteRetryEnabled { get; init; }
    public bool DrareriaCleanInstanceRestartEnabled { get; init; }
    public bool DrareriaCheckpointRecoveryEnabled { get; init; }
    public bool DrareriaBatchShrinkRecoveryEnabled { get; init; }
    public bool DrareriaSameEngineVersionFallbackEnabled { get; init; }
    public bool DrareriaFileIsolationEnabled { get; init; }
    public bool DrareriaCrossEngineShadowEnabled { get; init; }
    public bool DrareriaCrossEngineControlledEnabled { get; init; }
    /// <summary>
    /// Unlike the other Drareria switches, this one defaults to true. A context built without
    /// setting it has the cross-engine kill switch engaged, and a sender must set false explicitly
    /// to clear it.
    /// </summary>
    public bool DrareriaCrossEngineKillSwitchEngaged { get; init; } = true;
    public bool DrareriaCrossEngineR2Enabled { get; init; }
    /// <summary>
    /// Defaults to 100 when the runner does not supply a value.
    /// </summary>
    public int DrareriaCrossEngineMinimumShadowObservations { get; init; } = 100;
    /// <summary>
    /// Defaults to 1, so a context that omits it allows one action per run.
    /// </summary>
    public int DrareriaMaximumActionsPerRun { get; init; } = 1;
    /// <summary>
    /// Defaults to 3 when unset.
    /// </summary>
    public int DrareriaConsecutiveFailureThreshold { get; init; } = 3;
    public int DrareriaRecoveryActionsAlreadyConsumed { get; init; }
    public int DrareriaConsecutiveRecoveryFailures { get; init; }
    public bool DrareriaRecoveryCircuitOpen { get; init; }
    public string DrareriaImplementationDigest { get; init; } = "";
    public string DrareriaRuleCatalogDigest { get; init; } = "";
    public bool DrareriaLiveControlInitialized { get; init; }
    public string DrareriaBoundSnapshotHash { get; init; } = "";
    public bool DrareriaStageFivePlanRequired { get; init; }
    public string DrareriaStageFivePlanId { get; init; } = "";
    public string DrareriaStageFivePlanHash { get; init; } = "";
    public ReliabilityContract DrareriaReliabilityContract { get; init; } = new();
    public string IdempotencyKey { get; init; } = "";
    public IReadOnlyList<ExternalActionPlanDocument> ExternalActions { get; init; } = [];
    public string TaskName { get; init; } = "";
    public AutomationTaskKind TaskKind { get; init; }
    public SpreadsheetEngineKind Engine { get; init; }
    public MacroRuntimeType MacroRuntime { get; init; }
    public string WorkbookPath { get; init; } = "";
    public string MacroEntry { get; init; } = "";
    public MacroSourceKind MacroSource { get; init; }
    public string InlineVbaCode { get; init; } = "";
    public string InlineVbaSha256 { get; init; } = "";
    public bool InlineVbaRiskAccepted { get; init; }
    public IReadOnlyList<RuntimeVbaModule> VbaModules { get; init; } = [];
    public MacroInvocationMode MacroInvocationMode { get; init; }
    public IReadOnlyList<WpsJsMacroArgument> WpsJsArguments { get; init; } = [];
    public WpsJsLibrarySnapshot? WpsJsLibrary { get; init; }
    /// <summary>
    /// Defaults to DoNotSave rather than the enum's zero value, so an unset context does not choose
    /// any other save mode.
    /// </summary>
    public WpsJsSaveMode WpsJsSaveMode { get; init; } = WpsJsSaveMode.DoNotSave;
    public string WpsJsSaveAsPath { get; init; } = "";
    public bool WpsJsVisible { get; init; }
    public WpsJsBatchDefinition WpsJsBatch { get; init; } = new();
    public WpsJsPopupHandlingDefinition WpsJsPopupHandling { get; init; } = new();
    public int WpsJsBatchIndex { get; init; }
    public int WpsJsBatchTotal { get; init; }
    public InputIterationMode InputIterationMode { get; init; }
    public InputPathHandlingMode InputPathHandlingMode { get; init; }
    public FolderSelectionQueueDefinition FolderSelectionQueue { get; init; } = new();
    /// <summary>
    /// A semicolon-separated list of wildcard patterns. The default selects .xlsx, .xls and .csv
    /// files.
    /// </summary>
    public string InputFilePatterns { get; init; } = "*.xlsx;*.xls;*.csv";
    public bool RecurseInputDirectories { get; init; }
    public IReadOnlyList<string> InputPaths { get; init; } = [];
    public IReadOnlyList<string> ExecutionInputPaths { get; init; } = [];
    public IReadOnlyList<string> FolderSelectionQueuePaths { get; init; } = [];
    public IReadOnlyList<string> ExecutionExcludedPaths { get; init; } = [];
    public string OutputPath { get; init; } = "";
    public string FinalOutputPath { get; init; } = "";
    /// <summary>
    /// Each instance gets its own empty Dictionary typed as read-only. This also applies to
    /// PluginParameters and PluginCredentialIds.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> Parameters { get; init; } = new Dictionary<string, JsonElement>();
    public PluginExecutionSnapshot? Plugin { get; init; }
    public string PluginActionId { get; init; } = "";
    public IReadOnlyDictionary<string, JsonElement> PluginParameters { get; init; } = new Dictionary<string, JsonElement>();
    public IReadOnlyDictionary<string, string> PluginCredentialIds { get; init; } = new Dictionary<string, string>();
    public string PluginsDirectory { get; init; } = "";
    public string? MacroCredentialId { get; init; }
    public string? OpenCredentialId { get; init; }
    public int InactivityTimeoutMinutes { get; init; }
    public int MaxRuntimeMinutes { get; init; }
    public int GracefulCancelSeconds { get; init; }
    public int HeartbeatExpectedSeconds { get; init; }
    public BackupPolicy BackupPolicy { get; init; }
    /// <summary>
    /// The type is nullable, but the default is a new instance. It is null only when a sender sets
    /// null explicitly, so readers must still handle both cases.
    /// </summary>
    public IndexedWorkbookBatchDefinition? IndexedWorkbookBatch { get; init; } = new();
    public IReadOnlyList<RuntimeWorkbookCellOverride> WorkbookCellOverrides { get; init; } = [];
    public string RuntimeDirectory { get; init; } = "";
    public string RunRuntimeDirectory { get; init; } = "";
    public string RecoveryDirectory { get; init; } = "";
    public string LicensingDirectory { get; init; } = "";
    /// <summary>
    /// The initializer runs when each instance is constructed, so every new context is stamped with
    /// the current UTC time. A with-expression copies the existing value instead of taking a new
    /// one.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
