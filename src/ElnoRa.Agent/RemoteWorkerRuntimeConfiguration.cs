/*
 * Holds the optional remote worker settings read from remote-worker-runtime.json beside the
 * executable, and checks them before use. Load returns a disabled default when the file is absent;
 * otherwise it deserializes strictly and calls Validate. When disabled, validation checks only the
 * schema version. When enabled, it also enforces HTTPS URIs, the controller id format, interval
 * and batch limits, and the shape of each command signing key.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Agent;

public sealed record RemoteWorkerRuntimeConfiguration
{
    public int SchemaVersion { get; init; } = 1;

    public bool Enabled { get; init; }

    public string ServiceBaseUri { get; init; } = "";

    public string AdminPortalUri { get; init; } = "";

    public string ControllerId { get; init; } = "";

    public int HeartbeatIntervalSeconds { get; init; } = 30;

    public int PollIntervalSeconds { get; init; } = 10;

    public int MaximumCommandsPerPoll { get; init; } = 20;

    public Es256PublicJwk[] TrustedCommandKeys { get; init; } = [];

    /// <summary>
    /// Excluded from JSON. Each read builds a new key set from TrustedCommandKeys when enabled, and
    /// returns null when disabled.
    /// </summary>
    [JsonIgnore]
    public Es256KeySet? TrustedCommandKeySet => Enabled
        ? new Es256KeySet(TrustedCommandKeys)
        : null;

    public static RemoteWorkerRuntimeConfiguration Load(string applicationDirectory)
    {
        var path = Path.Combine(applicationDirectory, "remote-worker-runtime.json");
        if (!File.Exists(path))
        {
            return new RemoteWorkerRuntimeConfiguration();
        }
        // Property names must match camelCase exactly, and any unknown property makes
        // deserialization throw instead of being ignored.
        var value = JsonSerializer.Deserialize<RemoteWorkerRuntimeConfiguration>(
            File.ReadAllText(path),
            new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = false,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            });
        // A file containing the JSON literal null deserializes to null and is rejected here.
        if (value is null)
        {
            throw new InvalidDataException("remote-worker-runtime.json is invalid.");
        }
        value.Validate();
        return value;
    }

    public void Validate()
    {
        if (SchemaVersion != 1)
        {
            throw new InvalidDataException(
                "Remote Worker schemaVersion must be 1.");
        }
        if (!Enabled)
        {
            return;
        }
        // serviceBaseUri must be a bare HTTPS origin. User info, query, fragment and any path
        // beyond the root are rejected, so a value with a path segment such as /api fails.
        if (!Uri.TryCreate(
                ServiceBaseUri,
                UriKind.Absolute,
                out var serviceUri)
            || serviceUri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(serviceUri.UserInfo)
            || !string.IsNullOrEmpty(serviceUri.Query)
            || !string.IsNullOrEmpty(serviceUri.Fragment)
            || serviceUri.AbsolutePath != "/")
        {
            throw new InvalidDataException(
                "Remote Worker serviceBaseUri must be an HTTPS origin.");
        }
        // adminPortalUri is optional. When set, it follows the same HTTPS rules, but its path must
        // be /admin, with or without a trailing slash.
        if (!string.IsNullOrWhiteSpace(AdminPortalUri)
            && (!Uri.TryCreate(
                    AdminPortalUri,
                    UriKind.Absolute,
                    out var adminUri)
                || adminUri.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(adminUri.UserInfo)
                || !string.IsNullOrEmpty(adminUri.Query)
                || !string.IsNullOrEmpty(adminUri.Fragment)
                || adminUri.AbsolutePath.TrimEnd('/') != "/admin"))
        {
            throw new InvalidDataException(
                "Remote Worker adminPortalUri must be an HTTPS /admin URL.");
        }
        // Controller ids are 1 to 128 characters long and must start with a letter or digit. After
        // that, letters, digits, dot, underscore, colon and hyphen are allowed.
        if (!System.Text.RegularExpressions.Regex.IsMatch(
                ControllerId,
                "^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException(
                "Remote Worker controllerId is invalid.");
        }
        // The limits are: heartbeat 15 to 300 seconds, poll 5 to 300 seconds, 1 to 50 commands per
        // poll, and 1 to 5 keys whose ids are unique under ordinal comparison. For example, a
        // heartbeat of 10 seconds or two keys sharing an id both fail.
        if (HeartbeatIntervalSeconds is < 15 or > 300
            || PollIntervalSeconds is < 5 or > 300
            || MaximumCommandsPerPoll is < 1 or > 50
            || TrustedCommandKeys.Length is < 1 or > 5
            || TrustedCommandKeys.Select(key => key.KeyId).Distinct(
                    StringComparer.Ordinal).Count()
                != TrustedCommandKeys.Length)
        {
            throw new InvalidDataException(
                "Remote Worker limits or trusted keys are invalid.");
        }
        foreach (var key in TrustedCommandKeys)
        {
            // Each key needs an id of at most 128 characters and curve P-256. Its X and Y
            // coordinates must each decode from base64url to 32 bytes, the coordinate size for
            // that curve.
            if (string.IsNullOrWhiteSpace(key.KeyId)
                || key.KeyId.Length > 128
                || key.Curve != "P-256"
                || StrictJws.DecodeBase64Url(key.X).Length != 32
                || StrictJws.DecodeBase64Url(key.Y).Length != 32)
            {
                throw new InvalidDataException(
                    "Remote Worker command key is invalid.");
            }
        }
        // 构造时再次校验密钥集合，防止 init-only 对象绕过专用集合的构造边界。
        _ = new Es256KeySet(TrustedCommandKeys);
    }
}
