/*
 * Holds the fixed values of one resolved library version; unlike the reference, Version is
 * required rather than nullable, and text members default to empty.
 */
namespace ElnoRa.Core;

/// <summary>The WPS JS macro library version resolved for one run.</summary>
public sealed record WpsJsLibrarySnapshot
{
    public Guid LibraryId { get; init; }
    public string Name { get; init; } = "";
    public int Version { get; init; }
    public string MacroEntry { get; init; } = "";
    public string MacroWorkbookPath { get; init; } = "";
    public string MacroWorkbookSha256 { get; init; } = "";
    public MacroLibraryPlatform TargetPlatform { get; init; }
    public string MinimumWpsVersion { get; init; } = "";
}
