/*
 * Builds a diagnostic report from the installer's current status and writes it as JSON, masking
 * user-specific folder paths along the way. LogRedactor replaces the local application data folder
 * and the user profile folder with environment-variable placeholders. DiagnosticService applies it
 * to the Excel executable path, both registered DLL paths and every problem message before
 * assembling the report.
 */
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Application;

public static class LogRedactor
{
    public static string Redact(string value)
    {
        var text = value;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Local application data is replaced first: when it lies inside the profile, replacing the
        // profile first would leave text that no longer matches it. Blank folder results are
        // skipped because String.Replace rejects an empty search string.
        if (!string.IsNullOrWhiteSpace(local))
            text = text.Replace(local, "%LOCALAPPDATA%", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(profile))
            text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        return text;
    }
}

public sealed class DiagnosticService
{
    private readonly InstallerService _installer;
    private readonly IFileSystem _files;
    private readonly ClientPaths _paths;

    public DiagnosticService(InstallerService installer, IFileSystem files, ClientPaths paths)
    {
        _installer = installer;
        _files = files;
        _paths = paths;
    }

    public DiagnosticReport CreateReport(string packageRoot = null)
    {
        var status = _installer.GetStatus(packageRoot);
        // The log location is written as a fixed placeholder path, not the real one; root
        // writability is probed live through IFileSystem.
        return new DiagnosticReport(1, DateTimeOffset.UtcNow, ClientIdentity.ClientVersion,
            status.ProductId, Environment.OSVersion.VersionString,
            Environment.Is64BitOperatingSystem ? "x64" : "x86", "<redacted>",
            _files.IsDirectoryWritable(_paths.Root),
            RedactHosts(status.Hosts), status.Dependencies, RedactRegistration(status.Registration),
            status.Health, status.InstalledVersion,
            status.Problems.Select(LogRedactor.Redact).ToArray(),
            "%LOCALAPPDATA%\\BrisaLia\\Logs");
    }

    public string Export(string outputPath, string packageRoot = null)
    {
        var path = Path.GetFullPath(outputPath);
        // The write goes through the file system's atomic write, and the caller gets back the
        // absolute path that was actually written.
        _files.WriteAllTextAtomic(path, JsonSupport.Serialize(CreateReport(packageRoot)));
        return path;
    }

    /// <summary>
    /// Null paths stay null because Redact would dereference them; with-expressions copy the
    /// records, leaving the installer's status objects unchanged.
    /// </summary>
    private static HostEnvironment RedactHosts(HostEnvironment hosts)
        => new(hosts.Excel with { ExecutablePath = hosts.Excel.ExecutablePath == null ? null : LogRedactor.Redact(hosts.Excel.ExecutablePath) });

    private static RegistrationStatus RedactRegistration(RegistrationStatus registration)
        => new(registration.X86 with { DllPath = registration.X86.DllPath == null ? null : LogRedactor.Redact(registration.X86.DllPath) },
               registration.X64 with { DllPath = registration.X64.DllPath == null ? null : LogRedactor.Redact(registration.X64.DllPath) });
}
