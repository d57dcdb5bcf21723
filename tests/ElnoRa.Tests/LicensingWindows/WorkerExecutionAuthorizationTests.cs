/*
 * Tests WorkerExecutionAuthorization.VerifyAndClaim against requests built from a test license
 * issuer and a per-instance device key. Request issues a fresh license and validation assertion
 * bound to the device key's thumbprint. It then signs an execution ticket with that key and wraps
 * all three in request fields that match the ticket unless a case overrides them. Verify supplies
 * the issuer's keys, issuer and audience plus a replay store, so each test decides whether the
 * store is shared across calls.
 */
using System.Security.Cryptography;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;
using ElnoRa.Tests.Licensing;

namespace ElnoRa.Tests.LicensingWindows;

public sealed class WorkerExecutionAuthorizationTests : IDisposable
{
    /// <summary>
    /// A 64-character string shaped like a hex SHA-256; every ticket carries this value, so any
    /// other request context is a mismatch.
    /// </summary>
    private static readonly string Context = new('c', 64);
    private readonly LicenseTestIssuer _issuer = new();
    private readonly ECDsa _device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Es256PublicJwk _deviceJwk;

    public WorkerExecutionAuthorizationTests()
    {
        var anonymous = StrictJws.ExportPublicJwk("x", _device);
        // The key id becomes the JWK thumbprint of the exported key; the license is issued for
        // that id and the ticket is signed under it.
        _deviceJwk = anonymous with { KeyId = Es256JwkThumbprints.Compute(anonymous) };
    }

    private WorkerExecutionAuthorizationRequest Request(long ageSeconds = 0, string context = "", int pid = 42)
    {
        var now = DateTimeOffset.UtcNow;
        var (license, assertion) = _issuer.Issue(_deviceJwk.KeyId, now);
        // Backdating iat moves the whole window, because nbf is iat - 5 and exp is iat + 120. With
        // ageSeconds 400 the ticket expired 280 seconds ago.
        var iat = now.ToUnixTimeSeconds() - ageSeconds;
        var ticket = ExecutionTickets.Issue(new ExecutionTicketClaims
        {
            LicenseId = "L1", DeviceId = "D1", TaskRunId = "run", AttemptId = "att", Engine = "Excel", Features = ["excel"],
            ContextSha256 = Context, WorkerPid = 42, WorkerStartTicks = 7, IssuedAt = iat, NotBefore = iat - 5, ExpiresAt = iat + 120,
            Jti = StrictJws.EncodeBase64Url(RandomNumberGenerator.GetBytes(32)), ProtocolVersion = 2
        }, _deviceJwk.KeyId, _device);
        // Request fields mirror the ticket, which always says pid 42 and start ticks 7, except
        // ContextSha256 and WorkerPid, which take the overrides. An empty context argument means
        // the shared Context.
        return new WorkerExecutionAuthorizationRequest
        {
            LicenseJws = license, ValidationAssertionJws = assertion, ExecutionTicketJws = ticket, DevicePublicJwk = _deviceJwk,
            TaskRunId = "run", AttemptId = "att", Engine = "Excel", RequiredFeature = "excel",
            ContextSha256 = context == "" ? Context : context, WorkerPid = pid, WorkerStartTicks = 7, ProtocolVersion = 2
        };
    }

    private void Verify(WorkerExecutionAuthorizationRequest request, IExecutionTicketReplayStore replay) =>
        WorkerExecutionAuthorization.VerifyAndClaim(request, _issuer.Keys, LicenseTestIssuer.Issuer, LicenseProductConstants.Audience, replay);

    [Fact]
    public void WellFormedTicketIsAcceptedOnceThenRefusedAsReplay()
    {
        var request = Request();
        var replay = new MemoryExecutionTicketReplayStore();

        // The same store sees the same ticket twice: the first call claims it and the second is
        // refused as TicketReplayDetected.
        Verify(request, replay);

        Assert.Equal(LicenseDenialReason.TicketReplayDetected,
            Assert.Throws<LicenseExecutionDeniedException>(() => Verify(request, replay)).Reason);
    }

    [Theory]
    [InlineData("context")]
    [InlineData("process")]
    [InlineData("expired")]
    public void TicketBoundElsewhereOrExpiredIsRefused(string fault)
    {
        var request = Request(
            ageSeconds: fault == "expired" ? 400 : 0,
            context: fault == "context" ? new string('d', 64) : "",
            pid: fault == "process" ? 43 : 42);

        var denied = Assert.Throws<LicenseExecutionDeniedException>(() => Verify(request, new MemoryExecutionTicketReplayStore()));

        Assert.Equal(LicenseDenialReason.TicketInvalid, denied.Reason);
    }

    [Fact]
    public void TicketFromADeviceTheLicenseIsNotBoundToIsRefused()
    {
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var anonymous = StrictJws.ExportPublicJwk("x", stranger);
        // The stranger's key reuses the bound key id, so only the key material differs from what
        // the license is bound to.
        var request = Request() with { DevicePublicJwk = anonymous with { KeyId = _deviceJwk.KeyId } };

        var denied = Assert.Throws<LicenseExecutionDeniedException>(() => Verify(request, new MemoryExecutionTicketReplayStore()));

        Assert.Equal(LicenseDenialReason.DeviceMismatch, denied.Reason);
    }

    public void Dispose()
    {
        _issuer.Dispose();
        _device.Dispose();
    }
}
