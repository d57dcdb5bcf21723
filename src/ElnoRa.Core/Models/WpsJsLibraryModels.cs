/*
 * Two immutable records describe a macro library and one stored version of its source, with
 * hashes, a workbook path and a target platform. Id and the timestamps get a new Guid and the
 * current UTC time at construction. A deserialized value overrides them. The label properties are
 * computed and skipped by JSON serialization.
 */
namespace ElnoRa.Core;

public sealed record WpsJsLibraryDefinition
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public int CurrentVersion { get; init; } = 1;
    public bool IsArchived { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayLabel => $"{Name}（v{CurrentVersion}）";
}

public sealed record WpsJsLibraryVersion
{
    public Guid LibraryId { get; init; }
    public int Version { get; init; }
    public string SourceCode { get; init; } = "";
    public string SourceSha256 { get; init; } = "";
    public string MacroWorkbookPath { get; init; } = "";
    public string MacroWorkbookSha256 { get; init; } = "";
    public string ChangeNote { get; init; } = "";
    public MacroLibraryPlatform TargetPlatform { get; init; }
    public string MinimumWpsVersion { get; init; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    [System.Text.Json.Serialization.JsonIgnore]
    public string VersionLabel => $"v{Version}";
}
