/*
 * Tests ApplicationIntegrity.VerifyInstallation in two ways. The test output directory, treated as
 * a development build with no integrity manifest, must return false rather than throw. A temporary
 * install holding a signed manifest for a dummy executable must be refused with a coded
 * ApplicationIntegrityException. The expected code depends on whether a pinned public key file
 * sits beside the manifest. Each case builds its own temp folder and deletes it afterwards.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Tests.LicensingWindows;

public sealed class ApplicationIntegrityTests
{
    [Fact]
    public void DevelopmentBuildWithoutIntegrityManifestStarts()
    {
        Assert.False(ApplicationIntegrity.VerifyInstallation(AppContext.BaseDirectory, "ElnoRa.TaskWorker.exe"));
    }

    [Theory]
    [InlineData(true, "OF-INTEGRITY-042")]
    [InlineData(false, "OF-INTEGRITY-031")]
    public void IntegrityManagedInstallationIsRefusedWithoutNativeCoreOrPinnedKeys(bool pinnedKeys, string code)
    {
        var root = Directory.CreateTempSubdirectory("elnora-integrity-").FullName;
        try
        {
            using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var exe = Path.Combine(root, "ElnoRa.TaskWorker.exe");
            File.WriteAllText(exe, "binary");
            // The manifest entry carries the uppercase hex SHA-256 of the bytes just written, so
            // it describes the executable exactly as it is on disk.
            var manifest = new { schemaVersion = 1, files = new[] { new { path = "ElnoRa.TaskWorker.exe", sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(exe))) } } };
            File.WriteAllText(Path.Combine(root, ApplicationIntegrity.ManifestFileName), StrictJws.Sign(manifest, "OFD-APP-INTEGRITY+jws", "pub", publisher));
            // With pinned keys, the publisher's public JWK is written under the same key id "pub"
            // that signed the manifest, and the case expects OF-INTEGRITY-042 instead of
            // OF-INTEGRITY-031.
            if (pinnedKeys)
                File.WriteAllText(Path.Combine(root, "license-public-keys.json"),
                    JsonSerializer.Serialize(new LicensePublicKeyFile { SchemaVersion = 1, Keys = [StrictJws.ExportPublicJwk("pub", publisher)] }));

            var refused = Assert.Throws<ApplicationIntegrityException>(() => ApplicationIntegrity.VerifyInstallation(root, "ElnoRa.TaskWorker.exe"));

            Assert.Equal(code, refused.Code);
        }
        finally
        {
            // Deletion sits in finally, so the temp install is removed even when the assertion
            // fails.
            Directory.Delete(root, recursive: true);
        }
    }
}
