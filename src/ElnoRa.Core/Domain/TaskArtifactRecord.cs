/*
 * Immutable record of one file produced by a task run attempt: relative, staged and committed
 * paths, size, SHA-256 hash and status. Text fields default to empty strings rather than null.
 */
namespace ElnoRa.Core;

public sealed record TaskArtifactRecord
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless the initializer sets one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public string RelativePath { get; init; } = "";
    public string StagedPath { get; init; } = "";
    public string CommittedPath { get; init; } = "";
    public long SizeBytes { get; init; }
    public string Sha256 { get; init; } = "";
    public TaskArtifactStatus Status { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Both timestamps default to construction time, so they start out equal unless one is set
    /// explicitly.
    /// </summary>
    public DateTimeOffset CommittedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
