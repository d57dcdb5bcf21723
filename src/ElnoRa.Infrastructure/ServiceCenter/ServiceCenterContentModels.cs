using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Represents the outcome of loading a signed Service Center content feed, including its claims, source, and any error encountered.
/// </summary>
public sealed record ServiceCenterContentResult(string FeedType, ServiceCenterFeedClaims Claims, ServiceCenterContentSource Source, string Error = "");

/// <summary>
/// Represents a signed Service Center content feed with schema metadata, feed identification, content version, and the signed payload.
/// </summary>
public sealed class SignedServiceCenterFeed
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("feedType")]
    public string FeedType { get; init; } = "";

    [JsonPropertyName("contentVersion")]
    public string ContentVersion { get; init; } = "";

    /// <summary>
    /// The outer schemaVersion, feedType and contentVersion sit outside this JWS string, so its
    /// signature does not cover them.
    /// </summary>
    [JsonPropertyName("jws")]
    public string Jws { get; init; } = "";
}

/// <summary>
/// Represents claims embedded in Service Center feed content, including schema metadata, feed identification, expiry timestamp, generation timestamp, and optional configuration and items payloads.
/// </summary>
public sealed class ServiceCenterFeedClaims
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("feedType")]
    public string FeedType { get; init; } = "";

    [JsonPropertyName("contentVersion")]
    public string ContentVersion { get; init; } = "";

    /// <summary>
    /// Null when the claim is absent, meaning no expiry is stated.
    /// </summary>
    [JsonPropertyName("expiresAtUtc")]
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>
    /// Non-nullable, so a feed without generatedAtUtc yields default(DateTimeOffset) rather than an
    /// error.
    /// </summary>
    [JsonPropertyName("generatedAtUtc")]
    public DateTimeOffset GeneratedAtUtc { get; init; }

    [JsonPropertyName("config")]
    public JsonElement? Config { get; init; }

    /// <summary>
    /// Null when absent, which differs from an empty array.
    /// </summary>
    [JsonPropertyName("items")]
    public JsonElement[]? Items { get; init; }
}
