/*
 * Signs license and validation assertion tokens with a P-256 key created for each instance, and
 * exposes the public key as an ES256 key set under id srv so that Evaluate can check them. Issue
 * builds a license that started one day before now and an assertion issued at now that stays valid
 * offline for seven days. Time builds a trusted-time result from a state whose trusted instants
 * all equal maximumTrusted and an observation taken at now.
 */
using System.Security.Cryptography;
using ElnoRa.Licensing;

namespace ElnoRa.Tests.Licensing;

/// <summary>A license issuer whose key exists only inside the test run.</summary>
internal sealed class LicenseTestIssuer : IDisposable
{
    public const string Issuer = "https://issuer.test";
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public Es256KeySet Keys => new([StrictJws.ExportPublicJwk("srv", _key)]);

    public (string License, string Assertion) Issue(string deviceThumbprint, DateTimeOffset now, string type = "TRIAL",
        DateTimeOffset? expires = null, string product = "ElnoRaDesktop", string[]? features = null)
    {
        var license = new ServerLicenseClaims
        {
            Issuer = Issuer, Audience = LicenseProductConstants.Audience, Jti = "lic-jti", LicenseId = "L1", LicenseType = type,
            Product = product, Edition = "Standard", CustomerId = "C1", DeviceId = "D1",
            Confirmation = new ConfirmationClaim { JwkThumbprint = deviceThumbprint },
            IssuedAt = now.AddDays(-1).ToUnixTimeSeconds(), NotBefore = now.AddDays(-1).ToUnixTimeSeconds(),
            ExpiresAt = (expires ?? (type == "PERPETUAL" ? null : now.AddDays(60)))?.ToUnixTimeSeconds(),
            Features = features ?? ["excel"], MaxConcurrentTasks = 1, OfflineGraceDays = 7, LicenseVersion = 1,
            EntitlementRevision = 1, Status = "ACTIVE"
        };
        var assertion = new ValidationAssertionClaims
        {
            Issuer = Issuer, Audience = LicenseProductConstants.Audience, LicenseId = "L1", DeviceId = "D1", ValidationId = "V1",
            ServerTime = now.ToUnixTimeSeconds(), Status = "ACTIVE", OfflineValidUntil = now.AddDays(7).ToUnixTimeSeconds(),
            NextValidationAt = now.AddDays(1).ToUnixTimeSeconds(), EntitlementRevision = 1,
            IssuedAt = now.ToUnixTimeSeconds(), ExpiresAt = now.AddDays(7).ToUnixTimeSeconds()
        };
        // Both tokens are signed with the same key and key id but carry different type headers.
        return (StrictJws.Sign(license, "OFD-LICENSE+jws", "srv", _key), StrictJws.Sign(assertion, "OFD-VALIDATION+jws", "srv", _key));
    }

    public static TrustedTimeResult Time(DateTimeOffset now, DateTimeOffset maximumTrusted) => TrustedTime.Evaluate(
        new TrustedTimeState { MaximumTrustedUtc = maximumTrusted, LastServerUtc = maximumTrusted, LastSuccessfulValidationUtc = maximumTrusted, StateSequence = 1 },
        new TrustedTimeObservation { SystemUtc = now, SessionMonotonicElapsed = TimeSpan.Zero });

    public void Dispose() => _key.Dispose();
}
