/*
 * Holds one environment's description as an immutable record: Windows and Office details, engine
 * and implementation identity, file statistics, path traits and run modes. Every property is
 * init-only and strings default to empty rather than null.
 */
using System.Collections.Generic;

namespace ElnoRa.Core;

/// <summary>
/// Generated equality compares the two list properties by reference for ordinary lists, so equal
/// contents in separate list instances make two fingerprints unequal.
/// </summary>
public sealed record EnvironmentFingerprint
{
    public int SchemaVersion { get; init; } = 1;
    public string FingerprintId { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public string WindowsVersion { get; init; } = "";
    public string WindowsArchitecture { get; init; } = "";
    public string OfficeProduct { get; init; } = "";
    public string OfficeVersion { get; init; } = "";
    public string OfficeArchitecture { get; init; } = "";
    public string Engine { get; init; } = "";
    public string WorkerAdapterVersion { get; init; } = "";
    public string ImplementationId { get; init; } = "";
    public string ImplementationVersion { get; init; } = "";
    public string AssetHash { get; init; } = "";
    public IReadOnlyList<string> FileExtensions { get; init; } = [];
    /// <summary>
    /// Both buckets default to 0 and are stored as given; nothing here maps counts or sizes into
    /// them.
    /// </summary>
    public int FileCountBucket { get; init; }
    public int FileSizeBucket { get; init; }
    public bool PathContainsCjk { get; init; }
    public bool PathContainsSpace { get; init; }
    public bool PathContainsSpecialCharacters { get; init; }
    public bool PathIsLong { get; init; }
    public string BatchMode { get; init; } = "";
    public string SavePolicy { get; init; } = "";
    public string ConcurrencyMode { get; init; } = "";
    public bool ModifiesOriginal { get; init; }
    public string IsolationMode { get; init; } = "";
    public IReadOnlyList<string> KnownAnomalyCategories { get; init; } = [];
}
