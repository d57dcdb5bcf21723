/*
 * Immutable record of what was observed about one window: its identity and owning process,
 * visibility and timing relative to the macro start, and the names, texts and kinds of its
 * controls, with empty defaults instead of null.
 */
namespace ElnoRa.Engines;

public sealed record FolderQueueWindowEvidence
{
    public long Handle { get; init; }
    public int ProcessId { get; init; }
    public string Title { get; init; } = "";
    public string ClassName { get; init; } = "";
    public bool IsVisible { get; init; }
    public bool AppearedAfterMacroStart { get; init; }
    public IReadOnlyList<string> ButtonNames { get; init; } = [];
    public IReadOnlyList<string> EditNames { get; init; } = [];
    public IReadOnlyList<string> Texts { get; init; } = [];
    public bool HasEditableValue { get; init; }
    public bool HasTree { get; init; }
    public bool HasList { get; init; }
}
