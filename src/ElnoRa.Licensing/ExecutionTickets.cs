using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoRa.Licensing;

/// <summary>Expected values when the desktop worker consumes a short-lived ticket.</summary>
public sealed record ExecutionTicketExpectation
{
    /// <summary>License identifier expected by the worker.</summary>
    public required string LicenseId { get; init; }
    /// <summary>Device identifier expected by the worker.</summary>
    public required string DeviceId { get; init; }
    /// <summary>Task-run identifier expected by the worker.</summary>
    public required string TaskRunId { get; init; }
    /// <summary>Attempt identifier expected by the worker.</summary>
    public required string AttemptId { get; init; }
    /// <summary>Execution engine expected by the worker.</summary>
    public required string Engine { get; init; }
    /// <summary>Expected canonical execution context hash.</summary>
    public required string ContextSha256 { get; init; }
    /// <summary>Expected worker PID.</summary>
    public required int WorkerPid { get; init; }
    /// <summary>Expected worker process start ticks.</summary>
    public required long WorkerStartTicks { get; init; }
    /// <summary>Expected protocol version.</summary>
    public required int ProtocolVersion { get; init; }
    /// <summary>Features granted to the worker process.</summary>
    public required IReadOnlySet<string> GrantedFeatures { get; init; }
    /// <summary>Features required by this execution.</summary>
    public IReadOnlySet<string> RequiredFeatures { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Clock tolerance accepted by the consuming worker.</summary>
    public TimeSpan ClockTolerance { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Creates and validates short-lived, single-use execution tickets.
/// </summary>
public static class ExecutionTickets
{
    /// <summary>Issues a short-lived signed execution ticket.</summary>
    public static string Issue(ExecutionTicketClaims claims, string deviceKeyId, ECDsa devicePrivateKey)
    {
        // Lifetime is counted in the same seconds as the Unix clock used at validation, so issued
        // 1000 and expiring 1300 passes, and 1301 throws. ValidateAndClaim repeats this check, so
        // tickets signed elsewhere are held to the same limit.
        if (claims.ExpiresAt - claims.IssuedAt > 300)
            throw new ArgumentException("Execution-ticket lifetime cannot exceed five minutes.");
        // This type header must match the one ValidateAndClaim passes to Verify, or every ticket
        // is rejected.
        return StrictJws.Sign(claims, "OFD-EXECUTION-TICKET+jws", deviceKeyId, devicePrivateKey);
    }

    /// <summary>
    /// Validates signature, window, worker binding and features, then atomically consumes the JTI.
    /// </summary>
    public static LicenseDenialReason ValidateAndClaim(
        string ticketJws,
        Es256PublicJwk devicePublicKey,
        ExecutionTicketExpectation expected,
        DateTimeOffset nowUtc,
        IExecutionTicketReplayStore replayStore)
    {
        ExecutionTicketClaims claims;
        try
        {
            // Only the single device key is accepted. Only LicenseTokenException becomes
            // TicketInvalid; any other exception reaches the caller.
            claims = StrictJws.Verify<ExecutionTicketClaims>(
                ticketJws,
                "OFD-EXECUTION-TICKET+jws",
                new Es256KeySet([devicePublicKey]));
        }
        catch (LicenseTokenException)
        {
            return LicenseDenialReason.TicketInvalid;
        }
        var nowSeconds = nowUtc.ToUnixTimeSeconds();
        // Tolerance is truncated to whole seconds. With the default 30 and now at 1000, NotBefore
        // up to 1030 and ExpiresAt down to 970 are still accepted.
        var skewSeconds = (long)expected.ClockTolerance.TotalSeconds;
        // Ids compare ordinally, while engine and context hash ignore case. Every ticket feature
        // must be in the granted set, checked with that set's own comparer, and every required
        // feature must appear in the ticket, ignoring case. An empty feature list passes the first
        // rule, and empty RequiredFeatures passes the second.
        if (!string.Equals(claims.LicenseId, expected.LicenseId, StringComparison.Ordinal)
            || !string.Equals(claims.DeviceId, expected.DeviceId, StringComparison.Ordinal)
            || !string.Equals(claims.TaskRunId, expected.TaskRunId, StringComparison.Ordinal)
            || !string.Equals(claims.AttemptId, expected.AttemptId, StringComparison.Ordinal)
            || !string.Equals(claims.Engine, expected.Engine, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(claims.ContextSha256, expected.ContextSha256, StringComparison.OrdinalIgnoreCase)
            || claims.WorkerPid != expected.WorkerPid
            || claims.WorkerStartTicks != expected.WorkerStartTicks
            || claims.ProtocolVersion != expected.ProtocolVersion
            || !claims.Features.All(expected.GrantedFeatures.Contains)
            || !expected.RequiredFeatures.All(feature =>
                claims.Features.Contains(feature, StringComparer.OrdinalIgnoreCase))
            || claims.ExpiresAt - claims.IssuedAt > 300
            || claims.ExpiresAt <= claims.NotBefore
            || claims.NotBefore > nowSeconds + skewSeconds
            || claims.ExpiresAt < nowSeconds - skewSeconds
            || claims.Jti.Length < 22)
        {
            return LicenseDenialReason.TicketInvalid;
        }
        // The JTI is claimed only after every other check passes, so a rejected ticket never uses
        // it up. The entry is kept until the ticket's ExpiresAt.
        return replayStore.TryClaim(claims.Jti, DateTimeOffset.FromUnixTimeSeconds(claims.ExpiresAt))
            ? LicenseDenialReason.None
            : LicenseDenialReason.TicketReplayDetected;
    }
}

/// <summary>Parent-owned request sent to the license service when starting or resuming an engine run.</summary>
public sealed record ExecutionAuthorizationRequest
{
    /// <summary>Stored task-run identifier.</summary>
    public required string TaskRunId { get; init; }
    /// <summary>New execution-attempt identifier.</summary>
    public required string AttemptId { get; init; }
    /// <summary>Execution engine requested for this attempt.</summary>
    public required string Engine { get; init; }
    /// <summary>Canonical execution-context hash.</summary>
    public required string ContextSha256 { get; init; }
    /// <summary>Worker PID to bind.</summary>
    public required int WorkerPid { get; init; }
    /// <summary>Worker start ticks to bind.</summary>
    public required long WorkerStartTicks { get; init; }
    /// <summary>Protected features that this execution intends to unlock.</summary>
    public required IReadOnlySet<string> RequiredFeatures { get; init; }
    /// <summary>Parent-owned protocol version; defaults to 2.</summary>
    public int ProtocolVersion { get; init; } = 2;
}

/// <summary>Protected material required by a fresh worker and by API/CLI consumers.</summary>
public sealed record ExecutionAuthorizationMaterial
{
    /// <summary>Signed, entitlement-capable license.</summary>
    public required string LicenseJws { get; init; }
    /// <summary>Signed, no-feature status assertion.</summary>
    public required string ValidationAssertionJws { get; init; }
    /// <summary>Optional short-lived execution ticket. Null for status-only callers.</summary>
    public required string? ExecutionTicketJws { get; init; }
    /// <summary>Companion public key for disconnected worker acceptance.</summary>
    public required Es256PublicJwk DevicePublicJwk { get; init; }
    /// <summary>Protected local protocol version.</summary>
    public int ProtocolVersion { get; init; } = 2;
}
