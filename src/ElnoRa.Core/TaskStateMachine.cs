/*
 * Holds stateless rules for automation tasks: when a VBA task takes the active-workbook batch
 * path, which batch file patterns are accepted, which run-status changes are legal or final, when
 * losing a worker forces review, and when a schedule fires next. Each method works only from its
 * arguments. NextFire does all schedule arithmetic on wall-clock time in the schedule's own zone
 * and converts to UTC only at the end, after correcting times that daylight-saving changes skip or
 * repeat.
 */
namespace ElnoRa.Core;

public static class DynamicVbaExecutionRules
{
    public static bool UsesActiveWorkbookBatch(TaskDefinition task)
    {
        return UsesActiveWorkbookBatch(
            task.MacroRuntime,
            task.MacroSource,
            task.InputIterationMode,
            task.MacroInvocationMode);
    }

    public static bool UsesActiveWorkbookBatch(
        MacroRuntimeType runtime,
        MacroSourceKind source,
        InputIterationMode iteration,
        MacroInvocationMode invocation)
    {
        // All four conditions must hold; the `or` pattern only widens the source test, so both
        // inline VBA and module-library sources qualify.
        return runtime == MacroRuntimeType.Vba
            && source is MacroSourceKind.InlineVba or MacroSourceKind.ModuleLibrary
            && iteration == InputIterationMode.ForEachMatchedFile
            && invocation == MacroInvocationMode.DirectNoArguments;
    }
}

public static class BatchInputRules
{
    public const int MaxPatterns = 32;
    public const int MaxMatches = 10_000;

    public static bool HasInvalidPatterns(string value)
    {
        // Blank entries are kept rather than removed, so an empty value, "a;;b" or a trailing ';'
        // makes the whole input invalid here, while ParsePatterns silently drops such entries.
        var patterns = value.Split(';', StringSplitOptions.TrimEntries);
        return patterns.Length > MaxPatterns
            || patterns.Any(string.IsNullOrWhiteSpace)
            || patterns.Any(pattern => !IsSafePattern(pattern));
    }

    public static IReadOnlyList<string> ParsePatterns(string value)
    {
        // Blank and unsafe entries are dropped and case-only duplicates collapse to the first
        // spelling, so "*.XLSX;*.xlsx" yields one pattern.
        return value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(IsSafePattern)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool IsSafePattern(string pattern)
    {
        return pattern.Length is > 0 and <= 128
            && !Path.IsPathRooted(pattern)
            && !pattern.Contains("..", StringComparison.Ordinal)
            && !pattern.Contains(':', StringComparison.Ordinal)
            && !pattern.Contains(Path.DirectorySeparatorChar)
            && !pattern.Contains(Path.AltDirectorySeparatorChar);
    }
}

public static class TaskStateMachine
{
    /// <summary>
    /// A status that is not a key, such as Succeeded or Blocked, has no outgoing moves, and no
    /// status lists itself, so same-status moves are rejected.
    /// </summary>
    private static readonly IReadOnlyDictionary<TaskRunStatus, TaskRunStatus[]> Allowed = new Dictionary<TaskRunStatus, TaskRunStatus[]>
    {
        [TaskRunStatus.Pending] = [TaskRunStatus.Ready, TaskRunStatus.Skipped, TaskRunStatus.Cancelled, TaskRunStatus.Blocked],
        [TaskRunStatus.Ready] = [TaskRunStatus.Running, TaskRunStatus.WaitingForResource, TaskRunStatus.WaitingForLicense, TaskRunStatus.Skipped, TaskRunStatus.Cancelled, TaskRunStatus.Blocked, TaskRunStatus.NeedsReview],
        [TaskRunStatus.WaitingForResource] = [TaskRunStatus.Ready, TaskRunStatus.Skipped, TaskRunStatus.Cancelled, TaskRunStatus.Blocked],
        [TaskRunStatus.WaitingForLicense] = [TaskRunStatus.Ready, TaskRunStatus.Skipped, TaskRunStatus.Cancelled, TaskRunStatus.Blocked],
        [TaskRunStatus.Running] = [TaskRunStatus.Succeeded, TaskRunStatus.Failed, TaskRunStatus.Stalled, TaskRunStatus.Cancelling, TaskRunStatus.Cancelled, TaskRunStatus.NeedsReview],
        [TaskRunStatus.Stalled] = [TaskRunStatus.Cancelling, TaskRunStatus.NeedsReview],
        [TaskRunStatus.Cancelling] = [TaskRunStatus.Cancelled, TaskRunStatus.TimedOut, TaskRunStatus.NeedsReview],
        [TaskRunStatus.Failed] = [TaskRunStatus.Retrying],
        [TaskRunStatus.TimedOut] = [TaskRunStatus.Retrying],
        [TaskRunStatus.Retrying] = [TaskRunStatus.Ready, TaskRunStatus.Cancelled, TaskRunStatus.Blocked]
    };

    public static bool CanTransition(TaskRunStatus from, TaskRunStatus to)
    {
        return Allowed.TryGetValue(from, out var allowed) && allowed.Contains(to);
    }

    public static void Ensure(TaskRunStatus from, TaskRunStatus to)
    {
        if (!CanTransition(from, to))
        {
            throw new InvalidOperationException($"Invalid task status transition: {from} -> {to}");
        }
    }

    public static bool IsTerminal(TaskRunStatus status)
    {
        // Failed and TimedOut count as terminal although the table still lets them move to
        // Retrying.
        return status is TaskRunStatus.Succeeded
            or TaskRunStatus.Failed
            or TaskRunStatus.Skipped
            or TaskRunStatus.Cancelled
            or TaskRunStatus.TimedOut
            or TaskRunStatus.Blocked
            or TaskRunStatus.NeedsReview;
    }
}

public static class ExecutionOutcomePolicy
{
    public static bool RequiresReviewAfterUnexpectedWorkerLoss(TaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return task.TaskKind == AutomationTaskKind.ExecutablePlugin
            || task.BackupPolicy == BackupPolicy.BackupBeforeInPlace;
    }
}

public static class ScheduleCalculator
{
    public static DateTimeOffset? NextFire(ScheduleDefinition schedule, DateTimeOffset afterUtc)
    {
        if (!schedule.Enabled)
        {
            return null;
        }

        // Throws when the zone id is unknown; the Unspecified kind keeps start from being read as
        // machine-local or UTC.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneId);
        var afterLocal = TimeZoneInfo.ConvertTime(afterUtc, zone).DateTime;
        var start = DateTime.SpecifyKind(schedule.LocalStart, DateTimeKind.Unspecified);
        var next = schedule.Kind switch
        {
            ScheduleKind.Once => start,
            ScheduleKind.Daily => NextDaily(start, afterLocal),
            ScheduleKind.Weekly => NextWeekly(start, afterLocal, schedule.WeeklyDay ?? start.DayOfWeek),
            ScheduleKind.Monthly => NextMonthly(start, afterLocal, schedule.MonthlyDay ?? start.Day),
            ScheduleKind.FixedInterval => NextInterval(start, afterLocal, schedule.IntervalMinutes),
            ScheduleKind.Manual => DateTime.MaxValue,
            _ => throw new ArgumentOutOfRangeException(nameof(schedule))
        };
        if (schedule.Kind == ScheduleKind.Manual)
        {
            return null;
        }
        if (schedule.Kind == ScheduleKind.Once && next <= afterLocal)
        {
            return null;
        }
        // A wall-clock time skipped by a spring-forward change does not exist, so it moves one
        // hour later: 02:30 in a 02:00-03:00 gap becomes 03:30.
        if (zone.IsInvalidTime(next))
        {
            next = next.AddHours(1);
        }
        // For a repeated time the larger offset gives the earlier UTC instant: with +02:00 and
        // +01:00, 02:30 local becomes 00:30 UTC, so the first occurrence fires.
        var offset = zone.IsAmbiguousTime(next)
            ? zone.GetAmbiguousTimeOffsets(next).Max()
            : zone.GetUtcOffset(next);
        var converted = new DateTimeOffset(next, offset);
        return converted.ToUniversalTime();
    }

    private static DateTime NextDaily(DateTime start, DateTime after)
    {
        // A future start moves after to one tick before start so start itself can be returned.
        // Example: time 09:00, after 10:30, so today's 09:00 is not later and tomorrow 09:00 is
        // returned.
        after = start > after ? start.AddTicks(-1) : after;
        var candidate = after.Date + start.TimeOfDay;
        return candidate > after ? candidate : candidate.AddDays(1);
    }

    private static DateTime NextWeekly(DateTime start, DateTime after, DayOfWeek day)
    {
        after = start > after ? start.AddTicks(-1) : after;
        // Days forward to the target weekday, 0 to 6: Monday (1) from Wednesday (3) gives (1 - 3 +
        // 7) % 7 = 5; a zero delta whose time has passed adds a week.
        var delta = ((int)day - (int)after.DayOfWeek + 7) % 7;
        var candidate = after.Date.AddDays(delta) + start.TimeOfDay;
        return candidate > after ? candidate : candidate.AddDays(7);
    }

    private static DateTime NextMonthly(DateTime start, DateTime after, int day)
    {
        if (day is < 1 or > 31)
        {
            throw new ArgumentOutOfRangeException(nameof(day));
        }
        after = start > after ? start.AddTicks(-1) : after;
        // InMonth clamps the day, so day 31 fires on the 30th of a 30-day month.
        var candidate = InMonth(after.Year, after.Month, day, start.TimeOfDay);
        if (candidate <= after)
        {
            var next = new DateTime(after.Year, after.Month, 1).AddMonths(1);
            candidate = InMonth(next.Year, next.Month, day, start.TimeOfDay);
        }
        return candidate;
    }

    private static DateTime NextInterval(DateTime start, DateTime after, int intervalMinutes)
    {
        if (intervalMinutes is < 1 or > 525_600)
        {
            throw new ArgumentOutOfRangeException(nameof(intervalMinutes));
        }
        if (start > after)
        {
            return start;
        }
        var interval = TimeSpan.FromMinutes(intervalMinutes).Ticks;
        // Whole intervals elapsed plus one gives the first fire strictly after after: start 08:00,
        // 90 minutes, after 10:00 gives 120 / 90 = 1, plus 1 = 2 steps, so 11:00; after 09:30 also
        // gives 11:00.
        var steps = (after.Ticks - start.Ticks) / interval + 1;
        return start.AddTicks(checked(steps * interval));
    }

    private static DateTime InMonth(int year, int month, int day, TimeSpan time)
    {
        return new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month))) + time;
    }
}
