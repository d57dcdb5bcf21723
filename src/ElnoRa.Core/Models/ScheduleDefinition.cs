/*
 * Immutable record describing one schedule: its identity, an optional link to a task or workflow
 * definition, its kind with per-kind timing fields, its time zone, and its next-fire, missed-fire
 * and enabled state.
 */
using System;

namespace ElnoRa.Core;

public sealed record ScheduleDefinition
{
    /// <summary>
    /// A fresh Guid is generated for each instance unless one is supplied.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    // ── 身份与归属 ──
    public string Name { get; init; } = "";
    public Guid? TaskDefinitionId { get; init; }
    public Guid? WorkflowDefinitionId { get; init; }

    // ── 调度类型 ──
    public ScheduleKind Kind { get; init; } = ScheduleKind.Once;
    /// <summary>
    /// DateTime.Now is read at construction, so the default start is machine-local time plus five
    /// minutes.
    /// </summary>
    public DateTime LocalStart { get; init; } = DateTime.Now.AddMinutes(5); // ONCE/RUN_NOW 预设
    public DayOfWeek? WeeklyDay { get; init; }                              // WEEKLY 必须，其他 null
    public int? MonthlyDay { get; init; }                                   // MONTHLY 必须，其他 null
    public int IntervalMinutes { get; init; } = 60;                         // INTERVAL 必须，其他忽略

    // ── 时区与执行状态 ──
    public string TimeZoneId { get; init; } = TimeZoneInfo.Local.Id;
    public DateTimeOffset? NextFireUtc { get; init; }
    public MissedFirePolicy MissedPolicy { get; init; } = MissedFirePolicy.Skip;
    public bool Enabled { get; init; } = true;
}
