/*
 * Immutable artifact evidence record; its string properties default to empty, so omitted values
 * are empty rather than null.
 */
namespace ElnoRa.Core;

public sealed record DrareriaRedactedArtifactEvidence
{
    public string FileNameHash { get; init; } = "";

    public string ContentKind { get; init; } = "";

    public int SizeBucket { get; init; }

    public string ContentHash { get; init; } = "";

    public DrareriaArtifactCommitStatus Status { get; init; }
}
