/*
 * Immutable batch settings whose defaults favour continuing past failed files and skipping hidden
 * and temporary ones.
 */
namespace ElnoRa.Core;

public sealed record WpsJsBatchDefinition
{
    public int PerFileTimeoutSeconds { get; init; } = 300;

    /// <summary>
    /// Defaults to zero, so no retries unless set.
    /// </summary>
    public int RetryCount { get; init; }

    public bool ContinueOnFileError { get; init; } = true;

    public bool RestartWpsBeforeRetry { get; init; } = true;

    public bool SkipHiddenFiles { get; init; } = true;

    public bool SkipReadOnlyFiles { get; init; }

    public bool SkipTemporaryFiles { get; init; } = true;
}
