/*
 * Builds a throwaway BrisaLia client for tests: a temp root, client paths under it, and an
 * InstallerService and DiagnosticService wired to an in-memory registry and a fake host. Package
 * writes a package folder whose manifest and checksums hash the files it just wrote, optionally
 * with an ES256 signature. Trust pins the matching public key. Dispose deletes the whole root, so
 * every package and installed version a test made goes with it.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrisaLia.Client.Application;
using BrisaLia.Client.Domain;
using BrisaLia.Client.Infrastructure.Windows;

namespace BrisaLia.Tests.Client;

/// <summary>The services joined as ClientContext.Create joins them, with test-own registry and host probes in a temp folder.</summary>
public sealed class ClientHarness : IDisposable
{
    /// <summary>
    /// Used in the manifest, the config ini, the trust policy and the signature claims, so all of
    /// them agree.
    /// </summary>
    public const string ProductId = "test-addin";

    /// <summary>
    /// With no trust policy no key is pinned. Host serves as both host probe and dependency probe.
    /// </summary>
    public ClientHarness(PackageTrustPolicy? trust = null, IUpdateCatalogTransport? catalog = null)
    {
        // A new "brisalia-" folder per harness, so tests share no files.
        Root = Directory.CreateTempSubdirectory("brisalia-").FullName;
        var files = new PhysicalFileSystem();
        Paths = new ClientPaths(Path.Combine(Root, "home"), ProductId);
        // Registry and Host are already set here, because property initializers run before the
        // constructor body.
        Installer = new InstallerService(files, Registry, Host, Host, new NoLicenseService(), new SignedUpdateService(catalog, trust),
            new FileOperationLogger(Paths.LogsDirectory), Paths, Path.Combine(Root, "BrisaLiaClient.exe"), trust);
        Diagnostics = new DiagnosticService(Installer, files, Paths);
    }

    public string Root { get; }
    public ClientPaths Paths { get; }
    public MemoryRegistry Registry { get; } = new();
    public TestHost Host { get; } = new();
    public InstallerService Installer { get; }
    public DiagnosticService Diagnostics { get; }

    /// <summary>Lays out product-manifest.json, checksums.json, the four runtime components and, for v3, package-signature.jws.</summary>
    public string Package(string version, int schema = 2, ECDsa? signer = null, bool updates = false)
    {
        // A GUID folder per call, so several versions can coexist in one harness.
        var dir = Path.Combine(Root, "pkg-" + Guid.NewGuid().ToString("N"));
        // Each component's content includes the version, so files of different versions hash
        // differently.
        var components = new (string Id, string Path, string Arch, string Content)[]
        {
            ("addin-x86", "x86/Addin.dll", "x86", "x86 " + version),
            ("addin-x64", "x64/Addin.dll", "x64", "x64 " + version),
            ("backend", "backend/Addin.xlam", "any", "xlam " + version),
            ("config", "backend/BrisaLia.ini", "any", $"[BrisaLia]\nBackendFile=Addin.xlam\nEntryMacro=Addin.Start\nProductId={ProductId}\n"),
        };
        foreach (var c in components)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, c.Path))!);
            File.WriteAllText(Path.Combine(dir, c.Path), c.Content);
        }
        // Lower-case hex SHA-256 of the bytes as written; editing a file afterwards breaks the
        // match.
        string Sha(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, path))));
        // Schema 3 adds the security block naming the signature file and key id; catalog_url is
        // set only when updates is true.
        var manifest = JsonSerializer.Serialize(new
        {
            schema_version = schema,
            product = new { id = ProductId, display_name = "Test Add-in", version, publisher = "Test Publisher" },
            client = new { minimum_version = "0.5.0", channel = "stable" },
            com_addin = new { progid = "BrisaLia.TestAddin", clsid = "{6A1F3C52-9D0B-4E61-8F3A-2B7C5D9E0A14}", friendly_name = "Test", description = "Test add-in", load_behavior = 3 },
            runtime = new { x86_component_id = "addin-x86", x64_component_id = "addin-x64", backend_component_id = "backend", config_component_id = "config" },
            components = components.Select(c => new { id = c.Id, path = c.Path, architecture = c.Arch, sha256 = Sha(c.Path) }),
            dependencies = Array.Empty<object>(),
            license = new { required = false, provider = "none" },
            update = new { enabled = updates, channel = "stable", catalog_url = updates ? "https://updates.example/catalog.jws" : null },
            security = schema == 3 ? new { format_version = 3, signature_algorithm = "ES256", signature_file = "package-signature.jws", publisher_key_id = "test-key" } : null,
        });
        // Repeats each component's hash and adds its size.
        var checksums = JsonSerializer.Serialize(new
        {
            schema_version = 1,
            files = components.Select(c => new { path = c.Path, sha256 = Sha(c.Path), size = new FileInfo(Path.Combine(dir, c.Path)).Length }),
        });
        File.WriteAllText(Path.Combine(dir, "product-manifest.json"), manifest);
        File.WriteAllText(Path.Combine(dir, "checksums.json"), checksums);
        // A signature is written whenever a signer is given, whatever the schema; its claims hash
        // the exact manifest and checksums text.
        if (signer is not null)
            File.WriteAllText(Path.Combine(dir, "package-signature.jws"), Jws(signer, new
            {
                format_version = 3, product_id = ProductId, product_version = version, issued_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                manifest_sha256 = PackageSignatures.Sha256Hex(manifest), checksums_sha256 = PackageSignatures.Sha256Hex(checksums),
            }));
        return dir;
    }

    /// <summary>
    /// Exports only the public P-256 point as base64url X and Y under key id "test-key", the same
    /// kid that Jws puts in its header.
    /// </summary>
    public static PackageTrustPolicy Trust(ECDsa key)
    {
        var q = key.ExportParameters(false).Q;
        var pinned = new PackagePublicKey { KeyId = "test-key", Curve = "P-256", X = Base64Url.EncodeToString(q.X), Y = Base64Url.EncodeToString(q.Y) };
        return new PackageTrustPolicy { ProductId = ProductId, Keys = new Dictionary<string, PackagePublicKey> { ["test-key"] = pinned } };
    }

    /// <summary>
    /// Compact JWS: base64url header and claims joined by '.', then an ECDSA signature over that
    /// ASCII text. SignData returns the fixed-size r‖s form that ES256 expects.
    /// </summary>
    private static string Jws(ECDsa key, object claims)
    {
        var input = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", kid = "test-key", typ = PackageSignatures.TokenType }))
            + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        return input + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Recursive delete of the temp root, including any installed versions under home.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>HKCU stand-in: remembers the last registration; a view is complete when it points at the expected DLL.</summary>
public sealed class MemoryRegistry : IRegistryManager
{
    /// <summary>
    /// Holds the registration at capture time, so Restore can roll back to it.
    /// </summary>
    private sealed record Snapshot(RegistrationRequest? Registered) : IRegistrySnapshot;

    public RegistrationRequest? Registered { get; private set; }
    /// <summary>
    /// An empty result: no conflict is ever reported.
    /// </summary>
    public string FindConflict(RegistrationRequest request) => "";
    public IRegistrySnapshot Capture(ProductManifest manifest) => new Snapshot(Registered);
    public void Register(RegistrationRequest request) => Registered = request;
    public void Restore(ProductManifest manifest, IRegistrySnapshot snapshot) => Registered = ((Snapshot)snapshot).Registered;
    /// <summary>
    /// Clears the registration whatever request is passed.
    /// </summary>
    public void UnregisterOwned(RegistrationRequest request) => Registered = null;

    /// <summary>
    /// The 32-bit view is compared with the x86 DLL and the 64-bit view with the x64 DLL.
    /// </summary>
    public RegistrationStatus Inspect(ProductManifest manifest, string expectedX86Dll, string expectedX64Dll)
        => new(View("Registry32", Registered?.X86DllPath, expectedX86Dll), View("Registry64", Registered?.X64DllPath, expectedX64Dll));

    private static RegistrationViewStatus View(string view, string? actual, string? expected)
    {
        // Needs exact string equality; with nothing registered the view never matches, and every
        // flag takes the same value.
        var matches = actual is not null && actual == expected;
        return new(view, matches, matches, matches, actual!, matches);
    }
}

/// <summary>Excel installed under the user profile; running when the test says so. Every dependency is available.</summary>
public sealed class TestHost : IHostEnvironmentProbe, IDependencyProbe
{
    public bool ExcelRunning { get; set; }

    /// <summary>
    /// Excel sits under the user profile; while ExcelRunning is set, one process id, 4242, is
    /// reported.
    /// </summary>
    public HostEnvironment Inspect() => new(new HostInstallation("Microsoft Excel",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Office", "EXCEL.EXE"), "16.0", "x64",
        ExcelRunning, ExcelRunning ? [4242] : []));

    /// <summary>
    /// Every dependency is reported present, so dependency checks never block an install.
    /// </summary>
    public IReadOnlyList<DependencyStatus> Inspect(IReadOnlyList<DependencySpec> dependencies)
        => dependencies.Select(item => new DependencyStatus(item.Id, item.DisplayName, item.Required, true, "present")).ToArray();
}
