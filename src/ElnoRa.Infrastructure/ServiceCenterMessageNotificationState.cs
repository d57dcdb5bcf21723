namespace ElnoRa.Infrastructure;

/// <summary>
/// Defaults form an empty state: schema 1, no feed content version, no notified ids.
/// </summary>
public sealed record ServiceCenterMessageNotificationState
{
    public int SchemaVersion { get; init; } = 1;
    public string FeedContentVersion { get; init; } = "";
    public IReadOnlyList<string> NotifiedIds { get; init; } = [];
}
