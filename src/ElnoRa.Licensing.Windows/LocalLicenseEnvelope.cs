/*
 * Immutable records for licensing data: the stored envelope, the public key file, the status
 * details and the online validation snapshot. The envelope pairs the license and validation
 * assertion JWS strings with a device key ID, trusted time state and entitlement revision. The
 * snapshot carries the license JWS with its license, device and validation IDs and a maximum
 * trusted time.
 */
using ElnoRa.Licensing;

namespace ElnoRa.Licensing.Windows;

public sealed record LocalLicenseEnvelope
{
    public required string LicenseJws { get; init; }
    public required string ValidationAssertionJws { get; init; }
    public required string DeviceKeyId { get; init; }
    public required TrustedTimeState TrustedTime { get; init; }
    public required long EntitlementRevision { get; init; }
}

public sealed record LicensePublicKeyFile
{
    public required int SchemaVersion { get; init; }
    public required Es256PublicJwk[] Keys { get; init; }
}

public sealed record LocalLicenseStatusDetails
{
    public required LicensePolicyDecision Decision { get; init; }
    /// <summary>
    /// Edition and DeviceId default to empty strings rather than null.
    /// </summary>
    public string Edition { get; init; } = "";
    public string DeviceId { get; init; } = "";
    /// <summary>
    /// Both timestamps stay null unless the creator sets them.
    /// </summary>
    public DateTimeOffset? LastSuccessfulValidationUtc { get; init; }
    public DateTimeOffset? NextValidationAtUtc { get; init; }
}

public sealed record OnlineLicenseSnapshot
{
    public required string LicenseJws { get; init; }
    public required string LicenseId { get; init; }
    public required string DeviceId { get; init; }
    public required string LastValidationId { get; init; }
    public required DateTimeOffset MaximumTrustedUtc { get; init; }
}
