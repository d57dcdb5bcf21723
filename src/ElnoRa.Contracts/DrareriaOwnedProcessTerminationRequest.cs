namespace ElnoRa.Contracts;
using System;
using ElnoRa.Core;

/// <summary>
/// Request to terminate an Office process owned by Drareria.
/// </summary>
public sealed record DrareriaOwnedProcessTerminationRequest
{
    /// <summary>
    /// Schema version.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Task run ID this termination belongs to.
    /// </summary>
    public required Guid TaskRunId { get; init; }

    /// <summary>
    /// Attempt ID this termination belongs to.
    /// </summary>
    public required Guid AttemptId { get; init; }

    /// <summary>
    /// Drareria decision ID this termination belongs to.
    /// </summary>
    public required string DecisionId { get; init; } = "";

    /// <summary>
    /// The requested recovery action.
    /// </summary>
    public required DrareriaControlledRecoveryAction RequestedAction { get; init; }

    /// <summary>
    /// Target Office process identity.
    /// </summary>
    public required ProcessIdentity Office { get; init; } = new ProcessIdentity();

    /// <summary>
    /// Path of the file being operated on.
    /// </summary>
    public required string CurrentFile { get; init; } = "";

    /// <summary>
    /// Engine name used for the operation.
    /// </summary>
    public required string Engine { get; init; } = "";

    /// <summary>
    /// Implementation digest when this request was made.
    /// </summary>
    public required string ImplementationDigest { get; init; } = "";

    /// <summary>
    /// SHA-256 hash of the Drareria snapshot this request is bound to.
    /// </summary>
    public required string BoundSnapshotHash { get; init; } = "";

    /// <summary>
    /// When this request was created.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
