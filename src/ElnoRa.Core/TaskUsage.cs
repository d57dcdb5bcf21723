/*
 * Measures how long task runs took and rolls a collection of them up into counts and one summed
 * duration, with a formatter for hours and minutes. Summarize sums Duration for each run, and
 * unfinished runs count up to the supplied nowUtc.
 */
namespace ElnoRa.Core;

public sealed record TaskUsageSummary
{
    public int TotalRuns { get; init; }
    public int StartedRuns { get; init; }
    public int SucceededRuns { get; init; }
    public int FailedRuns { get; init; }
    public TimeSpan TotalDuration { get; init; }
}

public static class TaskRunUsage
{
    public static TimeSpan Duration(TaskRunRecord run, DateTimeOffset nowUtc)
    {
        // A run that never started adds no time.
        if (run.StartedAtUtc is not { } start)
        {
            return TimeSpan.Zero;
        }

        // An unfinished run is measured up to nowUtc, and an end at or before the start gives zero
        // rather than a negative span.
        var end = run.FinishedAtUtc ?? nowUtc;
        return end <= start ? TimeSpan.Zero : end - start;
    }

    public static TaskUsageSummary Summarize(
        IEnumerable<TaskRunRecord> runs,
        DateTimeOffset nowUtc)
    {
        // The runs are materialized once because they are read five times below.
        var records = runs.ToArray();
        return new TaskUsageSummary
        {
            TotalRuns = records.Length,
            StartedRuns = records.Count(item => item.StartedAtUtc is not null),
            SucceededRuns = records.Count(item => item.Status == TaskRunStatus.Succeeded),
            FailedRuns = records.Count(item => item.Status is TaskRunStatus.Failed or TaskRunStatus.TimedOut
                or TaskRunStatus.FailedRecovery or TaskRunStatus.Blocked or TaskRunStatus.NeedsReview),
            TotalDuration = records.Aggregate(TimeSpan.Zero, (total, item) => total + Duration(item, nowUtc))
        };
    }

    public static string FormatHoursMinutes(TimeSpan duration)
    {
        // Negative spans clamp to zero and fractions truncate, so 125.9 minutes becomes "2 h 5
        // min".
        var minutes = (long)Math.Max(0, duration.TotalMinutes);
        return $"{minutes / 60} h {minutes % 60} min";
    }
}
