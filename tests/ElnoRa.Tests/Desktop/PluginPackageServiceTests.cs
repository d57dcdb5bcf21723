/*
 * Drives PluginPackageService against a real ElnoRaPaths home and ElnoRaRepository under a temp
 * root. It covers installing from a zip package and from a folder, validating installed content by
 * hash, disabling and uninstalling. It also checks that a package entry escaping the plugin folder
 * and a manifest whose entry point file is absent are both refused without leaving a record. Each
 * test class instance gets its own root, which Dispose deletes.
 */
using System.IO.Compression;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Tests.Desktop;

/// <summary>The Plugins page's install, validate, enable/disable and uninstall path, on a store in a temp folder.</summary>
public sealed class PluginPackageServiceTests : IDisposable
{
    /// <summary>
    /// The GUID suffix keeps roots from separate test instances apart.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "elnora-plugin-tests-" + Guid.NewGuid().ToString("N"));
    private readonly ElnoRaPaths _paths;
    private readonly ElnoRaRepository _repository;
    private readonly PluginPackageService _service;

    public PluginPackageServiceTests()
    {
        // Folders are created and the repository initialized before the service is built on both.
        _paths = new ElnoRaPaths(Path.Combine(_root, "home"));
        _paths.EnsureCreated();
        _repository = new ElnoRaRepository(_paths);
        _repository.Initialize();
        _service = new PluginPackageService(_paths, _repository);
    }

    [Fact]
    public void PackageIsInstalledValidatedDisabledAndUninstalled()
    {
        // A manifest, the entry point file it names, and a nested file to check that subfolders
        // survive installation.
        var package = Package(("plugin.json", Manifest()), ("tool.exe", "MZ tool"), ("data/readme.txt", "help"));

        var installed = _service.InstallFromPackage(package, PluginSourceType.Custom);

        Assert.Equal(PluginValidationStatus.Valid, installed.ValidationStatus);
        // Installed files land under PluginsDirectory/id/version with the package's own subfolders
        // kept.
        Assert.True(File.Exists(Path.Combine(_paths.PluginsDirectory, "demo.tool", "1.0.0", "data", "readme.txt")));
        Assert.Equal(PluginValidationStatus.Valid, _service.ValidateInstalled("demo.tool", "1.0.0").ValidationStatus);
        _service.SetEnabled(installed, false);
        // SetEnabled is checked through a fresh repository read, not the in-memory record.
        Assert.False(_repository.GetPlugin("demo.tool", "1.0.0")!.IsEnabled);
        _service.Uninstall(installed);
        Assert.Null(_repository.GetPlugin("demo.tool", "1.0.0"));
        // Uninstall removes both the repository record and the install folder.
        Assert.False(Directory.Exists(installed.InstallPath));
    }

    [Fact]
    public void PackageEntryOutsideThePluginFolderIsRefused()
    {
        // "data/../../escape.txt" resolves two levels up from data, outside the plugin's folder.
        var package = Package(("plugin.json", Manifest()), ("tool.exe", "MZ tool"), ("data/../../escape.txt", "x"));

        Assert.Throws<InvalidDataException>(() => _service.InstallFromPackage(package, PluginSourceType.Custom));
        // A refused package leaves no repository record and no file beside the staging folder.
        Assert.Empty(_repository.ListPlugins());
        Assert.False(File.Exists(Path.Combine(_paths.PluginStagingDirectory, "escape.txt")));
    }

    [Fact]
    public void FileChangedAfterInstallFailsTheContentHash()
    {
        var installed = _service.InstallFromDirectory(Folder(("plugin.json", Manifest()), ("tool.exe", "MZ tool")), PluginSourceType.Custom);
        // Overwrites the entry point after install so its content no longer matches what was
        // recorded.
        File.WriteAllText(Path.Combine(installed.InstallPath, "tool.exe"), "MZ replaced");

        var validated = _service.ValidateInstalled(installed.Id, installed.Version);

        Assert.Equal(PluginValidationStatus.Invalid, validated.ValidationStatus);
        // The message names the content hash as the cause, not just the Invalid status.
        Assert.Contains("content hash", validated.ValidationMessage);
    }

    [Fact]
    public void ManifestWhoseEntryPointIsMissingIsRefused()
    {
        // The manifest names tool.exe, but the folder holds only plugin.json.
        var folder = Folder(("plugin.json", Manifest()));

        Assert.Throws<InvalidDataException>(() => _service.InstallFromDirectory(folder, PluginSourceType.Custom));
        Assert.Empty(_repository.ListPlugins());
    }

    public void Dispose()
    {
        _repository.Dispose();
        // The repository was built on paths under _root, so it is disposed before the whole tree
        // is deleted.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Minimal manifest; its Id and Version give the install folder names and the repository key
    /// used in the tests.
    /// </summary>
    private static string Manifest() => ElnoRaJson.Serialize(new PluginManifest
    {
        Id = "demo.tool",
        Name = "Demo tool",
        Version = "1.0.0",
        Publisher = "Tests",
        EntryPoint = "tool.exe",
        MinimumHostVersion = "1.0.0"
    });

    /// <summary>
    /// Writes each file under a new source folder, creating any subfolders its relative path needs,
    /// and returns that folder.
    /// </summary>
    private string Folder(params (string Path, string Text)[] files)
    {
        var folder = Path.Combine(_root, "source-" + Guid.NewGuid().ToString("N"));
        foreach (var (path, text) in files)
        {
            var file = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
        }
        return folder;
    }

    /// <summary>
    /// Writes a .ofplugin zip whose entry names are kept verbatim, so "../" segments reach the
    /// archive. `using var` closes the archive when the method returns, so the file is complete
    /// before the caller opens it.
    /// </summary>
    private string Package(params (string Path, string Text)[] entries)
    {
        Directory.CreateDirectory(_root);
        var package = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".ofplugin");
        using var archive = ZipFile.Open(package, ZipArchiveMode.Create);
        foreach (var (path, text) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(path).Open());
            writer.Write(text);
        }
        return package;
    }
}
