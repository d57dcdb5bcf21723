/*
 * Immutable record of a task publisher's signing key, with its trust state, when it was trusted
 * and, if set, when it was revoked; the curve defaults to P-256.
 */
namespace ElnoRa.Core;

public sealed record SignedTaskPublisherRecordV1
{
    public string PublisherId { get; init; } = "";
    public string KeyId { get; init; } = "";
    public string PublicKeyThumbprint { get; init; } = "";
    public string Curve { get; init; } = "P-256";
    public string X { get; init; } = "";
    public string Y { get; init; } = "";
    public SignedTaskPublisherTrustState TrustState { get; init; }
    public DateTimeOffset TrustedAtUtc { get; init; }
    public DateTimeOffset? RevokedAtUtc { get; init; }
}
