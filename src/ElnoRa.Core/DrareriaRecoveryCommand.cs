/*
 * Declares two immutable recovery records: a command with source and target attempt numbers,
 * snapshot hashes and optional claim and completion times, and an action record with a status,
 * ordinal and result code. Values are set through init accessors or with-expressions, and unset
 * strings default to empty rather than null.
 */
namespace ElnoRa.Core;

public sealed record DrareriaRecoveryCommand
{
    public int SchemaVersion { get; init; } = 1;
    public string CommandId { get; init; } = "";
    public string ContentHash { get; init; } = "";
    /// <summary>
    /// Defaults to 1 rather than 0.
    /// </summary>
    public long Revision { get; init; } = 1L;
    public DrareriaRecoveryCommandState State { get; init; }
    public Guid TaskRunId { get; init; }
    public Guid SourceAttemptId { get; init; }
    public int SourceAttemptNumber { get; init; }
    public int TargetAttemptNumber { get; init; }
    public string DecisionId { get; init; } = "";
    public DrareriaControlledRecoveryAction Action { get; init; }
    public string Engine { get; init; } = "";
    public string ImplementationDigest { get; init; } = "";
    public string IntentSnapshotHash { get; init; } = "";
    public string BoundSnapshotHash { get; init; } = "";
    public DateTimeOffset NotBeforeUtc { get; init; }
    /// <summary>
    /// Defaults to true, so a command built without setting it has this flag on.
    /// </summary>
    public bool RequiresPriorWorkerExit { get; init; } = true;
    /// <summary>
    /// Defaults to a shared empty array. Record equality compares list references, so equal
    /// contents in different lists make records unequal.
    /// </summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
    public DateTimeOffset CreatedAtUtc { get; init; }
    /// <summary>
    /// Null until assigned, unlike the non-nullable CreatedAtUtc.
    /// </summary>
    public DateTimeOffset? ClaimedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
}

public sealed record DrareriaRecoveryActionRecord
{
    public int SchemaVersion { get; init; } = 1;
    public string ActionId { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public string DecisionId { get; init; } = "";
    public DrareriaControlledRecoveryAction Action { get; init; }
    public DrareriaRecoveryActionStatus Status { get; init; }
    public int ActionOrdinal { get; init; }
    public bool AutomaticExecution { get; init; }
    public string InputDigest { get; init; } = "";
    public string ResultCode { get; init; } = "";
    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
    public DateTimeOffset CreatedAtUtc { get; init; }
    /// <summary>
    /// Null until assigned, so an uncompleted action is distinguishable from one completed at the
    /// default time.
    /// </summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }
}
