/*
 * Runs InstallerService end to end through ClientHarness: install, damage and repair, uninstall,
 * refused installs, publisher pinning, update checks and diagnostic export. Each test creates and
 * disposes its own harness, so registry state, host state and folders are never shared.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BrisaLia.Client.Application;
using BrisaLia.Client.Domain;

namespace BrisaLia.Tests.Client;

public sealed class InstallerJobTests
{
    [Fact]
    public void Install_repair_and_uninstall_keep_status_true()
    {
        using var client = new ClientHarness();
        var result = client.Installer.Install(client.Package("1.0.0"));
        Assert.True(result.Succeeded, result.Details);
        var status = client.Installer.GetStatus();
        Assert.Equal((InstallationHealth.Healthy, "1.0.0"), (status.Health, status.InstalledVersion));

        // Overwriting one installed DLL changes its hash, so status drops to Damaged until Repair
        // puts the packaged copy back.
        File.WriteAllText(Path.Combine(client.Paths.VersionDirectory("1.0.0"), "x64", "Addin.dll"), "changed");
        Assert.Equal(InstallationHealth.Damaged, client.Installer.GetStatus().Health);
        Assert.True(client.Installer.Repair().Succeeded);
        Assert.Equal(InstallationHealth.Healthy, client.Installer.GetStatus().Health);

        Assert.True(client.Installer.Uninstall().Succeeded);
        Assert.Equal(InstallationHealth.NotInstalled, client.Installer.GetStatus().Health);
        // Uninstall removes the product folder and clears the registration.
        Assert.False(Directory.Exists(client.Paths.ProductDirectory));
        Assert.Null(client.Registry.Registered);
    }

    [Theory]
    [InlineData("downgrade", "DOWNGRADE_REJECTED")]
    [InlineData("tampered", "PACKAGE_HASH_MISMATCH")]
    [InlineData("excel-running", "HOST_PROCESS_RUNNING")]
    [InlineData("unpinned-v3", "PACKAGE_SIGNATURE_INVALID")]
    [InlineData("version-folder-taken", "INSTALL_DIRECTORY_NOT_WRITABLE")]
    public void Install_refuses(string situation, string code)
    {
        using var client = new ClientHarness();
        var package = client.Package("1.0.0");
        switch (situation)
        {
            // Installing 1.1.0 first makes the 1.0.0 package older.
            case "downgrade": Assert.True(client.Installer.Install(client.Package("1.1.0")).Succeeded); break;
            // One byte appended after hashing makes the backend's hash differ from the manifest.
            case "tampered": File.AppendAllText(Path.Combine(package, "backend", "Addin.xlam"), "!"); break;
            case "excel-running": client.Host.ExcelRunning = true; break;
            // Pre-creating the folder that 1.1.0 would use makes the upgrade meet an existing
            // directory.
            case "version-folder-taken":
                Assert.True(client.Installer.Install(package).Succeeded);
                package = client.Package("1.1.0");
                Directory.CreateDirectory(client.Paths.VersionDirectory("1.1.0"));
                break;
            case "unpinned-v3":
                // The harness pins no key, so a schema 3 signature from any key is rejected.
                using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256)) package = client.Package("1.0.0", 3, key);
                break;
        }
        var result = client.Installer.Install(package);
        Assert.Equal((false, code), (result.Succeeded, result.Code));
        var status = client.Installer.GetStatus();
        // A refusal leaves the installed version unchanged: null when nothing was installed
        // before.
        Assert.Equal(situation switch { "downgrade" => "1.1.0", "version-folder-taken" => "1.0.0", _ => null }, status.InstalledVersion);
        Assert.NotEqual(InstallationHealth.Damaged, status.Health);
    }

    [Theory]
    [InlineData("publisher", true)]
    [InlineData("other-key", false)]
    [InlineData("unsigned-v2", false)]
    public void Pinned_product_installs_only_packages_signed_by_its_publisher(string signer, bool accepted)
    {
        using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var client = new ClientHarness(ClientHarness.Trust(publisher));
        // The pinned publisher's key, a different key, and an unsigned schema 2 package.
        var package = signer == "unsigned-v2" ? client.Package("1.0.0") : client.Package("1.0.0", 3, signer == "publisher" ? publisher : other);
        var result = client.Installer.Install(package);
        Assert.Equal(accepted ? "SUCCESS" : "PACKAGE_SIGNATURE_INVALID", result.Code);
    }

    [Fact]
    public void Check_for_updates_reports_not_configured()
    {
        using var client = new ClientHarness();
        Assert.True(client.Installer.Install(client.Package("1.0.0")).Succeeded);
        // A package built without update settings leads to UPDATE_NOT_CONFIGURED.
        var result = client.Installer.CheckForUpdates();
        Assert.Equal(("UPDATE_NOT_CONFIGURED", ExitCodes.UpdateUnavailable), (result.Code, result.ExitCode));
    }

    [Fact]
    public void Check_for_updates_reports_the_newest_signed_release()
    {
        using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // With 1.2.0 installed, 1.10.0 must win: as version numbers 10 > 2, although "1.10" sorts
        // before "1.2" as text. 0.9.0 is older, and 1.2.0-beta.1 is a prerelease of the installed
        // version.
        var catalog = UpdateCatalogSignatures.Sign(new UpdateCatalogClaims
        {
            FormatVersion = 1, ProductId = ClientHarness.ProductId, Channel = "stable", IssuedAt = now, ExpiresAt = now + 3600,
            Releases = new[] { "0.9.0", "1.10.0", "1.2.0-beta.1" }.Select(v => new UpdateCatalogRelease
                { Version = v, PackageUri = $"https://updates.example/{v}.zip", PackageSha256 = new string('a', 64), PackageSize = 10 }).ToArray(),
        }, "test-key", publisher);
        using var client = new ClientHarness(ClientHarness.Trust(publisher), new FixedCatalog(catalog));
        // updates: true puts a catalog_url in the manifest; FixedCatalog returns the signed token
        // for any URI.
        Assert.True(client.Installer.Install(client.Package("1.2.0", 3, publisher, updates: true)).Succeeded);
        var result = client.Installer.CheckForUpdates();
        Assert.Equal(("UPDATE_AVAILABLE", "Signed release 1.10.0 is available."), (result.Code, result.Message));
    }

    [Fact]
    public void Diagnostic_export_is_written_redacted()
    {
        using var client = new ClientHarness();
        Assert.True(client.Installer.Install(client.Package("1.0.0")).Succeeded);
        var path = client.Diagnostics.Export(Path.Combine(client.Root, "diagnostic.json"));
        using var report = JsonDocument.Parse(File.ReadAllText(path));
        // TestHost places Excel under the user profile, so the exported path starts with the
        // %USERPROFILE% placeholder.
        Assert.Equal("<redacted>", report.RootElement.GetProperty("user_name").GetString());
        Assert.StartsWith("%USERPROFILE%", report.RootElement.GetProperty("hosts").GetProperty("excel").GetProperty("executable_path").GetString());
        Assert.Equal("1.0.0", report.RootElement.GetProperty("installed_version").GetString());
    }

    private sealed class FixedCatalog(string token) : IUpdateCatalogTransport
    {
        public string Download(Uri uri) => token;
    }
}
