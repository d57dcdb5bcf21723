/*
 * Immutable outcome of one engine run: the macro's return value, the Office process and window it
 * used, whether ownership was verified, success and failure counts, popup confirmations,
 * folder-queue state and per-file WPS JS results.
 */
using ElnoRa.Core;

namespace ElnoRa.Contracts;

public sealed record EngineExecutionResult
{
    public object? MacroReturn { get; init; }

    public ProcessIdentity? OfficeProcess { get; init; }

    /// <summary>
    /// The window handle is stored as a long and stays zero unless an initializer sets it.
    /// </summary>
    public long OfficeHwnd { get; init; }

    public bool OwnershipVerified { get; init; }

    public int ProcessedCount { get; init; }

    public int FailedCount { get; init; }

    /// <summary>
    /// Failure fields default to empty strings, not null, when no failure is recorded.
    /// </summary>
    public string FailureCode { get; init; } = "";

    public string FailureMessage { get; init; } = "";

    public int PopupConfirmationCount { get; init; }

    public FolderQueueState FolderQueueState { get; init; } = FolderQueueState.Idle;

    public IReadOnlyList<WpsJsFileExecutionResult> WpsJsFileResults { get; init; } = [];
}
