/*
 * Immutable per-run facts: id, status, optional start time, finish time, attempt count, review
 * flag, environment fingerprint id and external-action flags; AllExternalActionsSucceeded is true
 * unless set.
 */
namespace ElnoRa.Core;

public sealed record StabilityRunFact
{
    public Guid RunId { get; init; }
    public TaskRunStatus Status { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset FinishedAtUtc { get; init; }
    public int AttemptCount { get; init; }
    public bool HumanReviewRecorded { get; init; }
    public string EnvironmentFingerprintId { get; init; } = "";
    public bool HasExternalActions { get; init; }
    public bool AllExternalActionsSucceeded { get; init; } = true;
}
