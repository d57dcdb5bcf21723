/*
 * Holds the stored state of one external plugin action inside a task run, and classifies its
 * execution status. The two status tests overlap. Succeeded and OutcomeUnknown satisfy both,
 * Executing satisfies only MayHaveExternalEffect, and Failed and NotExecuted satisfy only
 * IsTerminal.
 */
using System;

namespace ElnoRa.Core;

public sealed record ExternalActionRecord
{
    public string ActionId { get; init; } = "";
    public Guid TaskRunId { get; init; }
    public int InvocationIndex { get; init; }
    public int InvocationTotal { get; init; }
    public string PluginId { get; init; } = "";
    public string PluginVersion { get; init; } = "";
    public string PluginActionId { get; init; } = "";
    public PluginOperationType OperationType { get; init; }
    public string IdempotencyKey { get; init; } = "";
    public string RequestHash { get; init; } = "";
    public ExternalActionExecutionStatus Status { get; init; }
    public Guid? LatestAttemptId { get; init; }
    /// <summary>
    /// Both timestamps default to the UTC time of construction, and a copy made with a with
    /// expression keeps the source values unless they are set again.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public static class ExternalActionExecutionStates
{
    public static bool IsTerminal(ExternalActionExecutionStatus status) =>
        status is ExternalActionExecutionStatus.Succeeded
            or ExternalActionExecutionStatus.Failed
            or ExternalActionExecutionStatus.NotExecuted
            or ExternalActionExecutionStatus.OutcomeUnknown;

    /// <summary>
    /// Executing is included even though it is not terminal, so an action still in flight counts as
    /// possibly applied.
    /// </summary>
    public static bool MayHaveExternalEffect(ExternalActionExecutionStatus status) =>
        status is ExternalActionExecutionStatus.Executing
            or ExternalActionExecutionStatus.Succeeded
            or ExternalActionExecutionStatus.OutcomeUnknown;
}
