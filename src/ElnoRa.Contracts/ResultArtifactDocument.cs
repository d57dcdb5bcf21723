namespace ElnoRa.Contracts;

/// <summary>
/// Result artifact produced by a task run.
/// </summary>
public sealed record ResultArtifactDocument
{
    /// <summary>
    /// Relative artifact path.
    /// </summary>
    public required string RelativePath { get; init; } = "";

    /// <summary>
    /// Absolute artifact path.
    /// </summary>
    public required string Path { get; init; } = "";

    /// <summary>
    /// Artifact size in bytes.
    /// </summary>
    public required long SizeBytes { get; init; }

    /// <summary>
    /// Artifact SHA-256.
    /// </summary>
    public required string Sha256 { get; init; } = "";

    /// <summary>
    /// Artifact status.
    /// </summary>
    public required string Status { get; init; } = "";
}
