/*
 * Checks ScheduleCalculator.NextFire against one 09:00 UTC schedule that starts on 2026-01-01.
 * Only the kind and its per-kind settings vary between cases, and some configurations must yield
 * no fire time at all.
 */
using ElnoRa.Core;

namespace ElnoRa.Tests.Core;

public sealed class ScheduleCalculatorTests
{
    private static readonly ScheduleDefinition NineOClock = new()
    {
        LocalStart = new DateTime(2026, 1, 1, 9, 0, 0),
        TimeZoneId = "UTC"
    };

    [Theory]
    [InlineData(ScheduleKind.Daily, "2026-03-10T10:00:00Z", "2026-03-11T09:00:00Z")]
    [InlineData(ScheduleKind.Daily, "2026-03-10T08:00:00Z", "2026-03-10T09:00:00Z")]
    [InlineData(ScheduleKind.Daily, "2025-12-20T10:00:00Z", "2026-01-01T09:00:00Z")]
    [InlineData(ScheduleKind.Weekly, "2026-03-12T10:00:00Z", "2026-03-16T09:00:00Z")]
    [InlineData(ScheduleKind.Monthly, "2026-02-01T00:00:00Z", "2026-02-28T09:00:00Z")]
    [InlineData(ScheduleKind.FixedInterval, "2026-01-01T10:00:00Z", "2026-01-01T10:30:00Z")]
    public void Next_fire_time_follows_the_schedule_kind(ScheduleKind kind, string after, string expected)
    {
        // Every row sets the weekly day, month day and interval together, and each kind picks up
        // only its own setting. Monthly with day 31 expects 28 February 2026. FixedInterval with
        // 90 minutes from 09:00 gives 09:00, 10:30 and so on, so the next fire after 10:00 is
        // 10:30. A Daily query before LocalStart returns the first 09:00 on the start date.
        var schedule = NineOClock with { Kind = kind, WeeklyDay = DayOfWeek.Monday, MonthlyDay = 31, IntervalMinutes = 90 };

        Assert.Equal(DateTimeOffset.Parse(expected), ScheduleCalculator.NextFire(schedule, DateTimeOffset.Parse(after)));
    }

    [Fact]
    public void Past_once_manual_and_disabled_schedules_do_not_fire()
    {
        var after = DateTimeOffset.Parse("2026-06-01T00:00:00Z");
        // The Once schedule's only time is in January, so by June nothing is left. A Daily
        // schedule still returns null when Enabled is false.
        Assert.Null(ScheduleCalculator.NextFire(NineOClock with { Kind = ScheduleKind.Once }, after));
        Assert.Null(ScheduleCalculator.NextFire(NineOClock with { Kind = ScheduleKind.Manual }, after));
        Assert.Null(ScheduleCalculator.NextFire(NineOClock with { Kind = ScheduleKind.Daily, Enabled = false }, after));
    }
}
