/*
 * Declares three immutable data shapes: a stored signed task package, one file entry belonging to
 * a package, and an evidence entry for one import attempt. Every string property starts as an
 * empty string rather than null. All properties are init-only, so a changed value means building a
 * copy with a with expression.
 */
using System;

namespace ElnoRa.Core;

public sealed record SignedTaskPackageRecordV1
{
    public string PackageId { get; init; } = "";
    public string TaskDefinitionId { get; init; } = "";
    public string TaskVersion { get; init; } = "";
    public string TaskDefinitionHash { get; init; } = "";
    public string PackageHash { get; init; } = "";
    public string PublisherId { get; init; } = "";
    public string PublisherKeyId { get; init; } = "";
    public SignedTaskPackageState State { get; init; }
    public string RiskLevel { get; init; } = "";
    public bool ContainsExecutableAssets { get; init; }
    public string ArchiveSha256 { get; init; } = "";
    public string InstallPath { get; init; } = "";
    public string ManifestJson { get; init; } = "";
    public string TaskDefinitionJson { get; init; } = "";
    public string RequirementsJson { get; init; } = "";
    public string SignatureJson { get; init; } = "";
    public DateTimeOffset ImportedAtUtc { get; init; }
}

public sealed record SignedTaskPackageFileRecordV1
{
    /// <summary>
    /// Shares the PackageHash name with the package record, the field a file entry has in common
    /// with its package.
    /// </summary>
    public string PackageHash { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public string ContentType { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
    public bool ExecutableAsset { get; init; }
}

public sealed record SignedTaskPackageImportEvidenceV1
{
    /// <summary>
    /// Each new instance gets a fresh hyphenated GUID unless the initializer sets one. Two evidence
    /// records built from identical inputs therefore still differ under record value equality.
    /// </summary>
    public string ImportId { get; init; } = Guid.NewGuid().ToString("D");
    public string ArchiveSha256 { get; init; } = "";
    public string PackageId { get; init; } = "";
    public string TaskDefinitionId { get; init; } = "";
    public string TaskVersion { get; init; } = "";
    public string PackageHash { get; init; } = "";
    public string PublisherId { get; init; } = "";
    public string PublisherKeyId { get; init; } = "";
    public SignedTaskPackageImportOutcome Outcome { get; init; }
    /// <summary>
    /// Nullable here, unlike the package record's State, so evidence can be recorded without any
    /// package state.
    /// </summary>
    public SignedTaskPackageState? State { get; init; }
    public string StableCode { get; init; } = "";
    public string Summary { get; init; } = "";
    public DateTimeOffset RecordedAtUtc { get; init; }
}
