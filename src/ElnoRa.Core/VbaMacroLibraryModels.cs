namespace ElnoRa.Core;

public sealed record VbaModuleVersion
{
    /// <summary>
    /// As a required member, ModuleId must be set in every initializer. Version must be set as
    /// well.
    /// </summary>
    public required Guid ModuleId { get; init; }
    public required int Version { get; init; }
    public string SourceCode { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public string ChangeNote { get; init; } = "";
    public MacroLibraryPlatform TargetPlatform { get; init; }
    public MacroLibraryEngineSupport SupportedEngines { get; init; } = MacroLibraryEngineSupport.Excel;
    public string MinimumHostVersion { get; init; } = "";
    /// <summary>
    /// The default is taken when the record is created. A deserialized record that lacks this field
    /// gets the load time, not the time the version was made.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Derived from Version, so Version 3 gives "v3". It is kept out of JSON so serialized data
    /// carries only Version.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string VersionLabel => $"v{Version}";
}

public sealed record VbaModuleSnapshot
{
    public required Guid ModuleId { get; init; }
    public required int Version { get; init; }
    public string Name { get; init; } = "";
    public string CodeName { get; init; } = "";
    public string SourceCode { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public bool IsEntry { get; init; }
    public MacroLibraryPlatform TargetPlatform { get; init; }
    public MacroLibraryEngineSupport SupportedEngines { get; init; } = MacroLibraryEngineSupport.Excel;
    public string MinimumHostVersion { get; init; } = "";
}

public sealed record IndexedWorkbookBatchDefinition
{
    // Enables the run-until-last_index loop. Disabled macros continue to use one action per workflow row.
    public bool Enabled { get; init; }

    // Optional worksheet whose value acts as the upper limit, for example last_index.
    public string WorksheetName { get; init; } = "";

    public string StartCell { get; init; } = "A4";
    public string EndCell { get; init; } = "A1";

    // Interactive macro input sequence, kept as integers for existing 0/1 user workflows.
    public int FirstIndex { get; init; } = 1;
    /// <summary>
    /// With both defaults at 1, an enabled batch covers a single index.
    /// </summary>
    public int LastIndex { get; init; } = 1;

    // How many source macros to trigger for one index before polling for newly created outputs.
    public int BatchSize { get; init; } = 15;

    // Comma or semicolon separated wildcard patterns, for example: 04_*.xls
    public string OutputFilePatterns { get; init; } = "*.xls";
    public int ExpectedOutputsPerIndex { get; init; } = 1;
}

public sealed record FolderSelectionQueueDefinition
{
    public int FolderDialogTimeoutSeconds { get; init; } = 120;
    public int ContinuePromptTimeoutSeconds { get; init; } = 30;
    public int ActionTimeoutSeconds { get; init; } = 10;

    // Number of times a lost/cancelled folder-before-action step is hidden, skipped, and retried before Stop.
    public int SelectionRetryCount { get; init; } = 2;

    /// <summary>
    /// This interval is in milliseconds, while the timeouts above are in seconds.
    /// </summary>
    public int PollIntervalMilliseconds { get; init; } = 500;
}
