using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Installs plugins into the ElnoRa managed plugin folder (<c>Plugins\{id}\{version}</c>) from a
/// <c>.ofplugin</c> package (a ZIP with <c>plugin.json</c> at its root), from a folder, or from a local EXE,
/// and keeps the <c>plugins</c> table in step: validation re-checks the manifest, the entry point and the
/// content hashes recorded at install time.
/// </summary>
public sealed class PluginPackageService
{
    private const string ManifestFileName = "plugin.json";
    /// <summary>
    /// 512 MiB is 536,870,912 bytes. The limit applies to the package file on disk.
    /// </summary>
    private const long MaximumPackageBytes = 512L * 1024 * 1024;

    private readonly ElnoRaPaths _paths;
    private readonly ElnoRaRepository _repository;

    public PluginPackageService(ElnoRaPaths paths, ElnoRaRepository repository)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public PluginManifest InspectPackage(string packagePath)
    {
        var staging = Extract(packagePath);
        try { return InspectDirectory(staging); }
        finally { DeleteDirectory(staging); }
    }

    public PluginRecord InstallFromPackage(string packagePath, PluginSourceType sourceType)
    {
        var staging = Extract(packagePath);
        try { return InstallFromDirectory(staging, sourceType); }
        finally { DeleteDirectory(staging); }
    }

    public PluginManifest InspectDirectory(string directory)
    {
        var root = Path.GetFullPath(directory);
        var manifestPath = Path.Combine(root, ManifestFileName);
        if (!File.Exists(manifestPath))
            throw new InvalidDataException($"OF-PLUGIN-PKG-002: The plugin has no {ManifestFileName} at its root.");
        var manifest = ElnoRaJson.Deserialize<PluginManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
        // The manifest is checked against the folder it sits in and the running ElnoRa version. A
        // plugin with no capabilities is accepted here.
        var issues = PluginManifestRules.ValidateManifest(manifest, root, ElnoRaVersion.Current, allowNoCapabilities: true);
        if (issues.Count > 0)
            throw new InvalidDataException("OF-PLUGIN-PKG-003: " + string.Join(" ", issues.Select(item => item.Message)));
        return manifest;
    }

    public PluginRecord InstallFromDirectory(string directory, PluginSourceType sourceType)
    {
        var source = Path.GetFullPath(directory);
        var manifest = InspectDirectory(source);
        var target = InstallDirectory(manifest);
        // Install is refused if either the database record or the target folder already exists. A
        // leftover folder with no record still blocks the install.
        if (_repository.GetPlugin(manifest.Id, manifest.Version) is not null || Directory.Exists(target))
            throw new InvalidOperationException($"OF-PLUGIN-PKG-005: {manifest.Id} v{manifest.Version} is already installed; uninstall it first.");
        try
        {
            // The hashes are taken from the installed copy, not from the source, so later
            // validation compares like with like.
            CopyDirectory(source, target);
            var now = DateTimeOffset.UtcNow;
            _repository.SavePlugin(new PluginRecord
            {
                Id = manifest.Id,
                Version = manifest.Version,
                Name = manifest.Name,
                Publisher = manifest.Publisher,
                Category = manifest.Category,
                InstallPath = target,
                ManifestHash = ManifestHash(target),
                ContentHash = ContentHash(target),
                SourceType = sourceType,
                IsEnabled = true,
                ValidationStatus = PluginValidationStatus.Valid,
                InstalledAtUtc = now,
                UpdatedAtUtc = now,
                Manifest = manifest
            });
        }
        catch
        {
            // On any failure the partly copied target is removed, so a failed install leaves no
            // managed folder behind.
            DeleteDirectory(target);
            throw;
        }
        // The record is saved as Valid and then re-checked straight away, so the caller receives
        // the re-validated record.
        return ValidateInstalled(manifest.Id, manifest.Version);
    }

    public PluginRecord CreateFromExecutable(string executablePath, PluginManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var executable = Path.GetFullPath(executablePath);
        if (!File.Exists(executable))
            throw new FileNotFoundException("The local program does not exist.", executable);
        var staging = Path.Combine(_paths.PluginStagingDirectory, Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            File.Copy(executable, Path.Combine(staging, Path.GetFileName(executable)));
            File.WriteAllText(Path.Combine(staging, ManifestFileName),
                ElnoRaJson.Serialize(manifest with { EntryPoint = Path.GetFileName(executable) }), new UTF8Encoding(false));
            return InstallFromDirectory(staging, PluginSourceType.LocalUnsigned);
        }
        finally { DeleteDirectory(staging); }
    }

    /// <summary>Re-checks an installed plugin and records the outcome: Valid, or Invalid with the reason.</summary>
    public PluginRecord ValidateInstalled(string id, string version)
    {
        var plugin = _repository.GetPlugin(id, version)
            ?? throw new InvalidOperationException($"OF-PLUGIN-002: Plugin {id} v{version} is not installed.");
        string message;
        try
        {
            var manifest = InspectDirectory(plugin.InstallPath);
            // Checks run in order and the first failure is recorded. An empty message means Valid.
            // The id is compared case-insensitively and the version ordinally.
            message = !manifest.Id.Equals(plugin.Id, StringComparison.OrdinalIgnoreCase) || manifest.Version != plugin.Version
                ? "The installed manifest no longer matches the registered plugin id or version."
                : !ManifestHash(plugin.InstallPath).Equals(plugin.ManifestHash, StringComparison.OrdinalIgnoreCase)
                    ? "The plugin manifest was changed after installation."
                    : !ContentHash(plugin.InstallPath).Equals(plugin.ContentHash, StringComparison.OrdinalIgnoreCase)
                        ? "The plugin files were changed after installation (content hash mismatch)."
                        : "";
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            message = SecretRedactor.Redact(exception.Message);
        }
        var updated = plugin with
        {
            ValidationStatus = message.Length == 0 ? PluginValidationStatus.Valid : PluginValidationStatus.Invalid,
            ValidationMessage = message,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        _repository.SavePlugin(updated);
        return updated;
    }

    public void SetEnabled(PluginRecord plugin, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        var current = _repository.GetPlugin(plugin.Id, plugin.Version)
            ?? throw new InvalidOperationException($"OF-PLUGIN-002: Plugin {plugin.Id} v{plugin.Version} is not installed.");
        _repository.SavePlugin(current with { IsEnabled = enabled, UpdatedAtUtc = DateTimeOffset.UtcNow });
    }

    /// <summary>Deletes the managed plugin folder and its record; refused while enabled tasks or active runs use it.</summary>
    public void Uninstall(PluginRecord plugin)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        // A task with a blank PluginVersion counts as using every version of the plugin.
        var tasks = _repository.ListTasks().Where(task => task.Enabled && task.TaskKind == AutomationTaskKind.ExecutablePlugin
            && task.PluginId.Equals(plugin.Id, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(task.PluginVersion) || task.PluginVersion == plugin.Version)).ToArray();
        if (tasks.Length > 0)
            throw new InvalidOperationException("OF-PLUGIN-PKG-006: Enabled tasks still use this plugin: "
                + string.Join(", ", tasks.Select(task => task.Name)) + ". Disable or change them first.");
        if (_repository.ListActiveRuns().Any(run => _repository.GetSnapshot(run.Id).ResolvedPlugin is { } used
                && used.Id.Equals(plugin.Id, StringComparison.OrdinalIgnoreCase) && used.Version == plugin.Version))
            throw new InvalidOperationException("OF-PLUGIN-PKG-007: A run of this plugin is still active; wait until it finishes.");
        var directory = Path.GetFullPath(plugin.InstallPath);
        // The stored path is confined to the plugins folder before the recursive delete.
        if (!IsInside(Path.GetFullPath(_paths.PluginsDirectory), directory))
            throw new InvalidOperationException("OF-PLUGIN-PKG-008: The plugin folder is outside the ElnoRa managed plugin folder.");
        // The folder is deleted before the record. If the delete throws, the record remains and
        // the uninstall can be retried.
        DeleteDirectory(directory);
        _repository.DeletePlugin(plugin.Id, plugin.Version);
    }

    private string Extract(string packagePath)
    {
        var package = new FileInfo(Path.GetFullPath(packagePath));
        if (!package.Exists) throw new FileNotFoundException("The plugin package does not exist.", package.FullName);
        // Only the package file size is limited here; entry sizes are not checked.
        if (package.Length > MaximumPackageBytes) throw new InvalidDataException("OF-PLUGIN-PKG-001: The plugin package is larger than 512 MiB.");
        var staging = Path.Combine(_paths.PluginStagingDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using var archive = ZipFile.OpenRead(package.FullName);
            foreach (var entry in archive.Entries)
            {
                // Entries with rooted names, or names that resolve outside staging (for example
                // "../x"), are rejected before anything is written.
                var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                if (Path.IsPathRooted(entry.FullName) || !IsInside(staging, target))
                    throw new InvalidDataException($"OF-PLUGIN-PKG-001: The package entry \"{entry.FullName}\" escapes the plugin folder.");
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // overwrite: false makes a duplicate entry name throw, and the whole staging
                // folder is then removed.
                entry.ExtractToFile(target, overwrite: false);
            }
            return staging;
        }
        catch
        {
            DeleteDirectory(staging);
            throw;
        }
    }

    private string InstallDirectory(PluginManifest manifest)
    {
        var root = Path.GetFullPath(_paths.PluginsDirectory);
        var target = Path.GetFullPath(Path.Combine(root, manifest.Id, manifest.Version));
        // Id and version must each be a single path segment. An id of "a/b" resolves to a parent
        // folder named "b", and a version of ".." climbs out of the id folder; both fail the name
        // checks.
        if (manifest.Id.Length == 0 || manifest.Version.Length == 0 || !IsInside(root, target)
            || Path.GetFileName(target) != manifest.Version || Path.GetFileName(Path.GetDirectoryName(target)) != manifest.Id)
            throw new InvalidDataException("OF-PLUGIN-PKG-001: The plugin id or version cannot name a folder inside the managed plugin folder.");
        return target;
    }

    private static string ManifestHash(string directory) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(directory, ManifestFileName))));

    /// <summary>SHA-256 over every file's relative path and SHA-256, in ordinal path order.</summary>
    private static string ContentHash(string directory)
    {
        var root = Path.GetFullPath(directory);
        // Paths use '/' and ordinal order, so the hash does not depend on enumeration order or
        // separator. plugin.json is included. An empty folder hashes the empty string.
        var lines = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(file => (Path: Path.GetRelativePath(root, file).Replace('\\', '/'), File: file))
            .OrderBy(item => item.Path, StringComparer.Ordinal)
            .Select(item =>
            {
                using var stream = File.OpenRead(item.File);
                // Each line is "relative/path\n" followed by the file's SHA-256 hex, for example
                // "bin/app.exe\n" then 64 hex digits.
                return item.Path + "\n" + Convert.ToHexString(SHA256.HashData(stream));
            });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)));
    }

    private static bool IsInside(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        // The root itself (".") does not count as inside.
        return relative != "." && !relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }

    private static void DeleteDirectory(string directory)
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
    }
}
