/*
 * Immutable record of how a task run was resolved after review, defaulting Note and ResolvedBy to
 * empty strings.
 */
namespace ElnoRa.Core;

public sealed record NeedsReviewResolutionRecord
{
    public Guid TaskRunId { get; init; }
    public NeedsReviewResolution Resolution { get; init; }
    public string Note { get; init; } = "";
    public string ResolvedBy { get; init; } = "";
    public DateTimeOffset ResolvedAtUtc { get; init; }
}
