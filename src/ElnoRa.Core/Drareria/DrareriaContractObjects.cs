/*
 * Immutable, init-only records carry artifact data: per-artifact descriptors and per-check
 * validation results, grouped into a report and into a receipt that also holds run identifiers and
 * digests. Being records, they compare by value.
 */
namespace ElnoRa.Core;

public sealed record DrareriaArtifactDescriptor
{
    public string RelativePath { get; init; } = "";
    public string Path { get; init; } = "";
    /// <summary>
    /// Unset string properties default to empty strings rather than null, and ContentKind falls
    /// back to "generic".
    /// </summary>
    public string ContentKind { get; init; } = "generic";
    public long SizeBytes { get; init; }
    public string Sha256 { get; init; } = "";
    /// <summary>
    /// Left unset, Status takes the enum's zero value.
    /// </summary>
    public DrareriaArtifactCommitStatus Status { get; init; }
}

public sealed record DrareriaArtifactValidationResult
{
    public string ValidatorId { get; init; } = "";
    public int ValidatorVersion { get; init; }
    public string RelativePath { get; init; } = "";
    public bool Succeeded { get; init; }
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed record DrareriaArtifactValidationReport
{
    public string ValidatorSetVersion { get; init; } = "";
    /// <summary>
    /// Succeeded is stored, not derived from Results, so whoever builds the report must keep the
    /// two consistent.
    /// </summary>
    public bool Succeeded { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two reports holding separate lists
    /// with equal contents are unequal.
    /// </summary>
    public IReadOnlyList<DrareriaValidatedArtifact> Artifacts { get; init; } = [];
    public IReadOnlyList<DrareriaArtifactValidationResult> Results { get; init; } = [];
}

public sealed record DrareriaArtifactReceipt
{
    /// <summary>
    /// A receipt built without setting SchemaVersion reports version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string ReceiptId { get; init; } = "";
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public string ActualEngine { get; init; } = "";
    public string ImplementationDigest { get; init; } = "";
    public string EnvironmentDigest { get; init; } = "";
    public string InputDigest { get; init; } = "";
    public string RecoveryAction { get; init; } = "";
    public string ValidatorSetVersion { get; init; } = "";
    public IReadOnlyList<DrareriaArtifactValidationResult> ValidationResults { get; init; } = [];
    public IReadOnlyList<DrareriaArtifactDescriptor> Artifacts { get; init; } = [];
    public DateTimeOffset CommittedAtUtc { get; init; }
    public string ReceiptDigest { get; init; } = "";
}
