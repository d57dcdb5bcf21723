/*
 * Claims of a signed licence validation assertion, mapped to JSON through System.Text.Json
 * attributes. Each JSON key comes from its attribute, not from the C# property name, so renaming a
 * property leaves the wire format unchanged. Required members must be present when deserializing,
 * or System.Text.Json throws.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Licensing;

/// <summary>
/// Claims carried in a signed licence validation assertion.
/// </summary>
public sealed record ValidationAssertionClaims
{
    [JsonPropertyName("iss")]
    public required string Issuer { get; init; }

    [JsonPropertyName("aud")]
    public required string Audience { get; init; }

    [JsonPropertyName("licenseId")]
    public required string LicenseId { get; init; }

    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("validationId")]
    public required string ValidationId { get; init; }

    /// <summary>
    /// All time-like claims here and below are plain long numbers, not DateTimeOffset, so callers
    /// must convert them.
    /// </summary>
    [JsonPropertyName("serverTime")]
    public required long ServerTime { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("offlineValidUntil")]
    public required long OfflineValidUntil { get; init; }

    [JsonPropertyName("nextValidationAt")]
    public required long NextValidationAt { get; init; }

    [JsonPropertyName("entitlementRevision")]
    public required long EntitlementRevision { get; init; }

    [JsonPropertyName("iat")]
    public required long IssuedAt { get; init; }

    [JsonPropertyName("exp")]
    public required long ExpiresAt { get; init; }

    /// <summary>
    /// When null, the key is left out on writing, and reading a payload without it leaves the
    /// property null.
    /// </summary>
    [JsonPropertyName("minimumClientVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MinimumClientVersion { get; init; }

    [JsonPropertyName("minimumIntegrityProtocol")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MinimumIntegrityProtocol { get; init; }

    [JsonPropertyName("securityEpoch")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SecurityEpoch { get; init; }
}
