/*
 * Checks a SignedJob JWS used as a remote command and returns the job together with its verified
 * bindings. Verify deserializes and validates the payload through StrictJws and
 * SignedProtocolValidator. It then ties the signer key, issuer, tenant, Controller and device to
 * the expected values, parses the command ID, and checks the validity window against the trusted
 * clock. Every failure surfaces as a LicenseTokenException with a code.
 */
using System.Security.Cryptography;
using System.Text;
using ElnoRa.Core;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

/// <summary>Verified command material from a SignedJob remote command.</summary>
public sealed record VerifiedSignedJobCommand
{
    /// <summary>Verified SignedJob payload.</summary>
    public required SignedJobV1 Job { get; init; }
    public required Guid CommandId { get; init; }
    public required string TenantId { get; init; }
    public required string ControllerId { get; init; }
    public required string DeviceId { get; init; }
    public required string JobContentHash { get; init; }
    public required string CommandDigest { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
}

/// <summary>
/// Verifies SignedJob envelopes used as remote commands.
/// </summary>
public static class SignedJobCommandVerifier
{
    public const string TokenType = "OFD-SIGNED-JOB+jws";
    public const int MaximumSignedJobJwsLength = 349_528;
    /// <summary>
    /// These are the same ten-minute lifetime and thirty-second skew as the remote worker verifier,
    /// but here they apply to validity strings read with DateTimeOffset.Parse.
    /// </summary>
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ClockSkew = TimeSpan.FromSeconds(30);

    public static VerifiedSignedJobCommand Verify(
        string signedJobJws,
        Es256KeySet trustedKeys,
        string expectedControllerId,
        string expectedTenantId,
        string expectedDeviceId,
        DateTimeOffset trustedNowUtc)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        SignedJobV1 job;
        // Protocol exceptions from deserialization or validation keep their code but are rethrown
        // as LicenseTokenException, so callers handle one exception type from both verifiers.
        try
        {
            job = StrictJws.Verify<SignedJobV1>(
                signedJobJws, TokenType, trustedKeys, MaximumSignedJobJwsLength, SignedProtocolJson.Options);
            SignedProtocolValidator.Validate(job);
        }
        catch (SignedProtocolException ex)
        {
            throw Invalid(ex.Code, ex.Message);
        }
        // The key ID named inside the signed payload must equal the key ID read from the token's
        // protected header.
        if (!string.Equals(job.SignerKeyId, StrictJws.ProtectedKeyId(signedJobJws), StringComparison.Ordinal))
        {
            throw Invalid("JOB_SIGNATURE_INVALID", "SignedJob signer key binding is invalid.");
        }
        var remote = job.TransportExtension?.Remote;
        // A job without a remote transport extension is rejected with the same mismatch code as a
        // wrong tenant, Controller or device.
        if (remote is null
            || !string.Equals(job.IssuerId, expectedControllerId, StringComparison.Ordinal)
            || !string.Equals(remote.ControllerId, expectedControllerId, StringComparison.Ordinal)
            || !string.Equals(remote.TenantId, expectedTenantId, StringComparison.Ordinal)
            || !string.Equals(job.Target.DeviceId, expectedDeviceId, StringComparison.Ordinal))
        {
            throw Invalid("JOB_DEVICE_MISMATCH", "SignedJob tenant, controller, or device binding is invalid.");
        }
        if (!Guid.TryParseExact(remote.CommandId, "D", out Guid commandId) || commandId == Guid.Empty)
        {
            throw Invalid("SIGNED_PROTOCOL_CONTRACT_INVALID", "SignedJob command identifier is invalid.");
        }
        DateTimeOffset issuedAt = DateTimeOffset.Parse(job.Validity.IssuedAt);
        DateTimeOffset notBefore = DateTimeOffset.Parse(job.Validity.NotBefore);
        DateTimeOffset expiresAt = DateTimeOffset.Parse(job.Validity.ExpiresAt);
        // Malformed windows get the contract code, while a well-formed job that is early or late
        // gets JOB_NOT_YET_VALID or JOB_EXPIRED. With now N, nbf N+31s is not yet valid and exp
        // equal to N is expired.
        if (notBefore < issuedAt - ClockSkew || expiresAt - issuedAt > MaximumLifetime || issuedAt > trustedNowUtc + ClockSkew)
        {
            throw Invalid("SIGNED_PROTOCOL_CONTRACT_INVALID", "SignedJob validity window is invalid.");
        }
        if (notBefore > trustedNowUtc + ClockSkew) throw Invalid("JOB_NOT_YET_VALID", "SignedJob is not yet valid.");
        if (expiresAt <= trustedNowUtc) throw Invalid("JOB_EXPIRED", "SignedJob is expired.");
        return new VerifiedSignedJobCommand
        {
            Job = job,
            CommandId = commandId,
            TenantId = remote.TenantId,
            ControllerId = remote.ControllerId,
            DeviceId = job.Target.DeviceId,
            JobContentHash = SignedProtocolDigests.ComputeJobContentHash(job),
            CommandDigest = StrictJws.EncodeBase64Url(SHA256.HashData(Encoding.UTF8.GetBytes(signedJobJws))),
            IssuedAtUtc = issuedAt,
            ExpiresAtUtc = expiresAt
        };
    }

    private static LicenseTokenException Invalid(string code, string message) => new(code, message);
}
