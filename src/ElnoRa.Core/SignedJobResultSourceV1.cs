/*
 * Groups a signed job with its content hash, command digest and a task run identifier.
 */
namespace ElnoRa.Core;

public sealed record SignedJobResultSourceV1
{
    public SignedJobV1 Job { get; init; } = new();

    public string JobContentHash { get; init; } = "";

    public string CommandDigest { get; init; } = "";

    public Guid TaskRunId { get; init; }
}
