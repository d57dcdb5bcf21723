/*
 * Immutable records carry file-validation input and output: a request lists candidate paths with
 * expected hashes under a staging root, and each validated artifact records its paths, size and
 * hash.
 */
using System.Security.Cryptography;

namespace ElnoRa.Core;

public sealed record DrareriaArtifactValidationRequest
{
    public string StagingRoot { get; init; } = "";
    public IReadOnlyList<DrareriaArtifactValidationCandidate> Candidates { get; init; } = [];
    /// <summary>
    /// Nullable, so leaving it unset stays distinguishable from an expected count of zero.
    /// </summary>
    public int? ExpectedArtifactCount { get; init; }
    public IReadOnlyList<string> AllowedExtensions { get; init; } = [];
}

public sealed record DrareriaArtifactValidationCandidate
{
    public string Path { get; init; } = "";
    public string ExpectedSha256 { get; init; } = "";
}

public sealed record DrareriaValidatedArtifact
{
    public string RelativePath { get; init; } = "";
    public string SourcePath { get; init; } = "";
    /// <summary>
    /// Falls back to "generic" when an initializer leaves it unset.
    /// </summary>
    public string ContentKind { get; init; } = "generic";
    public long SizeBytes { get; init; }
    public string Sha256 { get; init; } = "";
}
