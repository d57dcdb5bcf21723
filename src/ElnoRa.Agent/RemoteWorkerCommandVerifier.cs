/*
 * Checks a compact JWS command from a Controller and turns it into a VerifiedRemoteWorkerCommand
 * for one device. Verify hands the token to StrictJws.Verify with TokenType, the trusted keys and
 * a length cap to get the claims. It then applies binding, contract and time-window checks in that
 * order and fails on the first mismatch. Every failure is thrown as a LicenseTokenException
 * carrying a stable code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

/// <summary>
/// Payload claims as read from the token; the short JWT names map to readable properties, and the
/// required modifier makes each one mandatory during deserialization.
/// </summary>
public sealed record RemoteWorkerCommandClaims
{
    [JsonPropertyName("iss")]
    public required string Issuer { get; init; }

    [JsonPropertyName("aud")]
    public required string Audience { get; init; }

    [JsonPropertyName("jti")]
    public required string CommandId { get; init; }

    [JsonPropertyName("iat")]
    public required long IssuedAt { get; init; }

    [JsonPropertyName("nbf")]
    public required long NotBefore { get; init; }

    [JsonPropertyName("exp")]
    public required long ExpiresAt { get; init; }

    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("taskDefinitionId")]
    public required string TaskDefinitionId { get; init; }

    [JsonPropertyName("expectedTaskVersion")]
    public required int ExpectedTaskVersion { get; init; }

    [JsonPropertyName("protocolVersion")]
    public required int ProtocolVersion { get; init; }
}

public sealed record VerifiedRemoteWorkerCommand
{
    public required Guid CommandId { get; init; }
    public required string ControllerId { get; init; }
    public required string DeviceId { get; init; }
    public required Guid TaskDefinitionId { get; init; }
    public required int ExpectedTaskVersion { get; init; }
    public required string CommandDigest { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
}

/// <summary>Verifies signed Controller commands bound to this device.</summary>
public static class RemoteWorkerCommandVerifier
{
    public const string TokenType = "OFD-REMOTE-COMMAND+jws";
    public const string QueueLocalTaskAction = "queue-local-task";
    public const int MaximumCommandJwsLength = 65_536;
    /// <summary>
    /// A command may live at most ten minutes from issue to expiry, and its issue and start times
    /// may run up to thirty seconds ahead of the trusted clock.
    /// </summary>
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ClockSkew = TimeSpan.FromSeconds(30);

    public static VerifiedRemoteWorkerCommand Verify(
        string commandJws,
        Es256KeySet trustedKeys,
        string expectedControllerId,
        string expectedDeviceId,
        DateTimeOffset trustedNowUtc)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        RemoteWorkerCommandClaims claims = StrictJws.Verify<RemoteWorkerCommandClaims>(
            commandJws, TokenType, trustedKeys, MaximumCommandJwsLength);
        DateTimeOffset issuedAt;
        DateTimeOffset notBefore;
        DateTimeOffset expiresAt;
        // FromUnixTimeSeconds throws for seconds outside the range DateTimeOffset can represent,
        // and such values are reported under the same code as a bad window.
        try
        {
            issuedAt = DateTimeOffset.FromUnixTimeSeconds(claims.IssuedAt);
            notBefore = DateTimeOffset.FromUnixTimeSeconds(claims.NotBefore);
            expiresAt = DateTimeOffset.FromUnixTimeSeconds(claims.ExpiresAt);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            throw Invalid("REMOTE_COMMAND_TIME_INVALID", ex.Message);
        }
        // Ordinal comparisons bind the command to this Controller and this device twice, through
        // the audience URN and through the separate deviceId claim, and both must agree.
        if (!string.Equals(claims.Issuer, expectedControllerId, StringComparison.Ordinal)
            || !string.Equals(claims.Audience, Audience(expectedDeviceId), StringComparison.Ordinal)
            || !string.Equals(claims.DeviceId, expectedDeviceId, StringComparison.Ordinal))
        {
            throw Invalid("REMOTE_COMMAND_BINDING_MISMATCH", "Command binding is invalid.");
        }
        // Only protocol version 1 and the queue-local-task action pass; both IDs must be
        // hyphenated 36-character GUIDs that are not all zeros, and the expected task version must
        // lie from 1 to 1,000,000 inclusive.
        if (claims.ProtocolVersion != 1
            || claims.Action != QueueLocalTaskAction
            || !Guid.TryParseExact(claims.CommandId, "D", out Guid commandId)
            || commandId == Guid.Empty
            || !Guid.TryParseExact(claims.TaskDefinitionId, "D", out Guid taskDefinitionId)
            || taskDefinitionId == Guid.Empty
            || claims.ExpectedTaskVersion is < 1 or > 1_000_000)
        {
            throw Invalid("REMOTE_COMMAND_CONTRACT_INVALID", "Command contract is invalid.");
        }
        // With trusted now N and iat N: nbf N-31s fails, exp N+10m passes but N+10m+1s exceeds the
        // lifetime, and iat N+31s would be too far ahead; expiry gets no skew, so exp equal to N
        // already fails.
        if (notBefore < issuedAt - ClockSkew
            || expiresAt <= issuedAt
            || expiresAt - issuedAt > MaximumLifetime
            || issuedAt > trustedNowUtc + ClockSkew
            || notBefore > trustedNowUtc + ClockSkew
            || expiresAt <= trustedNowUtc)
        {
            throw Invalid("REMOTE_COMMAND_TIME_INVALID", "Command time window is invalid.");
        }
        return new VerifiedRemoteWorkerCommand
        {
            CommandId = commandId,
            ControllerId = claims.Issuer,
            DeviceId = claims.DeviceId,
            TaskDefinitionId = taskDefinitionId,
            ExpectedTaskVersion = claims.ExpectedTaskVersion,
            CommandDigest = StrictJws.EncodeBase64Url(SHA256.HashData(Encoding.UTF8.GetBytes(commandJws))),
            IssuedAtUtc = issuedAt,
            ExpiresAtUtc = expiresAt
        };
    }

    /// <summary>
    /// Builds the audience a command must name; for device d1 this yields
    /// urn:elnora:remote-worker:d1.
    /// </summary>
    public static string Audience(string deviceId)
    {
        return "urn:elnora:remote-worker:" + deviceId;
    }

    private static LicenseTokenException Invalid(string code, string message)
    {
        return new LicenseTokenException(code, message);
    }
}
