namespace ElnoRa.Contracts;
using System;

/// <summary>
/// Agent runtime status document.
/// </summary>
public sealed record AgentStatusDocument
{
    /// <summary>
    /// Agent status.
    /// </summary>
    public required string Status { get; init; } = "";

    /// <summary>
    /// Operating-system process ID.
    /// </summary>
    public required int ProcessId { get; init; }

    /// <summary>
    /// Process start time in UTC ticks.
    /// </summary>
    public required long ProcessStartTimeUtcTicks { get; init; }

    /// <summary>
    /// Agent version string.
    /// </summary>
    public required string Version { get; init; } = "";

    /// <summary>
    /// Executable path used by the active agent process.
    /// </summary>
    public required string ExecutablePath { get; init; } = "";

    /// <summary>
    /// UTC timestamp for this status document.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Number of local workers currently executing.
    /// </summary>
    public int ActiveWorkers { get; init; }

    /// <summary>
    /// Whether remote worker processing is enabled.
    /// </summary>
    public bool RemoteWorkerEnabled { get; init; }

    /// <summary>
    /// Remote worker state; <c>OFF</c> by default.
    /// </summary>
    public string RemoteWorkerState { get; init; } = "OFF";

    /// <summary>
    /// Last successful remote contact time.
    /// </summary>
    public DateTimeOffset? RemoteWorkerLastContactUtc { get; init; }

    /// <summary>
    /// Last remote worker error when available.
    /// </summary>
    public string RemoteWorkerLastError { get; init; } = "";

    /// <summary>
    /// Next remote retry time when the remote worker is waiting.
    /// </summary>
    public DateTimeOffset? RemoteWorkerNextRetryUtc { get; init; }

    /// <summary>
    /// Consecutive remote worker failures.
    /// </summary>
    public int RemoteWorkerConsecutiveFailures { get; init; }
}
