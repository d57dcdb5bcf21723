/*
 * Runs launch-time checks and folds them into one result that holds either a fatal code and
 * message or a list of warnings. The data directory is checked first with a write-and-delete
 * probe, and its failure ends the run. Next, the required files beside the executable are checked.
 * A missing file is fatal only in an integrity-managed layout; otherwise it becomes a warning.
 * Last, the current user's COM and Excel add-in registry entries are read through both the 32-bit
 * and 64-bit registry views and compared with the expected runtime DLL paths, and any mismatch
 * only adds warnings.
 */
using System.IO;
using Microsoft.Win32;
using ElnoRa.Infrastructure;

namespace ElnoRa.Desktop;

/// <summary>
/// Holds the values read from one registry view, with a blank string for a missing key or value and
/// null LoadBehavior when the value is absent or is not a DWORD.
/// </summary>
public sealed record LauncherRegistrationSnapshot(
    string ProgIdClsid,
    string ClassProgId,
    string InprocServer32,
    int? ExcelLoadBehavior,
    string Wow6432ProgIdClsid)
{
    /// <summary>
    /// All strings are blank and LoadBehavior is null, so this snapshot fails every check in
    /// ValidateRegistration.
    /// </summary>
    public static LauncherRegistrationSnapshot Empty { get; } = new(
        ProgIdClsid: "",
        ClassProgId: "",
        InprocServer32: "",
        ExcelLoadBehavior: null,
        Wow6432ProgIdClsid: "");
}

public static class LauncherPreflight
{
    public const string AddinProgId = "ElnoRa.Desktop.Connect";
    public const string AddinClassId = "{ED540DDD-A383-4A21-A8DB-8EAE1FB5B85F}";

    /// <summary>
    /// Each name is checked directly inside the application directory, not in subfolders.
    /// </summary>
    private static readonly string[] RequiredComponents =
    [
        "ElnoRa.Agent.exe",
        "ElnoRa.TaskWorker.exe",
        "ElnoRa.Security.Native.x64.dll",
        "license-public-keys.json",
        "license-runtime.json",
        "service-center-endpoints.json"
    ];

    /// <summary>
    /// Uses the running executable's base directory; callers of Evaluate can pass another directory
    /// and their own registry reader.
    /// </summary>
    public static LauncherPreflightResult Run(ElnoRaPaths paths, bool integrityManagedLayout)
        => Evaluate(new LauncherPreflightRequest(paths, AppContext.BaseDirectory, integrityManagedLayout));

    public static LauncherPreflightResult Evaluate(LauncherPreflightRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A data-directory failure is returned as is, so the file and registry checks are skipped.
        var dataResult = EnsureDataDirectory(request.Paths);
        if (!dataResult.Succeeded)
        {
            return dataResult;
        }

        var warnings = new List<string>();
        // Trailing separators are trimmed so that GetFileName below returns the last folder name
        // instead of an empty string, e.g. "C:\X\app\" becomes "C:\X\app" and yields "app".
        var applicationDirectory = Path.GetFullPath(request.ApplicationDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The layout counts as managed if the caller says so or if an app-integrity.jws file sits
        // in the directory.
        var managedLayout = request.IntegrityManagedLayout
            || File.Exists(Path.Combine(applicationDirectory, "app-integrity.jws"));
        var missingComponents = RequiredComponents
            .Where(component => !File.Exists(Path.Combine(applicationDirectory, component)))
            .ToArray();
        if (missingComponents.Length > 0)
        {
            var missing = string.Join(", ", missingComponents);
            if (managedLayout)
            {
                return Fatal(
                    "OF-LAUNCHER-COMPONENT-001",
                    $"Required ElnoRa components are missing: {missing}. Repair the installation and try again.");
            }

            warnings.Add($"Development layout is missing service components: {missing}.");
        }

        // When the executable lives in a folder named app, the runtime DLLs are expected in
        // sibling folders, e.g. C:\X\app gives C:\X\x86\BrisaLiaRuntime.x86.dll; a directory with
        // no parent is used as is.
        var applicationParent = Path.GetFileName(applicationDirectory).Equals("app", StringComparison.OrdinalIgnoreCase)
            ? Directory.GetParent(applicationDirectory)?.FullName ?? applicationDirectory
            : applicationDirectory;
        var expectedX86Dll = Path.Combine(applicationParent, "x86", "BrisaLiaRuntime.x86.dll");
        var expectedX64Dll = Path.Combine(applicationParent, "x64", "BrisaLiaRuntime.x64.dll");
        var readRegistration = request.ReadRegistration ?? ReadRegistration;
        // A read error from either view becomes a single warning naming the exception type;
        // exception types not listed here still propagate.
        try
        {
            warnings.AddRange(ValidateRegistration(
                readRegistration(RegistryView.Registry32),
                readRegistration(RegistryView.Registry64),
                expectedX86Dll,
                expectedX64Dll));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            warnings.Add($"ElnoRa could not read the current user's Excel add-in registration: {exception.GetType().Name}.");
        }

        return new LauncherPreflightResult(FatalCode: null, FatalMessage: null, Warnings: warnings);
    }

    public static IReadOnlyList<string> ValidateRegistration(
        LauncherRegistrationSnapshot x86,
        LauncherRegistrationSnapshot x64,
        string expectedX86Dll,
        string expectedX64Dll)
    {
        ArgumentNullException.ThrowIfNull(x86);
        ArgumentNullException.ThrowIfNull(x64);

        var warnings = new List<string>();
        // The x86 check also requires the 64-bit view's WOW6432Node ProgId to point at the
        // expected CLSID.
        var correctClassRegistration =
            HasExpectedClassId(x86.ProgIdClsid) &&
            HasExpectedProgId(x86.ClassProgId) &&
            IsExpectedFile(x86.InprocServer32, expectedX86Dll) &&
            HasExpectedClassId(x64.Wow6432ProgIdClsid);
        var correctX64ClassRegistration =
            HasExpectedClassId(x64.ProgIdClsid) &&
            HasExpectedProgId(x64.ClassProgId) &&
            IsExpectedFile(x64.InprocServer32, expectedX64Dll);
        if (!correctClassRegistration || !correctX64ClassRegistration)
        {
            warnings.Add("The current user's x86/x64 ElnoRa COM registration does not match the installed add-in files.");
        }

        // A missing LoadBehavior is null and so also counts as not 3.
        if (x86.ExcelLoadBehavior != 3 || x64.ExcelLoadBehavior != 3)
        {
            warnings.Add("The Excel add-in LoadBehavior is not set to 3 for both architectures.");
        }

        return warnings;
    }

    private static LauncherPreflightResult EnsureDataDirectory(ElnoRaPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        string? probePath = null;
        try
        {
            paths.EnsureCreated();
            // The GUID name keeps concurrent launches from colliding, and CreateNew throws instead
            // of reusing an existing file.
            probePath = Path.Combine(paths.Root, $".elnora-launcher-{Guid.NewGuid():N}.tmp");
            using (var stream = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.WriteByte(0);
                // Flushing to disk makes write failures surface inside this try block rather than
                // later.
                stream.Flush(flushToDisk: true);
            }

            File.Delete(probePath);
            // A probe file that survives the delete is reported under its own code, separate from
            // creation or write failures.
            return File.Exists(probePath)
                ? Fatal("OF-LAUNCHER-DATA-002", "The ElnoRa data-directory write probe could not be removed. Check the directory permissions.")
                : Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return Fatal("OF-LAUNCHER-DATA-001", "The ElnoRa data directory cannot be created or written. Check local storage permissions.", exception);
        }
        finally
        {
            // This removes the probe when an exception was thrown after the file was created.
            if (probePath is not null)
            {
                try
                {
                    if (File.Exists(probePath)) File.Delete(probePath);
                }
                catch
                {
                    // Startup reports the authoritative error above. Do not mask it with cleanup.
                }
            }
        }
    }

    private static LauncherRegistrationSnapshot ReadRegistration(RegistryView view)
    {
        // The same current-user paths are read through whichever view is passed in.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
        var progIdClsid = ReadDefaultValue(root, $@"Software\Classes\{AddinProgId}\CLSID");
        var classProgId = ReadDefaultValue(root, $@"Software\Classes\CLSID\{AddinClassId}\ProgId");
        var inprocServer32 = ReadDefaultValue(root, $@"Software\Classes\CLSID\{AddinClassId}\InprocServer32");
        var behavior = ReadIntValue(root, $@"Software\Microsoft\Office\Excel\Addins\{AddinProgId}", "LoadBehavior");
        // Only the 64-bit view reads the WOW6432Node key; the 32-bit snapshot leaves this field
        // blank.
        var wowProgIdClsid = view == RegistryView.Registry64
            ? ReadDefaultValue(root, $@"Software\Classes\WOW6432Node\{AddinProgId}\CLSID")
            : "";
        return new LauncherRegistrationSnapshot(progIdClsid, classProgId, inprocServer32, behavior, wowProgIdClsid);
    }

    private static string ReadDefaultValue(RegistryKey baseKey, string path)
    {
        using var key = baseKey.OpenSubKey(path, writable: false);
        // A missing key or a non-string default value both come back as a blank string.
        return key?.GetValue(null, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
    }

    private static int? ReadIntValue(RegistryKey baseKey, string path, string name)
    {
        using var key = baseKey.OpenSubKey(path, writable: false);
        // Only DWORD values unbox to int; QWORD or string values give null.
        return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is int value ? value : null;
    }

    private static bool HasExpectedClassId(string value)
        => value.Equals(AddinClassId, StringComparison.OrdinalIgnoreCase);

    private static bool HasExpectedProgId(string value)
        => value.Equals(AddinProgId, StringComparison.OrdinalIgnoreCase);

    private static bool IsExpectedFile(string registered, string expected)
    {
        // Whitespace and then surrounding quotes are stripped, so ` "C:\a.dll" ` becomes C:\a.dll,
        // and the file must exist on disk.
        var path = registered.Trim().Trim('"');
        if (path.Length == 0 || !File.Exists(path)) return false;
        try
        {
            // Both paths are normalized and compared without regard to case; a path that cannot be
            // normalized counts as a mismatch.
            return Path.GetFullPath(path).Equals(Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    private static LauncherPreflightResult Success()
        => new(FatalCode: null, FatalMessage: null, Warnings: []);

    /// <summary>
    /// The code is prefixed to the message and any exception type name is appended, e.g.
    /// "OF-LAUNCHER-DATA-001: ... (UnauthorizedAccessException)", and the warning list is empty.
    /// </summary>
    private static LauncherPreflightResult Fatal(string code, string message, Exception? exception = null)
        => new(code, exception is null ? $"{code}: {message}" : $"{code}: {message} ({exception.GetType().Name})", []);
}

internal sealed class LauncherPreflightException : Exception
{
    public LauncherPreflightException(string message) : base(message)
    {
    }
}
