using ElnoRa.Contracts;

namespace ElnoRa.TaskWorker;

/// <summary>Outcome of one invocation of an executable plugin, as the Worker folds it into result.json.</summary>
public sealed record ExecutablePluginResult
{
    public bool Succeeded { get; init; }
    public bool Cancelled { get; init; }
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
    public int? ExitCode { get; init; }
    public long DurationMilliseconds { get; init; }
    public int ProcessedCount { get; init; }
    public int FailedCount { get; init; }
    /// <summary>
    /// Merged across folder invocations and deduplicated case-insensitively before it reaches
    /// result.json.
    /// </summary>
    public IReadOnlyList<string> ResultFiles { get; init; } = [];
    public string StdoutLogPath { get; init; } = "";
    public string StderrLogPath { get; init; } = "";

    /// <summary>Sealed evidence for the external-action plan of this invocation; null when the run has no plan for it.</summary>
    public ExternalActionEvidenceDocument? ExternalAction { get; init; }
}

/// <summary>One progress line reported by a running plugin.</summary>
public sealed record ExecutablePluginProgress
{
    /// <summary>
    /// Read on a 0–100 scale; in folder queue mode the Worker rescales it across all folders.
    /// </summary>
    public double ProgressPercent { get; init; }
    public string Message { get; init; } = "";
    public string CurrentFile { get; init; } = "";
    public int ProcessedCount { get; init; }
    public int TotalCount { get; init; }
}
