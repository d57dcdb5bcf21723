namespace ElnoRa.Core;

/// <summary>A task's pointer to a WPS JS macro library version (null version: follow the latest).</summary>
public sealed record WpsJsLibraryReference
{
    public Guid LibraryId { get; init; }

    /// <summary>
    /// Set a number to pin the task to that exact version.
    /// </summary>
    public int? Version { get; init; }
}
