/*
 * An immutable record holding the full configuration of one automation task: engine and macro
 * settings, input selection, plugin binding, credential ids, timeouts, retry and failure handling.
 * It is serialized with System.Text.Json. The three [JsonIgnore] properties are never read from or
 * written to JSON. DisplayName and MonitoringProfile are recomputed from the record on each access
 * by other classes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record TaskDefinition
{
    /// <summary>
    /// Each construction gets a fresh Guid. Deserialization overwrites it when the JSON carries an
    /// Id, and copies made with `with` keep the original Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    [JsonIgnore]
    public string DisplayName => TaskTypeLabels.DisplayName(this);
    [JsonIgnore]
    public string CapabilityStatus { get; init; } = "Available";
    public string Description { get; init; } = string.Empty;
    public AutomationTaskKind TaskKind { get; init; } = AutomationTaskKind.SpreadsheetAutomation;
    public SpreadsheetEngineKind Engine { get; init; } = SpreadsheetEngineKind.Excel;
    public MacroRuntimeType MacroRuntime { get; init; } = MacroRuntimeType.Vba;
    public FallbackEngineKind FallbackEngine { get; init; } = FallbackEngineKind.None;
    public EngineCompatibility Compatibility { get; init; } = EngineCompatibility.ExcelOnly;
    public string WorkbookPath { get; init; } = string.Empty;
    public string MacroEntry { get; init; } = "ElnoRaExecute";
    public MacroSourceKind MacroSource { get; init; } = MacroSourceKind.Workbook;
    public string InlineVbaCode { get; init; } = string.Empty;
    public bool InlineVbaRiskAccepted { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so a task built without modules can still be
    /// enumerated.
    /// </summary>
    public IReadOnlyList<VbaModuleReference> VbaModules { get; init; } = Array.Empty<VbaModuleReference>();
    public Guid? VbaEntryModuleId { get; init; }
    public MacroInvocationMode MacroInvocationMode { get; init; } = MacroInvocationMode.ElnoRaProtocol;
    public IReadOnlyList<WpsJsMacroArgument> WpsJsArguments { get; init; } = Array.Empty<WpsJsMacroArgument>();
    public WpsJsLibraryReference? WpsJsLibrary { get; init; }
    public WpsJsSaveMode WpsJsSaveMode { get; init; } = WpsJsSaveMode.DoNotSave;
    public string WpsJsSaveAsPath { get; init; } = string.Empty;
    public bool WpsJsVisible { get; init; }
    public WpsJsBatchDefinition WpsJsBatch { get; init; } = new();
    public WpsJsPopupHandlingDefinition WpsJsPopupHandling { get; init; } = new();
    public InputIterationMode InputIterationMode { get; init; } = InputIterationMode.RunOnce;
    public InputPathHandlingMode InputPathHandlingMode { get; init; } = InputPathHandlingMode.ExpandFoldersIntoFiles;
    public FolderSelectionQueueDefinition FolderSelectionQueue { get; init; } = new();
    /// <summary>
    /// Patterns are separated by semicolons; the default matches three spreadsheet extensions.
    /// </summary>
    public string InputFilePatterns { get; init; } = "*.xlsx;*.xls;*.csv";
    public bool RecurseInputDirectories { get; init; }
    public IReadOnlyList<string> InputPaths { get; init; } = Array.Empty<string>();
    public string OutputPath { get; init; } = string.Empty;
    /// <summary>
    /// The synthesized record Equals compares collection properties by reference, so two tasks with
    /// equal-content dictionaries or lists are still unequal unless they share the same instances.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> Parameters { get; init; }
        = new Dictionary<string, JsonElement>();
    public string PluginId { get; init; } = string.Empty;
    public string PluginActionId { get; init; } = string.Empty;
    public PluginVersionPolicy PluginVersionPolicy { get; init; }
        = PluginVersionPolicy.CompatibleLatest;
    public string PluginVersion { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, JsonElement> PluginParameters { get; init; }
        = new Dictionary<string, JsonElement>();
    public IReadOnlyDictionary<string, string> PluginCredentialIds { get; init; }
        = new Dictionary<string, string>();
    public string MacroCredentialId { get; init; } = string.Empty;
    public string OpenCredentialId { get; init; } = string.Empty;
    public int InactivityTimeoutMinutes { get; init; } = 30;
    public int MaxRuntimeMinutes { get; init; } = 240;
    public int GracefulCancelSeconds { get; init; } = 60;
    public int HeartbeatExpectedSeconds { get; init; } = 60;
    public int RetryCount { get; init; } = 1;
    public int RetryDelaySeconds { get; init; } = 60;
    public FailurePolicy FailurePolicy { get; init; } = FailurePolicy.Continue;
    public bool AllowParallel { get; init; }
    public BackupPolicy BackupPolicy { get; init; }
        = new();
    public IndexedWorkbookBatchDefinition IndexedWorkbookBatch { get; init; }
        = new();
    public bool Enabled { get; init; } = true;
    public int Version { get; init; } = 1;

    [JsonIgnore]
    public string MonitoringProfile => ExecutionObservabilityClassifier.For(this).DisplayName;
}
