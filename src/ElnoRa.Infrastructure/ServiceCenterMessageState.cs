namespace ElnoRa.Infrastructure;

/// <summary>
/// Defaults form an empty state: schema 1, no feed content version, nothing read or dismissed.
/// </summary>
public sealed record ServiceCenterMessageState
{
    public int SchemaVersion { get; init; } = 1;
    public string FeedContentVersion { get; init; } = "";
    public IReadOnlyList<string> ReadIds { get; init; } = [];
    public IReadOnlyList<string> DismissedIds { get; init; } = [];
}
