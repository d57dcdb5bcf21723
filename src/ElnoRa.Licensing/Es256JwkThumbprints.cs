/*
 * Computes a device key's thumbprint: only a P-256 key with non-blank coordinates is accepted.
 * That key is written in a fixed canonical JSON form, hashed with SHA-256, and the digest is
 * encoded by StrictJws.EncodeBase64Url.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Licensing;

public static class Es256JwkThumbprints
{
    public static string Compute(Es256PublicJwk jwk)
    {
        // The curve match is ordinal, so "p-256" is rejected, and KeyId never enters the hash.
        if (!string.Equals(jwk.Curve, "P-256", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(jwk.X)
            || string.IsNullOrWhiteSpace(jwk.Y))
        {
            throw new LicenseTokenException("OF-LIC-JWK-001", "Device public key is not an accepted P-256 JWK.");
        }

        // RFC 7638 canonical JSON contains exactly these required members in lexicographic order.
        var canonical = $$"""{"crv":"P-256","kty":"EC","x":"{{jwk.X}}","y":"{{jwk.Y}}"}""";
        return StrictJws.EncodeBase64Url(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }
}
