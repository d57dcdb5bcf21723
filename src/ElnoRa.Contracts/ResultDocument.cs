/*
 * Describes one attempt's outcome as the TaskWorker reports it; text members default to empty
 * strings and list members to empty lists, while ExitCode and FailureDiagnostic may be null.
 */
namespace ElnoRa.Contracts;

/// <summary>result.json: what the TaskWorker reports for one attempt; the Agent validates and commits it.</summary>
public sealed record ResultDocument
{
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public bool Succeeded { get; init; }
    public bool Cancelled { get; init; }
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
    public string MacroReturn { get; init; } = "";
    /// <summary>
    /// Nullable, unlike the counters, so an absent exit code stays distinct from an exit code of
    /// zero.
    /// </summary>
    public int? ExitCode { get; init; }
    public long DurationMilliseconds { get; init; }
    public int ProcessedCount { get; init; }
    public int FailedCount { get; init; }
    public IReadOnlyList<string> ResultFiles { get; init; } = [];
    public string StdoutLogPath { get; init; } = "";
    public string StderrLogPath { get; init; } = "";

    /// <summary>"staged" (worker output awaiting commit), "not-applicable" or "committed".</summary>
    public string CommitStatus { get; init; } = "";
    public FailureDiagnosticDocument? FailureDiagnostic { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, as do ResultFiles and Artifacts.
    /// </summary>
    public IReadOnlyList<ExternalActionEvidenceDocument> ExternalActions { get; init; } = [];
    public IReadOnlyList<ResultArtifactDocument> Artifacts { get; init; } = [];
}
