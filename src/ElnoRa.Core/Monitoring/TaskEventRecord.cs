/*
 * Holds one task-run monitoring event as an immutable record; init-only properties default to
 * empty strings, empty lists or null, so a writer sets only what applies.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record TaskEventRecord
{
    public long Id { get; init; }
    /// <summary>
    /// Captured when the record is built unless an initializer supplies it; a `with` copy keeps the
    /// original time.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public EventLevel Level { get; init; } = EventLevel.Info;
    public string EventCode { get; init; } = "";
    public Guid? WorkflowRunId { get; init; }
    public Guid? WorkflowStepRunId { get; init; }
    public Guid? TaskRunId { get; init; }
    public Guid? AttemptId { get; init; }
    public string TaskName { get; init; } = "";

    /// <summary>
    /// Recomputed on each read from TaskName and Engine and left out of JSON, so serialized events
    /// store only those two source fields.
    /// </summary>
    [JsonIgnore]
    public string DisplayTaskName => TaskTypeLabels.DisplayName(TaskName, Engine);

    public string Engine { get; init; } = "";
    public int? WorkerPid { get; init; }
    public int? OfficePid { get; init; }
    public string CurrentStep { get; init; } = "";
    public string CurrentFile { get; init; } = "";
    /// <summary>
    /// Null means the count was not reported, which is distinct from zero.
    /// </summary>
    public int? ProcessedCount { get; init; }
    public int? TotalCount { get; init; }
    public string Action { get; init; } = "";
    public string ErrorCode { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
    public string ErrorCategory { get; init; } = "";
    public string ErrorPatternId { get; init; } = "";
    public string ErrorFingerprint { get; init; } = "";
    public string DrareriaDecisionId { get; init; } = "";
    public int DrareriaPolicyVersion { get; init; }
    public int DrareriaScore { get; init; }
    public bool DrareriaHardGatePassed { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null; record equality compares these lists by
    /// reference, not by contents.
    /// </summary>
    public IReadOnlyList<string> DrareriaStatePath { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DrareriaReasonCodes { get; init; } = Array.Empty<string>();
    public string DrareriaSelectedRecovery { get; init; } = "";
    public bool DrareriaAllowsAutomaticRetry { get; init; }
    public string RecommendedState { get; init; } = "";
    public string RecommendedAction { get; init; } = "";
    public string RecoveryPath { get; init; } = "";
    public string ResultIoState { get; init; } = "";
    public string ResultIoResultCode { get; init; } = "";
}
