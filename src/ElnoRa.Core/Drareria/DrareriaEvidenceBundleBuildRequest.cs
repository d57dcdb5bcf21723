/*
 * Holds the inputs for building an evidence bundle: the intent and bound run snapshots, the
 * decision, recovery and receipt records, the execution plan, the failure classification strings
 * and a creation time.
 */
namespace ElnoRa.Core;

public sealed record DrareriaEvidenceBundleBuildRequest
{
    public RunIntentSnapshot Intent { get; init; } = new();
    /// <summary>
    /// Bound and ExecutionPlan are null unless the initializer sets them. The other properties
    /// default to empty values, and CreatedAtUtc to the default DateTimeOffset.
    /// </summary>
    public BoundRunSnapshot Bound { get; init; } = null!;
    public IReadOnlyList<DrareriaDecisionRecord> Decisions { get; init; } = [];
    public IReadOnlyList<DrareriaRecoveryActionRecord> Recoveries { get; init; } = [];
    public IReadOnlyList<DrareriaArtifactReceipt> Receipts { get; init; } = [];
    public DrareriaStageFiveExecutionPlan ExecutionPlan { get; init; } = null!;
    public string FailureCode { get; init; } = "";
    public string FailureCategory { get; init; } = "";
    public string FailurePatternId { get; init; } = "";
    public string FailureFingerprint { get; init; } = "";
    public string EvidenceEventCode { get; init; } = "";
    public IReadOnlyList<string> FailureReasonCodes { get; init; } = [];
    public DateTimeOffset CreatedAtUtc { get; init; }
}
