/*
 * Two immutable records hold receipt data: the build request collects identifiers, digests,
 * validation results and artifact descriptors for one task-run attempt, and the verification
 * record carries a success flag, code, message and calculated digest.
 */
using System.Text.Json;

namespace ElnoRa.Core;

public sealed record DrareriaArtifactReceiptBuildRequest
{
    public Guid TaskRunId { get; init; }

    public Guid AttemptId { get; init; }

    public string ActualEngine { get; init; } = "";

    public string ImplementationDigest { get; init; } = "";

    public string EnvironmentDigest { get; init; } = "";

    public string InputDigest { get; init; } = "";

    public string RecoveryAction { get; init; } = "";

    public string ValidatorSetVersion { get; init; } = "";

    public IReadOnlyList<DrareriaArtifactValidationResult> ValidationResults { get; init; } =
        Array.Empty<DrareriaArtifactValidationResult>();

    public IReadOnlyList<DrareriaArtifactDescriptor> Artifacts { get; init; } =
        Array.Empty<DrareriaArtifactDescriptor>();

    /// <summary>
    /// Unless an initializer sets it, this is the UTC time at which the request object was
    /// constructed.
    /// </summary>
    public DateTimeOffset CommittedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record DrareriaArtifactReceiptVerification(
    bool Succeeded,
    string Code,
    string Message,
    string CalculatedDigest);
