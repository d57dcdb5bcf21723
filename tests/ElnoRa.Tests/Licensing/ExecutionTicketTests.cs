/*
 * Checks that an execution ticket signed with one P-256 key fails validation against a different
 * key's public JWK published under the same key id, giving TicketInvalid. Claims builds a ticket
 * valid from five seconds before now to 120 seconds after, with a fresh random Jti. Expected
 * repeats those fields, with the context hash written in upper case.
 */
using System.Security.Cryptography;
using ElnoRa.Licensing;

namespace ElnoRa.Tests.Licensing;

public sealed class ExecutionTicketTests
{
    private static ExecutionTicketClaims Claims(long now) => new()
    {
        LicenseId = "L1", DeviceId = "D1", TaskRunId = "run", AttemptId = "att", Engine = "Excel", Features = ["excel"],
        ContextSha256 = new string('a', 64), WorkerPid = 42, WorkerStartTicks = 7, IssuedAt = now, NotBefore = now - 5,
        ExpiresAt = now + 120, Jti = StrictJws.EncodeBase64Url(RandomNumberGenerator.GetBytes(32)), ProtocolVersion = 2
    };

    private static ExecutionTicketExpectation Expected() => new()
    {
        LicenseId = "L1", DeviceId = "D1", TaskRunId = "run", AttemptId = "att", Engine = "Excel",
        ContextSha256 = new string('A', 64), WorkerPid = 42, WorkerStartTicks = 7, ProtocolVersion = 2,
        GrantedFeatures = new HashSet<string>(["excel"]), RequiredFeatures = new HashSet<string>(["excel"])
    };

    [Fact]
    public void TicketSignedByAnotherKeyIsInvalid()
    {
        using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow;
        var ticket = ExecutionTickets.Issue(Claims(now.ToUnixTimeSeconds()), "dev", device);
        // The replay store starts empty and the Jti is fresh.
        var replay = new MemoryExecutionTicketReplayStore();

        Assert.Equal(LicenseDenialReason.TicketInvalid,
            ExecutionTickets.ValidateAndClaim(ticket, StrictJws.ExportPublicJwk("dev", stranger), Expected(), now, replay));
    }
}
