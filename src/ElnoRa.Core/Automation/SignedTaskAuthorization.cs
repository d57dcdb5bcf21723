/*
 * Defines two init-only records: a signed authorization that ties a device key to a specific
 * package, task definition, binding profile and engine by hash, and limits which plugins, scopes,
 * risk level, run modes, time window and run count are allowed; and an event recorded against such
 * an authorization by its id.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record SignedTaskAuthorizationV1
{
    /// <summary>
    /// System.Text.Json throws on deserialization when a JsonRequired property is absent, so these
    /// initializer defaults apply only to instances built in code.
    /// </summary>
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public string AuthorizationId { get; init; } = "";
    [JsonRequired] public string DeviceId { get; init; } = "";
    [JsonRequired] public string DeviceKeyId { get; init; } = "";
    /// <summary>
    /// Unlike its neighbours, TenantId has no JsonRequired attribute, so it may be omitted from the
    /// JSON and then stays null.
    /// </summary>
    public string? TenantId { get; init; }
    [JsonRequired] public string PackageId { get; init; } = "";
    [JsonRequired] public string PackageHash { get; init; } = "";
    [JsonRequired] public string TaskDefinitionId { get; init; } = "";
    [JsonRequired] public string TaskVersion { get; init; } = "";
    [JsonRequired] public string TaskDefinitionHash { get; init; } = "";
    [JsonRequired] public string BindingProfileId { get; init; } = "";
    [JsonRequired] public string BindingProfileHash { get; init; } = "";
    [JsonRequired] public string RequiredEngine { get; init; } = "";
    [JsonRequired] public IReadOnlyList<string> RequiredPlugins { get; init; } = Array.Empty<string>();
    [JsonRequired] public IReadOnlyList<string> RequiredPluginActions { get; init; } = Array.Empty<string>();
    [JsonRequired] public IReadOnlyList<string> AllowedExternalActionScopes { get; init; } = Array.Empty<string>();
    [JsonRequired] public string MaximumRiskLevel { get; init; } = "Low";
    [JsonRequired] public bool ManualAllowed { get; init; }
    [JsonRequired] public bool ScheduledAllowed { get; init; }
    [JsonRequired] public bool UnattendedAllowed { get; init; }
    [JsonRequired] public bool RemoteAllowed { get; init; }
    [JsonRequired] public string ValidFrom { get; init; } = "";
    [JsonRequired] public string ValidUntil { get; init; } = "";
    /// <summary>
    /// MaxRuns is optional in the JSON and stays null when omitted.
    /// </summary>
    public int? MaxRuns { get; init; }
    [JsonRequired] public string CreatedBy { get; init; } = "";
    [JsonRequired] public string CreatedAt { get; init; } = "";
    [JsonRequired] public string AuthorizationSealHash { get; init; } = "";
}

public sealed record SignedTaskAuthorizationEventV1
{
    /// <summary>
    /// Each new instance gets a fresh hyphenated GUID string unless the initializer supplies one.
    /// </summary>
    public string EventId { get; init; } = Guid.NewGuid().ToString("D");
    public string AuthorizationId { get; init; } = "";
    public SignedTaskAuthorizationEventType EventType { get; init; }
    public string StableCode { get; init; } = "";
    public string Reason { get; init; } = "";
    public string? TaskRunId { get; init; }
    /// <summary>
    /// When no value is set, this stays the DateTimeOffset default value.
    /// </summary>
    public DateTimeOffset RecordedAtUtc { get; init; }
}
