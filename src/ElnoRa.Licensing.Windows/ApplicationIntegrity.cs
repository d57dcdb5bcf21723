using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Licensing.Windows;

/// <summary>
/// Start-up integrity check of ElnoRa's own executables. An installation made by the release carries
/// <c>app-integrity.jws</c> (signed by a key pinned in <c>license-public-keys.json</c>); its signature and every listed
/// file are verified by the native security core, which fails closed when it cannot run. A development build
/// (no <c>app-integrity.jws</c>) has nothing to verify against.
/// </summary>
public static class ApplicationIntegrity
{
    public const string ManifestFileName = "app-integrity.jws";
    private const int MaximumManifestLength = 1_048_576;

    public static void VerifyCurrentProcess(string exeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exeName);
        if (!VerifyInstallation(AppContext.BaseDirectory, exeName)) return;
        var processPath = Environment.ProcessPath;
        var expected = Path.Combine(Path.GetFullPath(AppContext.BaseDirectory), exeName);
        if (processPath is null || !string.Equals(Path.GetFullPath(processPath), expected, StringComparison.OrdinalIgnoreCase))
            throw new ApplicationIntegrityException("OF-INTEGRITY-034", $"The running process is not the integrity-covered {exeName}.");
    }

    /// <summary>Returns false for a development layout; verifies an integrity-managed one or throws.</summary>
    internal static bool VerifyInstallation(string applicationDirectory, string exeName)
    {
        var root = Path.GetFullPath(applicationDirectory);
        var manifestPath = Path.Combine(root, ManifestFileName);
        if (!File.Exists(manifestPath)) return false;

        string jws;
        Es256PublicJwk publisherKey;
        ApplicationIntegrityManifest manifest;
        try
        {
            if (new FileInfo(manifestPath).Length > MaximumManifestLength)
                throw new ApplicationIntegrityException("OF-INTEGRITY-030", "The integrity manifest is too large.");
            jws = File.ReadAllText(manifestPath).Trim();
            publisherKey = LicensePublicKeys.LoadRequired(Path.Combine(root, "license-public-keys.json"))
                .GetRequired(StrictJws.ProtectedKeyId(jws));
            manifest = JsonSerializer.Deserialize<ApplicationIntegrityManifest>(StrictJws.DecodeBase64Url(jws.Split('.')[1]),
                new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
                ?? throw new ApplicationIntegrityException("OF-INTEGRITY-031", "The integrity manifest is empty.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or LicenseTokenException or JsonException or FormatException)
        {
            throw new ApplicationIntegrityException("OF-INTEGRITY-031", "The integrity manifest or its pinned key cannot be read: " + ex.Message);
        }

        if (manifest.SchemaVersion != 1
            || manifest.Files is not { Length: > 0 }
            || manifest.Files.Any(file => string.IsNullOrWhiteSpace(file.Path) || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit))
            || manifest.Files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Length)
            throw new ApplicationIntegrityException("OF-INTEGRITY-032", "The integrity manifest is malformed.");
        if (!manifest.Files.Any(file => string.Equals(file.Path, exeName, StringComparison.OrdinalIgnoreCase)))
            throw new ApplicationIntegrityException("OF-INTEGRITY-033", $"The integrity manifest does not cover {exeName}.");

        NativeSecurityCore.VerifyIntegrity(root, jws, publisherKey, manifest.Files);
        return true;
    }

    private sealed record ApplicationIntegrityManifest
    {
        [JsonPropertyName("schemaVersion")] public required int SchemaVersion { get; init; }
        [JsonPropertyName("files")] public required ApplicationIntegrityFile[] Files { get; init; }
    }
}
