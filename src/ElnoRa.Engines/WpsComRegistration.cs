/*
 * Finds a WPS spreadsheet executable, registers its ket.Application COM class under the current
 * user's classes key when entries are missing, and proves the registration by launching and
 * quitting a fresh automation instance. Inspect gathers a read-only diagnosis. RegisterAndVerify
 * uses that diagnosis as a gate, then snapshots the three registration roots and writes only
 * absent values. It then re-inspects the registry, checks that the Excel.Application fingerprint
 * is unchanged and runs VerifyAutomation. If writes were attempted and a later step fails, the
 * roots are restored from the snapshot. Registration writes never replace an existing value: a
 * differing value counts as a conflict and stops the run.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32;
using ElnoRa.Core;

namespace ElnoRa.Engines;

/// <summary>
/// Online registration and verification of 金山 WPS's ket.Application COM object.
/// </summary>
/// <remarks>
/// The verified wrapper is the COM object. A transient independent <c>et.exe /Automation</c> instance
/// is created <b>and exited by PID</b> to prove the complete chain. Verification never attaches to or
/// terminates an existing user instance; if WPS returns one, the check fails and no user document or
/// process is touched.
/// </remarks>
public static class WpsComRegistration
{
    /// <summary>
    /// Version-independent ProgID. Its CurVer subkey points at VersionedProgId, and the CLSID's
    /// VersionIndependentProgID points back to it.
    /// </summary>
    public const string ProgId = "KET.Application";
    public const string VersionedProgId = "KET.Application.9";
    /// <summary>
    /// CLSID that both ProgIDs resolve to. Its LocalServer32 command starts ksolaunch.exe with the
    /// automation switches.
    /// </summary>
    public const string ClassId = "{45540001-5750-5300-4B49-4E47534F4655}";
    public const string TypeLibraryId = "{45541000-5750-5300-4B49-4E47534F4655}";

    /// <summary>
    /// Relative to HKEY_CURRENT_USER and opened by OpenClasses, so every read and write through
    /// that helper stays in the per-user class registrations.
    /// </summary>
    private const string ClassesPath = @"Software\Classes";
    /// <summary>
    /// The three subtrees snapshotted before writing, and deleted then rebuilt on rollback. Every
    /// path in CreateExpectedRegistration lies under one of them.
    /// </summary>
    private static readonly string[] RegistrationRoots =
    [
        "KET.Application",
        "KET.Application.9",
        @"CLSID\{45540001-5750-5300-4B49-4E47534F4655}",
    ];

    /// <summary>
    /// Builds a diagnosis without changing the registry. ksolaunch.exe must sit in the same folder
    /// as the chosen et.exe. When et.exe or the launcher is absent, the launcher stays empty, and
    /// InspectRegistration receives null and reports incomplete without conflict.
    /// </summary>
    public static WpsComRegistrationDiagnosis Inspect()
    {
        var exe = FindWpsSpreadsheet() ?? "";
        var launcher = exe.Length == 0 ? "" : Path.Combine(Path.GetDirectoryName(exe) ?? "", "ksolaunch.exe");
        if (!File.Exists(launcher))
        {
            launcher = "";
        }
        // Comparisons use the command built from this launcher, so a LocalServer32 pointing at a
        // different launcher counts as a conflict.
        var registry = InspectRegistration(launcher.Length == 0 ? null : CreateExpectedRegistration(launcher));
        var version = exe.Length == 0 ? null : FileVersionInfo.GetVersionInfo(exe);
        return new WpsComRegistrationDiagnosis
        {
            SpreadsheetExecutable = exe,
            LauncherExecutable = launcher,
            Version = version?.FileVersion ?? "",
            Architecture = exe.Length == 0 ? "" : ReadPeArchitecture(exe),
            RegisteredServer = ReadDefaultValue(@"CLSID\{45540001-5750-5300-4B49-4E47534F4655}\LocalServer32"),
            RegistrationComplete = registry.Complete,
            RegistrationConflict = registry.Conflict,
            ConflictDetail = registry.Detail,
        };
    }

    /// <summary>
    /// Returns a failure without touching the registry when WPS or its launcher is not found, or
    /// when a conflict exists. Otherwise it writes absent entries, re-checks them and proves
    /// activation. Each result carries a fresh Inspect, so callers see the state after any writes
    /// or rollback.
    /// </summary>
    public static WpsComRegistrationResult RegisterAndVerify()
    {
        var diagnosis = Inspect();
        if (!diagnosis.WpsInstalled)
        {
            return Failure("WPS_NOT_FOUND", "未找到可信的 WPS 表格安装，未修改注册表。", false, false, diagnosis);
        }
        if (diagnosis.LauncherExecutable.Length == 0)
        {
            return Failure("WPS_LAUNCHER_NOT_FOUND", "未找到 ksolaunch.exe，未修改注册表。", false, false, diagnosis);
        }
        if (diagnosis.RegistrationConflict)
        {
            return Failure(
                "WPS_COM_REGISTRATION_CONFLICT",
                "检测到同名 COM 注册冲突，ElnoRa 拒绝覆盖：" + diagnosis.ConflictDetail,
                false,
                false,
                diagnosis);
        }

        var expected = CreateExpectedRegistration(diagnosis.LauncherExecutable);
        // Taken before any write and compared afterwards, so a change to how Excel.Application
        // resolves, in either registry view, aborts the run and triggers rollback.
        var excelBefore = ReadExcelRegistrationFingerprint();
        // The snapshot is taken even when nothing will be written, but it is restored only when
        // attemptedMissingCreate is true.
        var before = CaptureSnapshots();
        // When the registration is already complete, no write happens and only verification runs;
        // the result then reports no change.
        var attemptedMissingCreate = !diagnosis.RegistrationComplete;
        try
        {
            if (attemptedMissingCreate)
            {
                WriteMissingRegistration(expected);
            }
            // Re-inspection catches values that were present but still mismatch, and required keys
            // that could not be created.
            var afterRegistry = InspectRegistration(expected);
            if (!afterRegistry.Complete || afterRegistry.Conflict)
            {
                throw new InvalidOperationException(afterRegistry.Detail.Length > 0
                    ? afterRegistry.Detail
                    : "写入后的注册值不完整。");
            }
            if (!string.Equals(excelBefore, ReadExcelRegistrationFingerprint(), StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Excel.Application 注册发生了意外变化。");
            }
            // Activation failures come back as a tuple rather than an exception; rethrowing sends
            // them into the same rollback path as registry failures.
            var (ok, detail) = VerifyAutomation();
            if (!ok)
            {
                throw new InvalidOperationException(detail);
            }
            return new WpsComRegistrationResult(
                true,
                "WPS_COM_REGISTERED",
                attemptedMissingCreate
                    ? "WPS 自动注册并验证成功：已创建独立 et.exe 实例并按 PID 核对后正常退出；JS/VBA 环境和 Excel.Application 均未修改。"
                    : "WPS 注册已存在且验证成功：已创建独立 et.exe 实例并按 PID 核对后正常退出；JS/VBA 环境和 Excel.Application 均未修改。",
                attemptedMissingCreate,
                false,
                Inspect());
        }
        catch (Exception caught) when (caught is InvalidOperationException
            or IOException or UnauthorizedAccessException
            or SecurityException or COMException or Win32Exception)
        {
            var rolledBack = false;
            var rollbackError = "";
            // Rollback runs only when this call attempted writes, so a registration that was
            // already complete is left in place even when verification fails.
            if (attemptedMissingCreate)
            {
                try
                {
                    RestoreSnapshots(before);
                    rolledBack = true;
                }
                catch (Exception rollback) when (rollback is IOException
                    or UnauthorizedAccessException
                    or SecurityException)
                {
                    // A rollback error is appended to the main message rather than replacing it,
                    // and both messages pass through SecretRedactor first.
                    rollbackError = "；自动回滚失败：" + SecretRedactor.Redact(rollback.Message);
                }
            }
            return Failure(
                "WPS_COM_VERIFY_FAILED",
                "WPS 自动注册或验证失败：" + SecretRedactor.Redact(caught.Message)
                    + (rolledBack ? "；已恢复操作前的注册表内容。" : rollbackError),
                attemptedMissingCreate,
                rolledBack,
                Inspect());
        }
    }

    /// <summary>
    /// Requires the file name to be et.exe in any case. It then accepts the file when the path or
    /// the version metadata mentions the vendor or product. Example: C:\Tools\et.exe with company
    /// name Kingsoft passes, while D:\WPS Office\other.exe fails on the name alone.
    /// </summary>
    public static bool IsPlausibleWpsIdentity(string path, string companyName, string productName)
    {
        var fileName = Path.GetFileName(path);
        if (!fileName.Equals("et.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return path.Contains("Kingsoft", StringComparison.OrdinalIgnoreCase)
            || path.Contains("WPS Office", StringComparison.OrdinalIgnoreCase)
            || companyName.Contains("Kingsoft", StringComparison.OrdinalIgnoreCase)
            || productName.Contains("WPS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: for C:\Program Files\Kingsoft\ksolaunch.exe the result is the unquoted 8.3 short
    /// path if the volume provides one, otherwise the quoted full path. The fixed automation
    /// switches follow in both cases, and LocalServerCommandsEquivalent expects exactly this
    /// suffix.
    /// </summary>
    public static string BuildLocalServerCommand(string launcherPath)
    {
        var full = Path.GetFullPath(launcherPath);
        var executable = TryGetShortPath(full) ?? '"' + full + '"';
        return executable + " /prometheus /et /Automation";
    }

    /// <summary>
    /// Null counts as compatible because an absent value can be written without overwriting
    /// anything. A present value must match, ignoring case.
    /// </summary>
    public static bool ExistingValueIsCompatible(string? existing, string expected)
    {
        return existing is null || string.Equals(existing, expected, StringComparison.OrdinalIgnoreCase);
    }

    private static WpsComRegistrationResult Failure(
        string code,
        string detail,
        bool changed,
        bool rolledBack,
        WpsComRegistrationDiagnosis diagnosis)
    {
        return new WpsComRegistrationResult(false, code, detail, changed, rolledBack, diagnosis);
    }

    /// <summary>
    /// Lists every default value the registration needs, keyed by subkey path with an empty value
    /// name. The LocalServer32 entry is the only one that depends on the launcher. Programmable
    /// carries no value and only has to exist.
    /// </summary>
    private static ExpectedRegistration CreateExpectedRegistration(string launcher)
    {
        var values = new Dictionary<RegistryValueAddress, string>
        {
            [new RegistryValueAddress(ProgId, "")] = "WPS Spreadsheets Application Class",
            [new RegistryValueAddress(@"KET.Application\CLSID", "")] = ClassId,
            [new RegistryValueAddress(@"KET.Application\CurVer", "")] = VersionedProgId,
            [new RegistryValueAddress(VersionedProgId, "")] = "WPS Spreadsheets Application Class",
            [new RegistryValueAddress(@"KET.Application.9\CLSID", "")] = ClassId,
            [new RegistryValueAddress(@"CLSID\{45540001-5750-5300-4B49-4E47534F4655}", "")] = "WPS Spreadsheets Application Class",
            [new RegistryValueAddress(@"CLSID\{45540001-5750-5300-4B49-4E47534F4655}\LocalServer32", "")] = BuildLocalServerCommand(launcher),
            [new RegistryValueAddress(@"CLSID\{45540001-5750-5300-4B49-4E47534F4655}\ProgID", "")] = VersionedProgId,
            [new RegistryValueAddress(@"CLSID\{45540001-5750-5300-4B49-4E47534F4655}\TypeLib", "")] = TypeLibraryId,
            [new RegistryValueAddress(@"CLSID\{45540001-5750-5300-4B49-4E47534F4655}\VersionIndependentProgID", "")] = ProgId,
        };
        return new ExpectedRegistration(
            values,
            [
                @"CLSID\{45540001-5750-5300-4B49-4E47534F4655}\Programmable",
            ]);
    }

    private static RegistrationInspection InspectRegistration(ExpectedRegistration? expected)
    {
        if (expected is null)
        {
            return new RegistrationInspection(false, false, "");
        }
        var complete = true;
        var details = new List<string>();
        using var classes = OpenClasses(writable: false);
        foreach (var (address, expectedValue) in expected.Values)
        {
            // A missing key and a missing value both yield null. Convert.ToString turns a
            // non-string value such as a DWORD into text, so it is still compared rather than
            // skipped.
            using var key = classes.OpenSubKey(address.Path);
            var value = key is null
                ? null
                : Convert.ToString(key.GetValue(
                    address.ValueName.Length == 0 ? null : address.ValueName,
                    null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames));
            // An absent value only makes the registration incomplete; it can be filled in later
            // without causing a conflict.
            if (value is null)
            {
                complete = false;
                continue;
            }
            // A present value that differs makes the registration both incomplete and conflicting,
            // and its current text goes into the detail.
            if (!ExpectedValueMatches(address, value, expectedValue))
            {
                complete = false;
                details.Add(address.Path + " 当前为“" + value + "”");
            }
        }
        foreach (var path in expected.RequiredKeys)
        {
            using var key = classes.OpenSubKey(path);
            // A missing required key makes the registration incomplete but never a conflict.
            complete &= key is not null;
        }
        return new RegistrationInspection(complete, details.Count > 0, string.Join("；", details));
    }

    /// <summary>
    /// Creates each listed key and writes a value only when none is present, so existing data is
    /// never replaced. A present mismatching value throws, and earlier writes stay in place for the
    /// caller's rollback. Returns whether anything was created or written.
    /// </summary>
    private static bool WriteMissingRegistration(ExpectedRegistration expected)
    {
        var changed = false;
        using var classes = OpenClasses(writable: true);
        foreach (var (address, expectedValue) in expected.Values)
        {
            // CreateSubKey opens the key when it already exists, so this step doubles as an open.
            using var key = classes.CreateSubKey(address.Path, writable: true)
                ?? throw new InvalidOperationException("无法创建注册表项 " + address.Path + "。");
            var existing = Convert.ToString(key.GetValue(
                address.ValueName.Length == 0 ? null : address.ValueName,
                null,
                RegistryValueOptions.DoNotExpandEnvironmentNames));
            if (existing is not null && !ExpectedValueMatches(address, existing, expectedValue))
            {
                throw new InvalidOperationException("注册表项 " + address.Path + " 与其他软件冲突。");
            }
            if (existing is null)
            {
                // An empty name addresses the key's default value, matching the null used when
                // reading it.
                key.SetValue(
                    address.ValueName.Length == 0 ? "" : address.ValueName,
                    expectedValue,
                    RegistryValueKind.String);
                changed = true;
            }
        }
        foreach (var path in expected.RequiredKeys)
        {
            using var key = classes.OpenSubKey(path);
            if (key is not null)
            {
                continue;
            }
            using var created = classes.CreateSubKey(path, writable: true)
                ?? throw new InvalidOperationException("无法创建注册表项 " + path + "。");
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// LocalServer32 commands may differ in quoting or in short versus long path form and still
    /// name the same launcher, so they get a path-aware comparison. All other values compare as
    /// case-insensitive text.
    /// </summary>
    private static bool ExpectedValueMatches(RegistryValueAddress address, string existing, string expected)
    {
        if (address.Path.EndsWith("\\LocalServer32", StringComparison.OrdinalIgnoreCase))
        {
            return LocalServerCommandsEquivalent(existing, expected);
        }
        return string.Equals(existing, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares local-server commands by their normalized launcher path, ignoring surrounding
    /// whitespace and quotes.
    /// </summary>
    public static bool LocalServerCommandsEquivalent(string first, string second)
    {
        // Both commands must end with these exact switches; a command with different or trailing
        // switches is unequal.
        const string Suffix = " /prometheus /et /Automation";
        if (!first.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)
            || !second.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Example: "C:\Program Files\K\ksolaunch.exe" /prometheus /et /Automation becomes
        // C:\Program Files\K\ksolaunch.exe once the suffix, spaces and quotes are removed.
        var firstPath = first[..^Suffix.Length].Trim().Trim('"');
        var secondPath = second[..^Suffix.Length].Trim().Trim('"');
        return string.Equals(
            NormalizeExistingPath(firstPath),
            NormalizeExistingPath(secondPath),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expands an 8.3 short path to its long form so short and long spellings compare equal.
    /// GetLongPathName returns 0 on failure, such as a missing file, and a value at least the
    /// buffer size when the result does not fit. Both cases fall back to the plain full path.
    /// </summary>
    private static string NormalizeExistingPath(string path)
    {
        var full = Path.GetFullPath(path);
        var builder = new StringBuilder(1024);
        var required = GetLongPathName(full, builder, (uint)builder.Capacity);
        if (required <= 0 || required >= (uint)builder.Capacity)
        {
            return full;
        }
        return Path.GetFullPath(builder.ToString());
    }

    /// <summary>
    /// Snapshots each registration root, using the Missing marker for absent roots. Keys are
    /// case-insensitive, as registry paths are.
    /// </summary>
    private static Dictionary<string, RegistryKeySnapshot> CaptureSnapshots()
    {
        using var classes = OpenClasses(writable: false);
        return RegistrationRoots.ToDictionary(
            path => path,
            path => CaptureKey(classes, path),
            StringComparer.OrdinalIgnoreCase);
    }

    private static RegistryKeySnapshot CaptureKey(RegistryKey parent, string path)
    {
        using var key = parent.OpenSubKey(path);
        return key is null ? RegistryKeySnapshot.Missing : CaptureOpenKey(key);
    }

    /// <summary>
    /// Copies the key recursively: every non-null value together with its kind, and every readable
    /// subkey. Values are read unexpanded, so an expandable string is restored with its variables
    /// intact.
    /// </summary>
    private static RegistryKeySnapshot CaptureOpenKey(RegistryKey key)
    {
        var values = new List<RegistryValueSnapshot>();
        foreach (var name in key.GetValueNames())
        {
            var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value is not null)
            {
                values.Add(new RegistryValueSnapshot(name, value, key.GetValueKind(name)));
            }
        }
        var children = new Dictionary<string, RegistryKeySnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in key.GetSubKeyNames())
        {
            using var opened = key.OpenSubKey(child);
            if (opened is not null)
            {
                children[child] = CaptureOpenKey(opened);
            }
        }
        return new RegistryKeySnapshot(true, values, children);
    }

    /// <summary>
    /// Deletes all three roots, including keys this run created, then rebuilds only the roots that
    /// existed at capture time. A root that was missing before therefore ends up missing again, and
    /// deletion ignores roots that are already absent.
    /// </summary>
    private static void RestoreSnapshots(IReadOnlyDictionary<string, RegistryKeySnapshot> snapshots)
    {
        using var classes = OpenClasses(writable: true);
        // Longest paths go first, which for the current roots deletes the CLSID subtree before the
        // two ProgID trees.
        foreach (var path in RegistrationRoots.OrderByDescending(item => item.Length))
        {
            classes.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
        }
        foreach (var (path, snapshot) in snapshots)
        {
            if (!snapshot.Exists)
            {
                continue;
            }
            using var key = classes.CreateSubKey(path, writable: true)
                ?? throw new InvalidOperationException("无法恢复注册表项 " + path + "。");
            RestoreOpenKey(key, snapshot);
        }
    }

    /// <summary>
    /// Writes the values back with their recorded kinds, then recreates and fills each child, depth
    /// first.
    /// </summary>
    private static void RestoreOpenKey(RegistryKey key, RegistryKeySnapshot snapshot)
    {
        foreach (var value in snapshot.Values)
        {
            key.SetValue(value.Name, value.Value, value.Kind);
        }
        foreach (var (name, child) in snapshot.Children)
        {
            using var childKey = key.CreateSubKey(name, writable: true)
                ?? throw new InvalidOperationException("无法恢复注册表子项 " + name + "。");
            RestoreOpenKey(childKey, child);
        }
    }

    /// <summary>
    /// Records the et processes running before activation, creates ket.Application and maps its
    /// Hwnd to the owning process. Only a process that did not exist before and is named et is
    /// accepted. mayQuit stays true only in that case. The finally block releases the object in
    /// every outcome, but asks it to quit only when mayQuit is set.
    /// </summary>
    private static (bool Ok, string Detail) VerifyAutomation()
    {
        // Only the PIDs are kept; each Process object is disposed inside the projection.
        var existing = Process.GetProcessesByName("et")
            .Select(process =>
            {
                using (process)
                {
                    return process.Id;
                }
            })
            .ToHashSet();
        object? application = null;
        Process? launched = null;
        var mayQuit = false;
        try
        {
            // With throwOnError false, an unregistered ProgID gives null, which is turned into an
            // exception here so it reaches the catch below.
            application = RawComDispatch.Wrap(Activator.CreateInstance(
                Type.GetTypeFromProgID("ket.Application", throwOnError: false)
                ?? throw new InvalidOperationException("ket.Application 无法解析。")))
                ?? throw new InvalidOperationException("ket.Application 未返回实例。");
            var hwnd = ReadWindowHandle(application);
            if (hwnd == 0)
            {
                throw new InvalidOperationException("WPS 自动化实例未返回窗口句柄。");
            }
            // The return value is the thread id and is not used. A PID of zero means the handle
            // did not resolve, and values above int.MaxValue cannot be passed to GetProcessById.
            GetWindowThreadProcessId((nint)hwnd, out var pid);
            if (pid == 0 || pid > int.MaxValue)
            {
                throw new InvalidOperationException("无法识别 WPS 自动化进程。");
            }
            launched = Process.GetProcessById((int)pid);
            // An et.exe that was running before activation belongs to the user, so it is never
            // asked to quit.
            mayQuit = !existing.Contains(launched.Id);
            if (!mayQuit)
            {
                throw new InvalidOperationException(
                    "WPS 返回了用户已存在的 et.exe，验证实例不具备安全退出权限。");
            }
            if (!launched.ProcessName.Equals("et", StringComparison.OrdinalIgnoreCase))
            {
                mayQuit = false;
                throw new InvalidOperationException(
                    "自动化接口实际启动了 " + launched.ProcessName + ".exe，而不是 et.exe。");
            }
            return (true, "");
        }
        catch (Exception caught) when (caught is COMException
            or InvalidOperationException or TargetInvocationException or Win32Exception)
        {
            // Reflection wraps COM failures in TargetInvocationException; unwrapping reports the
            // underlying message instead.
            var original = caught is TargetInvocationException && caught.InnerException is not null
                ? caught.InnerException : caught;
            return (false, "WPS COM 激活验证失败：" + SecretRedactor.Redact(original.Message));
        }
        finally
        {
            // Quit is sent only to a process this call started. Any failure while quitting, or
            // while waiting up to five seconds, is swallowed so the release below still runs.
            if (application is not null && mayQuit)
            {
                try
                {
                    Invoke(application, "Quit");
                    launched?.WaitForExit(5000);
                }
                catch (Exception)
                {
                    // Cleanup never selects a victim by executable name.
                }
            }
            // A RawComDispatch wrapper is disposed; a bare COM object has all of its
            // runtime-callable-wrapper references released instead.
            if (application is IDisposable disposable)
            {
                disposable.Dispose();
            }
            else if (application is not null && Marshal.IsComObject(application))
            {
                Marshal.FinalReleaseComObject(application);
            }
            launched?.Dispose();
        }
    }

    /// <summary>
    /// Reads the Hwnd property through the wrapper or through late binding. A handle returned as
    /// int or long is widened, and any other type yields 0, which VerifyAutomation treats as
    /// failure.
    /// </summary>
    private static long ReadWindowHandle(object application)
    {
        var value = application is RawComDispatch raw
            ? raw.Get("Hwnd")
            : application.GetType().InvokeMember(
                "Hwnd",
                BindingFlags.GetProperty,
                null,
                application,
                null);
        return value switch
        {
            int number => number,
            long number => number,
            _ => 0,
        };
    }

    /// <summary>
    /// Calls a parameterless method through the wrapper when there is one, otherwise through
    /// late-bound reflection.
    /// </summary>
    private static void Invoke(object target, string name)
    {
        if (target is RawComDispatch raw)
        {
            raw.Call(name);
            return;
        }
        target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, null);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength);

    /// <summary>
    /// Returns the window's thread id and writes the owning process id to the out parameter.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// Collects et.exe candidates from three sources: the ELNORA_WPS_PATH variable, the App Paths
    /// entries in both hives and both registry views, and each folder under the per-user install
    /// root. Candidates that fail IsTrustedWpsExecutable are dropped, and the rest are normalized
    /// and deduplicated. The one whose FileVersion string sorts highest as case-insensitive text is
    /// returned, or null when none qualifies.
    /// </summary>
    private static string? FindWpsSpreadsheet()
    {
        var candidates = new List<string>();
        var environment = Environment.GetEnvironmentVariable("ELNORA_WPS_PATH") ?? "";
        if (environment.Length > 0)
        {
            candidates.Add(environment.Trim().Trim('"'));
        }
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\et.exe");
                var value = Convert.ToString(key?.GetValue(null));
                if (!string.IsNullOrWhiteSpace(value))
                {
                    candidates.Add(value.Trim().Trim('"'));
                }
            }
        }
        var kingsoftRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Kingsoft",
            "WPS Office");
        if (Directory.Exists(kingsoftRoot))
        {
            try
            {
                // Each subfolder is assumed to hold office6\et.exe; folders without it are removed
                // by the existence check below.
                candidates.AddRange(Directory.EnumerateDirectories(kingsoftRoot)
                    .Select(directory => Path.Combine(directory, "office6", "et.exe")));
            }
            catch (UnauthorizedAccessException)
            {
                // Unreadable install roots are ignored.
            }
        }
        return candidates
            .Where(IsTrustedWpsExecutable)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(path => FileVersionInfo.GetVersionInfo(path).FileVersion,
                StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// The existence check and the version read share one try, so a file that vanishes or cannot be
    /// read simply drops out of the candidates.
    /// </summary>
    private static bool IsTrustedWpsExecutable(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            var version = FileVersionInfo.GetVersionInfo(path);
            return IsPlausibleWpsIdentity(path, version.CompanyName ?? "", version.ProductName ?? "");
        }
        catch (Exception caught) when (caught is IOException
            or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds one line per registry view from the merged HKEY_CLASSES_ROOT, holding the view
    /// number, CurVer, the CLSID and that CLSID's LocalServer32. When CurVer is set, the CLSID
    /// comes from the versioned ProgID rather than the version-independent one. Equal strings
    /// before and after writing mean Excel.Application still resolves to the same server.
    /// </summary>
    private static string ReadExcelRegistrationFingerprint()
    {
        var builder = new StringBuilder();
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
            var currentVersion = ReadDefaultValue(classes, @"Excel.Application\CurVer");
            var classId = ReadDefaultValue(classes, @"Excel.Application\CLSID");
            if (currentVersion.Length > 0)
            {
                classId = ReadDefaultValue(classes, currentVersion + @"\CLSID");
            }
            var localServer = classId.Length == 0
                ? ""
                : ReadDefaultValue(classes, @"CLSID\" + classId + @"\LocalServer32");
            builder.Append((int)view).Append('|').Append(currentVersion).Append('|')
                .Append(classId).Append('|').Append(localServer).AppendLine();
        }
        return builder.ToString();
    }

    /// <summary>
    /// Reads a default value from the per-user classes key, returning an empty string when the key
    /// or value is missing.
    /// </summary>
    private static string ReadDefaultValue(string path)
    {
        using var classes = OpenClasses(writable: false);
        return ReadDefaultValue(classes, path);
    }

    private static string ReadDefaultValue(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        return Convert.ToString(key?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames)) ?? "";
    }

    /// <summary>
    /// Opens HKEY_CURRENT_USER\Software\Classes in the 32-bit view. Read mode throws when the key
    /// is absent, while write mode creates it. The base key is disposed on every path, and the
    /// caller owns the returned key.
    /// </summary>
    private static RegistryKey OpenClasses(bool writable)
    {
        using var current = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
        var key = current.OpenSubKey(ClassesPath, writable);
        if (key is not null)
        {
            current.Dispose();
            return key;
        }
        if (!writable)
        {
            current.Dispose();
            throw new InvalidOperationException("无法打开当前用户的 COM 注册表区域。");
        }
        key = current.CreateSubKey(ClassesPath, writable: true);
        current.Dispose();
        return key ?? throw new InvalidOperationException("无法创建当前用户的 COM 注册表区域。");
    }

    /// <summary>
    /// Offset 0x3C of the DOS header holds the PE header offset. Skipping the four-byte PE
    /// signature there reaches the machine field. Unknown codes are reported in hex, and read
    /// failures give unknown.
    /// </summary>
    private static string ReadPeArchitecture(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            stream.Position = 0x3C;
            var peOffset = reader.ReadInt32();
            stream.Position = peOffset + 4;
            return reader.ReadUInt16() switch
            {
                0x014C => "x86",
                0x8664 => "x64",
                0xAA64 => "arm64",
                var other => $"unknown-0x{other:X4}",
            };
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Returns the 8.3 form of the path, or null when the API fails (returns 0) or needs a larger
    /// buffer (returns at least the capacity). In either null case the caller falls back to quoting
    /// the full path.
    /// </summary>
    private static string? TryGetShortPath(string path)
    {
        var builder = new StringBuilder(512);
        var required = GetShortPathName(path, builder, (uint)builder.Capacity);
        if (required <= 0 || required >= (uint)builder.Capacity)
        {
            return null;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Default values to check or write, plus keys that only have to exist.
    /// </summary>
    private sealed record ExpectedRegistration(
        IReadOnlyDictionary<RegistryValueAddress, string> Values,
        IReadOnlyList<string> RequiredKeys);

    /// <summary>
    /// Value-based record equality lets this serve as a dictionary key; an empty ValueName means
    /// the key's default value.
    /// </summary>
    private sealed record RegistryValueAddress(string Path, string ValueName);

    /// <summary>
    /// Conflict is set only when a present value differs, and Detail lists those values.
    /// </summary>
    private sealed record RegistrationInspection(bool Complete, bool Conflict, string Detail);

    private sealed record RegistryValueSnapshot(string Name, object Value, RegistryValueKind Kind);

    /// <summary>
    /// Exists separates a root that was absent at capture, which restore leaves deleted, from one
    /// that existed, even if it was empty.
    /// </summary>
    private sealed record RegistryKeySnapshot(
        bool Exists,
        IReadOnlyList<RegistryValueSnapshot> Values,
        IReadOnlyDictionary<string, RegistryKeySnapshot> Children)
    {
        public static RegistryKeySnapshot Missing { get; } = new(
            false,
            Array.Empty<RegistryValueSnapshot>(),
            new Dictionary<string, RegistryKeySnapshot>());
    }
}
