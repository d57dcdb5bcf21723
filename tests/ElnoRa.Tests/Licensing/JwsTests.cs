using System.Security.Cryptography;
using System.Text;
using ElnoRa.Licensing;

namespace ElnoRa.Tests.Licensing;

public sealed class JwsTests
{
    private sealed record Claims(string Sub, int N);

    [Fact]
    public void SignedTokenRoundTripsWithTypAndKid()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var jws = StrictJws.Sign(new Claims("a", 1), "T+jws", "k1", key);

        Assert.Equal(new Claims("a", 1), StrictJws.Verify<Claims>(jws, "T+jws", new Es256KeySet([StrictJws.ExportPublicJwk("k1", key)])));
        Assert.Equal("k1", StrictJws.ProtectedKeyId(jws));
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("typ")]
    [InlineData("kid")]
    [InlineData("oversize")]
    public void RefusesTamperedWrongTypUnknownKidAndOversize(string fault)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keys = new Es256KeySet([StrictJws.ExportPublicJwk("k1", key)]);
        var jws = StrictJws.Sign(new Claims("a", 1), "T+jws", fault == "kid" ? "k2" : "k1", key);
        if (fault == "tampered")
        {
            var parts = jws.Split('.');
            jws = parts[0] + "." + StrictJws.EncodeBase64Url(Encoding.UTF8.GetBytes("{\"Sub\":\"a\",\"N\":2}")) + "." + parts[2];
        }

        Assert.Throws<LicenseTokenException>(() => StrictJws.Verify<Claims>(
            jws, fault == "typ" ? "OTHER+jws" : "T+jws", keys, fault == "oversize" ? jws.Length - 1 : StrictJws.DefaultMaximumLength));
    }
}
