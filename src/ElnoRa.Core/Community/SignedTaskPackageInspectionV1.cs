/*
 * Two immutable records: one describes an inspected signed task package through strings, two flags
 * and read-only lists; the other describes what a host offers, as a version and sets of engines,
 * capabilities, plugins, plugin actions and external action scopes. Unset members read as empty
 * rather than null.
 */
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoRa.Core;

public sealed record SignedTaskPackageInspectionV1
{
    public string PackageId { get; init; } = "";
    public string PackageHash { get; init; } = "";
    public string TaskDefinitionId { get; init; } = "";
    public string TaskVersion { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string PublisherId { get; init; } = "";
    public string PublisherKeyId { get; init; } = "";
    public string PublisherStatus { get; init; } = "";
    public string SignatureStatus { get; init; } = "";
    public string RiskLevel { get; init; } = "";
    public string RequiredEngine { get; init; } = "";
    public bool ContainsExecutableAssets { get; init; }
    public bool ContainsBusinessData { get; init; }
    /// <summary>
    /// Unset lists default to the shared zero-length Array.Empty, so they enumerate as empty.
    /// </summary>
    public IReadOnlyList<string> RequiredPlugins { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredPluginActions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredExternalActionScopes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ResourceSlots { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
}

public sealed record SignedTaskPackageCompatibilityContextV1
{
    /// <summary>
    /// Defaults to the literal 4.0.1 when no version is supplied.
    /// </summary>
    public string HostVersion { get; init; } = "4.0.1";
    /// <summary>
    /// Ordinal comparison makes lookups case sensitive: "plugin" matches but "Plugin" does not.
    /// </summary>
    public IReadOnlySet<string> AvailableEngines { get; init; } = new HashSet<string>(new[] { "excel_vba", "plugin" }, StringComparer.Ordinal);
    /// <summary>
    /// Each instance gets its own new empty set, because initializers run per construction.
    /// </summary>
    public IReadOnlySet<string> AvailableCapabilities { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public IReadOnlySet<string> AvailablePlugins { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public IReadOnlySet<string> AvailablePluginActions { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public IReadOnlySet<string> AvailableExternalActionScopes { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}
