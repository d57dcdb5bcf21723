/*
 * Checks whether Excel automation is registered to a genuine EXCEL.EXE, and can re-register it.
 * Inspect finds the executable from ranked sources and picks the first automation ProgID that
 * resolves. It reads the LocalServer32 command of that ProgID and of the generic
 * Excel.Application, classifies each with ComServerOwner, and snapshots running EXCEL processes.
 * Repair calls Inspect, refuses to act when Excel is missing or running, then runs /regserver and
 * waits for it to exit. It re-inspects and checks ownership, then starts a real COM instance
 * through VerifyAutomation to confirm that it lands in EXCEL.EXE. Every outcome carries a result
 * code, a message and a fresh diagnosis.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ElnoRa.Engines;

/// <summary>
/// Diagnoses the Excel automation registration and repairs it by letting
/// Microsoft Excel re-register itself with /regserver.
/// </summary>
public static class ExcelRegistrationRepair
{
    /// <summary>
    /// Names passed to Process.GetProcessesByName, without the extension; any match counts as a
    /// running Office process for the Repair guards and for VerifyAutomation.
    /// </summary>
    private static readonly string[] OfficeProcessNames = ["EXCEL"];
    /// <summary>
    /// Wait limit for the /regserver process; the 60-second figure in the REGSERVER_TIMEOUT message
    /// matches this value.
    /// </summary>
    private const int RegistrationTimeoutMilliseconds = 60_000;

    /// <summary>
    /// Used only by VerifyAutomation to map Excel's window handle to its owning process id; the
    /// returned thread id is ignored.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// Read-only snapshot with no side effects, so Repair calls it again after each step. Missing
    /// facts are empty strings, and because ComServerOwner returns "" for an empty server, both
    /// ownership flags are false when no server was found.
    /// </summary>
    public static ExcelRegistrationDiagnosis Inspect()
    {
        var executable = FindExcelExecutable() ?? "";
        // Takes the first ProgID, in the engine's order, that IsProgIdRegistered accepts; when
        // none does, the active server stays empty and both active flags are false.
        var progId = ExcelSpreadsheetEngine.AutomationProgIds.FirstOrDefault(IsProgIdRegistered) ?? "";
        var activeServer = progId.Length == 0 ? "" : ReadComServer(progId);
        var genericServer = ReadComServer("Excel.Application");
        var version = executable.Length == 0 ? null : FileVersionInfo.GetVersionInfo(executable);
        return new ExcelRegistrationDiagnosis
        {
            ExcelExecutable = executable,
            ExcelVersion = version?.FileVersion ?? "",
            Architecture = executable.Length == 0 ? "" : ReadPeArchitecture(executable),
            ActiveProgId = progId,
            ActiveComServer = activeServer,
            GenericComServer = genericServer,
            RunningOfficeProcesses = CaptureOfficeProcesses(),
            ActiveRegistrationPointsToExcel = ComServerOwner(activeServer) == "Excel",
            ActiveRegistrationPointsToUnsupportedThirdParty = ComServerOwner(activeServer) == "UnsupportedThirdParty",
            GenericRegistrationPointsToExcel = ComServerOwner(genericServer) == "Excel",
            GenericRegistrationPointsToUnsupportedThirdParty = ComServerOwner(genericServer) == "UnsupportedThirdParty"
        };
    }

    /// <summary>
    /// The checks run in a fixed order, and the first failing one decides the code. The order is:
    /// no Excel, Excel running, start failure, timeout, non-zero exit, still running, third-party
    /// owner, unverified registration, failed live verification.
    /// </summary>
    public static ExcelRegistrationRepairResult Repair()
    {
        var diagnosis = Inspect();
        if (!diagnosis.ExcelInstalled)
        {
            return new(false, "EXCEL_NOT_FOUND", "A genuine Microsoft EXCEL.EXE was not found. Install or repair desktop Microsoft Excel first.", diagnosis);
        }
        // Re-registration is never attempted while any EXCEL process exists, so a document open in
        // it cannot be affected.
        if (diagnosis.RunningOfficeProcesses.Count > 0)
        {
            return new(false, "OFFICE_RUNNING", "An Excel or third-party Office process was detected running. This repair was not performed, to protect open documents.", diagnosis);
        }
        try
        {
            // The Microsoft Excel executable is invoked directly with fixed ASCII
            // arguments. The command prompt is never asked to interpret a path.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = diagnosis.ExcelExecutable,
                WorkingDirectory = Path.GetDirectoryName(diagnosis.ExcelExecutable) ?? AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "/regserver" }
            });
            // Process.Start can return null when no new process was started.
            if (process is null)
            {
                return new(false, "REGSERVER_START_FAILED", "Windows could not start EXCEL.EXE /regserver.", Inspect());
            }
            // On timeout the process is left running, and the returned diagnosis will usually list
            // it.
            if (!process.WaitForExit(RegistrationTimeoutMilliseconds))
            {
                // Never kill the Office process while the user may be working in it.
                // Killing could destroy unsaved documents and leaves recovery ambiguous.
                return new(
                    false,
                    "REGSERVER_TIMEOUT",
                    "The Excel registration process did not exit within 60 seconds. The assistant did not force-terminate it; check that no dialog is waiting, then re-run detection after Excel has exited completely.",
                    Inspect());
            }
            if (process.ExitCode != 0)
            {
                return new(false, "REGSERVER_FAILED", $"EXCEL.EXE /regserver returned exit code {process.ExitCode}.", Inspect());
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return new(false, "REGSERVER_START_FAILED", "Failed to start the Excel registration repair: " + OfficeInteropErrorFormatter.Describe(exception), Inspect());
        }

        // The diagnosis is taken again because /regserver may have changed the registry the first
        // snapshot read.
        var after = Inspect();
        if (after.RunningOfficeProcesses.Count > 0)
        {
            return new(false, "OFFICE_STILL_RUNNING", "An Office process was still detected after the registration command returned. The assistant did not terminate it; exit that process and run detection again.", after);
        }
        if (after.ActiveRegistrationPointsToUnsupportedThirdParty || after.GenericRegistrationPointsToUnsupportedThirdParty)
        {
            return new(false, "THIRD_PARTY_STILL_OWNS_COM", "Unsupported third-party software still owns Excel.Application. Remove the conflicting registration, repair Microsoft Excel, then retry.", after);
        }
        // Both lookups must resolve to EXCEL.EXE; for example, an active server of
        // "C:\Office16\EXCEL.EXE /automation" with an empty generic server still gives
        // REGISTRATION_NOT_VERIFIED.
        if (!after.ActiveRegistrationPointsToExcel || !after.GenericRegistrationPointsToExcel)
        {
            return new(false, "REGISTRATION_NOT_VERIFIED", "The registration command completed, but the preferred or generic Excel automation interface still does not point to Microsoft Excel. Try running the built-in Office repair as an administrator, then retry.", after);
        }

        var verification = VerifyAutomation(after.ActiveProgId);
        // Taken after VerifyAutomation has quit and released its test instance, so the returned
        // diagnosis reflects the state once verification has finished.
        var afterVerification = Inspect();
        if (!verification.Success)
        {
            return new(false, "AUTOMATION_VERIFY_FAILED", verification.Detail, afterVerification);
        }
        return new(true, "EXCEL_COM_REPAIRED", "Repair succeeded: " + after.ActiveProgId + " started and was verified as a standalone EXCEL.EXE process; the generic Excel.Application now points to Microsoft Excel as well.", afterVerification);
    }

    /// <summary>
    /// Case-insensitive substring test on the whole command line, arguments included. "C:/Program
    /// Files/Microsoft Office/root/Office16/excel.exe /automation" gives "Excel",
    /// "C:\Tools\other.exe" gives "UnsupportedThirdParty", and blank gives "".
    /// </summary>
    public static string ComServerOwner(string comServer)
    {
        if (string.IsNullOrWhiteSpace(comServer)) return "";
        return comServer.Replace('/', '\\').Contains("EXCEL.EXE", StringComparison.OrdinalIgnoreCase)
            ? "Excel"
            : "UnsupportedThirdParty";
    }

    /// <summary>
    /// The file name must be EXCEL.EXE; then a Microsoft company name, a "Microsoft Excel" product
    /// name, or a "\Microsoft Office\" path segment is enough. D:\Tools\EXCEL.EXE with empty
    /// version info is rejected, while C:\Program Files\Microsoft Office\Office16\EXCEL.EXE is
    /// accepted on Windows.
    /// </summary>
    public static bool IsPlausibleExcelIdentity(string path, string companyName, string productName)
    {
        if (!Path.GetFileName(path).Equals("EXCEL.EXE", StringComparison.OrdinalIgnoreCase)) return false;
        if (companyName.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)) return true;
        if (productName.Contains("Microsoft Excel", StringComparison.OrdinalIgnoreCase)) return true;
        // Weaker fallback for an installation under a Microsoft Office directory.
        return path.Contains($"{Path.DirectorySeparatorChar}Microsoft Office{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when no candidate passes IsMicrosoftExcelExecutable.
    /// </summary>
    private static string? FindExcelExecutable()
    {
        var candidates = new List<(string Path, int Priority)>();
        // Ranked sources: the ELNORA_EXCEL_PATH override 10000, App Paths 9000, Click-to-Run
        // layouts 8000 and 7900, and fixed program-folder layouts 7000 down to 6996.
        AddCandidate(candidates, Environment.GetEnvironmentVariable("ELNORA_EXCEL_PATH"), 10_000);
        foreach (var appPath in ReadAppPaths("excel.exe")) AddCandidate(candidates, appPath, 9_000);
        foreach (var clickToRun in ReadClickToRunInstallationPaths())
        {
            AddCandidate(candidates, Path.Combine(clickToRun, "root", "Office16", "EXCEL.EXE"), 8_000);
            AddCandidate(candidates, Path.Combine(clickToRun, "Office16", "EXCEL.EXE"), 7_900);
        }
        var programRoots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetEnvironmentVariable("ProgramW6432") ?? ""
        };
        var versions = new[] { @"Microsoft Office\root\Office16", @"Microsoft Office\Office16", @"Microsoft Office\Office15", @"Microsoft Office\Office14", @"Microsoft Office\Office12" };
        // Distinct drops repeated roots, such as ProgramFiles and ProgramW6432 both naming
        // C:\Program Files in a 64-bit process.
        foreach (var root in programRoots.Where(item => item.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            for (var i = 0; i < versions.Length; i++)
                AddCandidate(candidates, Path.Combine(root, versions[i], "EXCEL.EXE"), 7_000 - i);
        }
        // Ties in priority are broken by FileVersion compared as text, not numerically. Distinct
        // runs after sorting, so each duplicate path keeps its highest-ranked entry and the first
        // survivor is returned.
        return candidates
            .Where(item => IsMicrosoftExcelExecutable(item.Path))
            .OrderByDescending(item => item.Priority)
            .ThenByDescending(item => FileVersionInfo.GetVersionInfo(item.Path).FileVersion, StringComparer.OrdinalIgnoreCase)
            .Select(item => Path.GetFullPath(item.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Missing files and I/O, access or security errors mean "not Excel" rather than an exception.
    /// </summary>
    private static bool IsMicrosoftExcelExecutable(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var version = FileVersionInfo.GetVersionInfo(path);
            return IsPlausibleExcelIdentity(path, version.CompanyName ?? "", version.ProductName ?? "");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private static void AddCandidate(ICollection<(string Path, int Priority)> candidates, string? path, int priority)
    {
        // Blank paths are skipped, and surrounding whitespace and quotes are stripped, so a
        // registry value of "\"C:\x\EXCEL.EXE\" " becomes C:\x\EXCEL.EXE.
        if (!string.IsNullOrWhiteSpace(path)) candidates.Add((path.Trim().Trim('"'), priority));
    }

    /// <summary>
    /// Reads the App Paths default value from HKCU then HKLM, each in the 64-bit then 32-bit view,
    /// yielding up to four paths that may repeat; FindExcelExecutable deduplicates them.
    /// </summary>
    private static IEnumerable<string> ReadAppPaths(string executable)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + executable);
            var value = Convert.ToString(key?.GetValue(null));
            if (!string.IsNullOrWhiteSpace(value)) yield return value.Trim().Trim('"');
        }
    }

    private static IEnumerable<string> ReadClickToRunInstallationPaths()
    {
        // The Click-to-Run InstallationPath is read from HKLM in both registry views, so the same
        // path may be yielded twice.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
            var path = Convert.ToString(key?.GetValue("InstallationPath"));
            if (!string.IsNullOrWhiteSpace(path)) yield return path.Trim().Trim('"');
        }
    }

    /// <summary>
    /// Follows any CurVer indirection (Excel.Application to Excel.Application.16, say) and reads
    /// the CLSID from the versioned name, falling back to the base name. It returns that CLSID's
    /// LocalServer32 command line from the 64-bit view first, then the 32-bit view, or "" if
    /// neither has one.
    /// </summary>
    private static string ReadComServer(string progId)
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
            var resolvedProgId = ReadDefaultValue(root, progId + @"\CurVer");
            if (resolvedProgId.Length == 0) resolvedProgId = progId;
            var clsid = ReadDefaultValue(root, resolvedProgId + @"\CLSID");
            if (clsid.Length == 0 && resolvedProgId != progId) clsid = ReadDefaultValue(root, progId + @"\CLSID");
            if (clsid.Length == 0) continue;
            var server = ReadDefaultValue(root, @"CLSID\" + clsid + @"\LocalServer32");
            if (server.Length > 0) return server;
        }
        return "";
    }

    private static string ReadDefaultValue(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        return Convert.ToString(key?.GetValue(null)) ?? "";
    }

    private static bool IsProgIdRegistered(string progId)
    {
        // A registry hit is enough; otherwise Type.GetTypeFromProgID is asked, and a COMException
        // counts as unregistered.
        if (ReadComServer(progId).Length > 0) return true;
        try
        {
            return Type.GetTypeFromProgID(progId, throwOnError: false) is not null;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }

    private static IReadOnlyList<OfficeHostProcessInfo> CaptureOfficeProcesses()
    {
        var result = new List<OfficeHostProcessInfo>();
        foreach (var name in OfficeProcessNames)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    // A process that exits between enumeration and reading its properties is
                    // skipped; every Process object is disposed either way.
                    try { result.Add(new OfficeHostProcessInfo(process.Id, process.ProcessName)); }
                    catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                        continue;
                    }
                }
            }
        }
        // Sorted by name then id, so repeated snapshots list processes in a stable order.
        return result.OrderBy(item => item.ProcessName, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.ProcessId).ToArray();
    }

    private static (bool Success, string Detail) VerifyAutomation(string progId)
    {
        // Refuse to verify while Office processes are running, so a test instance
        // is never mistaken for the user's document.
        var before = CaptureOfficeProcesses();
        if (before.Count > 0)
        {
            return (false, "Office processes were detected before verification. COM verification was not started, to protect open documents.");
        }

        object? application = null;
        Process? process = null;
        var quitRequested = false;
        try
        {
            // Steps: resolve the ProgID, create the COM object, read its Hwnd, map the window to a
            // process id, then compare that process's name with EXCEL.
            var type = Type.GetTypeFromProgID(progId, throwOnError: false) ?? throw new InvalidOperationException(progId + " cannot be resolved.");
            application = Activator.CreateInstance(type) ?? throw new InvalidOperationException(progId + " did not return an instance.");
            var windowHandle = ReadWindowHandle(application);
            if (windowHandle == 0) throw new InvalidOperationException(progId + " did not return a window handle.");
            GetWindowThreadProcessId(windowHandle, out var processId);
            // Zero means the window could not be resolved; a value above int.MaxValue could not be
            // passed to Process.GetProcessById.
            if (processId == 0 || processId > int.MaxValue)
                throw new InvalidOperationException("Cannot identify the process for " + progId + ".");
            process = Process.GetProcessById(checked((int)processId));
            // Because before is empty here, this is true once the process is resolved. A failure
            // before this point leaves it false, so the instance is only released, not told to
            // quit.
            quitRequested = !before.Any(item => item.ProcessId == process.Id);
            var processName = process.ProcessName;
            return processName.Equals("EXCEL", StringComparison.OrdinalIgnoreCase)
                ? (true, "")
                : (false, "COM verification actually started " + processName + ".exe; it still does not point to Microsoft Excel.");
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidOperationException or System.Reflection.TargetInvocationException or System.ComponentModel.Win32Exception)
        {
            // InvokeMember wraps COM errors in TargetInvocationException; the inner error is
            // reported so the message names the real cause.
            var inner = exception is System.Reflection.TargetInvocationException && exception.InnerException is not null
                ? exception.InnerException
                : exception;
            return (false, "Excel COM verification failed: " + OfficeInteropErrorFormatter.Describe(inner));
        }
        finally
        {
            // Quit is sent through late binding, then the process gets up to 5 seconds to exit;
            // any error is swallowed so cleanup continues.
            if (application is not null && quitRequested)
            {
                try
                {
                    application.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, application, null);
                    process?.WaitForExit(5_000);
                }
                catch (Exception)
                {
                    // Avoid masking the subsequent process inspection.
                }
            }
            // Releases the runtime callable wrapper so this process no longer holds a reference to
            // the COM server.
            if (application is not null && System.Runtime.InteropServices.Marshal.IsComObject(application))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(application);
            process?.Dispose();
        }
    }

    private static nint ReadWindowHandle(object application)
    {
        // Reads the Hwnd property through late binding; int or long results are accepted, and
        // anything else yields 0, which the caller treats as failure.
        var value = application.GetType().InvokeMember("Hwnd", System.Reflection.BindingFlags.GetProperty, null, application, null);
        return value switch
        {
            int integer => integer,
            long integer => checked((nint)integer),
            _ => 0
        };
    }

    private static string ReadPeArchitecture(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            // Offset 0x3C of a PE file holds the offset of the "PE\0\0" signature, and the 16-bit
            // machine field follows those 4 bytes. If it holds 0x108, for example, the field is
            // read at 0x10C, and 0x8664 maps to "x64".
            stream.Position = 0x3C;
            var peOffset = reader.ReadInt32();
            stream.Position = peOffset + 4;
            return reader.ReadUInt16() switch
            {
                0x014C => "x86",
                0x8664 => "x64",
                0xAA64 => "arm64",
                var value => $"unknown-0x{value:X4}"
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // EndOfStreamException derives from IOException, so a truncated file also yields
            // "unknown".
            return "unknown";
        }
    }
}
