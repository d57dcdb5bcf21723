/*
 * Immutable records carry what a task result commit needs: the result document, its artifacts, a
 * receipt, allowed publication roots, and a journal tracking how each artifact is published. The
 * journal holds one entry per artifact, with source and destination paths, backup details and
 * flags. Every reference-typed property defaults to a non-null empty value.
 */
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Properties are init-only, so a changed copy is made with a with expression.
/// </summary>
public sealed record ResultCommitPreparation
{
    public Contracts.ResultDocument Result { get; init; } = new();
    public IReadOnlyList<TaskArtifactRecord> Artifacts { get; init; } = Array.Empty<TaskArtifactRecord>();
    public DrareriaArtifactReceipt Receipt { get; init; } = new();
    public string PublicationJournalPath { get; init; } = "";
    public string RuntimeDirectory { get; init; } = "";
    public IReadOnlyList<string> PublicationAllowedRoots { get; init; } = Array.Empty<string>();
}

public sealed record ArtifactPublicationJournalEntry
{
    public string SourcePath { get; init; } = "";
    public string DestinationPath { get; init; } = "";
    public string FinalRoot { get; init; } = "";
    public string BackupPath { get; init; } = "";
    public string ExpectedSha256 { get; init; } = "";
    /// <summary>
    /// The three flags are stored independently and all default to false.
    /// </summary>
    public bool DestinationPreviouslyExisted { get; init; }
    public bool BackupReady { get; init; }
    public long BackupSizeBytes { get; init; }
    public string BackupSha256 { get; init; } = "";
    public bool Published { get; init; }
}

public sealed record ArtifactPublicationJournal
{
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public string RuntimeDirectory { get; init; } = "";
    public IReadOnlyList<ArtifactPublicationJournalEntry> Entries { get; init; } = Array.Empty<ArtifactPublicationJournalEntry>();
    public DateTimeOffset UpdatedAtUtc { get; init; }
    /// <summary>
    /// Both strings default to empty, and this code neither computes nor checks them.
    /// </summary>
    public string ContentHash { get; init; } = "";
    public string AuthorizationTag { get; init; } = "";
}
