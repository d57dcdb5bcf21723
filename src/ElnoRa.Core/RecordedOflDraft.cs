/*
 * Persisted record that links an intent document to the task and run it came from, along with its
 * lifecycle state, document hash and timestamps.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record RecordedOflDraft
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Guid Id { get; init; }
    public Guid SourceTaskId { get; init; }
    public Guid SourceTaskRunId { get; init; }
    public string SourceTaskName { get; init; } = "";
    public bool Enabled { get; init; }
    public OflDraftLifecycleState LifecycleState { get; init; }
    public OflIntentDocument Document { get; init; } = new();
    public string DocumentHash { get; init; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    /// <summary>
    /// Computed only for display and kept out of JSON; the creation time is converted to the host's
    /// local zone, so the same record can show different times on different machines.
    /// </summary>
    [JsonIgnore] public string DisplayName =>
        $"{OflDraftLifecycle.Code(LifecycleState)} · {SourceTaskName} · {CreatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
}
