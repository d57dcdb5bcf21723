using System;

namespace ElnoRa.Core;

/// <summary>
/// A verified remote command package that the UI process can inspect and submit.
/// This type contains no signing key, token secret, password, PasswordFile, or absolute PasswordFilePath.
/// </summary>
public sealed record RemoteWorkerQueueRequest
{
    public required Guid CommandId { get; init; }
    public required string ControllerId { get; init; }
    public required string DeviceId { get; init; }
    public required Guid TaskDefinitionId { get; init; }
    public required int ExpectedTaskVersion { get; init; }
    public required string CommandDigest { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public required DateTimeOffset ReceivedAtUtc { get; init; }
}

/// <summary>
/// Result returned only after TaskRunService.QueueRun succeeds or fails before queuing.
/// RemoteWorkerQueueOutcome.Queued means a QueuedTaskRun exists, not that the regular worker accepted or leased it.
/// </summary>
public sealed record RemoteWorkerQueueResult
{
    public required RemoteWorkerQueueOutcome Outcome { get; init; }
    public required Guid CommandId { get; init; }
    /// <summary>
    /// Nullable because a failure before queuing leaves no run to identify.
    /// </summary>
    public Guid? TaskRunId { get; init; }
    /// <summary>
    /// ReasonCode and Message default to empty strings rather than null, so callers can display
    /// them without null checks.
    /// </summary>
    public string ReasonCode { get; init; } = "";
    public string Message { get; init; } = "";
}
