/*
 * Starts a private EXCEL.EXE opening a throwaway macro workbook, then binds to that exact process
 * through the accessibility native object model instead of the shared COM registration. Launch
 * writes the embedded bootstrap workbook and starts Excel. ApplicationFromProcess then polls that
 * process's workbook windows for an Application object, and the PID plus start time behind its
 * Hwnd is checked against the started process. The bootstrap workbook is then closed unsaved and
 * deleted, and an activation is returned. Teardown runs in a fixed order: quit, release COM
 * references, force finalization, wait for the process by identity, then delete the bootstrap
 * file.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ElnoRa.Contracts;

namespace ElnoRa.Engines;

/// <summary>
/// Outcome of a one-off launch-and-bind check. On failure, ProcessId and Hwnd are 0, ProcessName is
/// empty and Detail carries the formatted exception.
/// </summary>
public sealed record ExcelNativeProbeResult(bool Succeeded, int ProcessId, long Hwnd, string ProcessName, string Detail);

public static class ExcelNativeBinding
{
    /// <summary>
    /// Object id passed to AccessibleObjectFromWindow so it returns the window's native object
    /// model instead of an accessibility object.
    /// </summary>
    private const uint ObjIdNativeObjectModel = 0xFFFFFFF0;
    /// <summary>
    /// Window message posted by RequestNormalClose; the file's own comment identifies it as
    /// WM_CLOSE.
    /// </summary>
    private const uint WindowMessageClose = 0x0010;

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsCallback callback, nint parameter);

    [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint childAfter, string className, string? windowName);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("oleacc.dll", EntryPoint = "AccessibleObjectFromWindow")]
    private static extern int AccessibleObjectFromWindow(nint window, uint objectId, ref Guid interfaceId, out nint nativeObject);

    /// <summary>
    /// Runs a full launch, bind and teardown cycle and never throws. Success additionally requires
    /// that the process behind the bound identity reads back as "EXCEL", compared
    /// case-insensitively.
    /// </summary>
    public static ExcelNativeProbeResult Probe(string excelExecutable, string runtimeDirectory)
    {
        ExcelNativeActivation? activation = null;
        try
        {
            activation = Launch(excelExecutable, runtimeDirectory, CancellationToken.None);
            // A null process name becomes empty, which makes succeeded false and puts an empty
            // name into the detail text.
            var processName = OfficeProcessIsolation.ReadProcessName(activation.Process) ?? "";
            var succeeded = processName.Equals("EXCEL", StringComparison.OrdinalIgnoreCase);
            return new(succeeded, activation.Process.ProcessId, activation.Hwnd, processName, succeeded
                ? "Direct launch and native binding by PID succeeded."
                : "Native binding returned an unexpected process: " + processName);
        }
        catch (Exception exception)
        {
            return new(false, 0, 0, "", OfficeInteropErrorFormatter.Describe(exception));
        }
        finally
        {
            // Teardown order matters: Quit and the final COM release must happen before the GC
            // pass and the exit wait, otherwise outstanding references can keep Excel alive past
            // the 5-second wait.
            if (activation is not null)
            {
                TryQuit(activation.Application);
                ReleaseCom(activation.Application);
                CollectComGarbage();
                WaitForExit(activation.Process, 5_000);
                TryDeleteBootstrap(activation.BootstrapPath);
            }
        }
    }

    /// <summary>
    /// Any failure after the bootstrap file exists, including cancellation, quits and releases
    /// whatever was acquired, posts close requests to the started PID and deletes the bootstrap
    /// before rethrowing.
    /// </summary>
    internal static ExcelNativeActivation Launch(string excelExecutable, string runtimeDirectory, CancellationToken cancellationToken)
    {
        // The file name must be exactly EXCEL.EXE, compared case-insensitively, so a renamed or
        // different executable is rejected before anything is written.
        if (!File.Exists(excelExecutable) || !Path.GetFileName(excelExecutable).Equals("EXCEL.EXE", StringComparison.OrdinalIgnoreCase))
            throw new ElnoRaEngineException("OF-ENGINE-001", "Microsoft EXCEL.EXE does not exist: " + excelExecutable);
        Directory.CreateDirectory(runtimeDirectory);
        // A fresh GUID in the name keeps concurrent activations sharing one runtime directory from
        // colliding; CreateNew in CreateBootstrapWorkbook would throw on a collision.
        var bootstrapPath = Path.Combine(runtimeDirectory, $"elnora-excel-bootstrap-{Guid.NewGuid():N}.xlsm");
        CreateBootstrapWorkbook(bootstrapPath);

        // Bind directly to the EXCEL.EXE process started here and close only this activation.
        Process? process = null;
        object? application = null;
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = excelExecutable,
                WorkingDirectory = Path.GetDirectoryName(excelExecutable) ?? AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            info.ArgumentList.Add("/x");
            info.ArgumentList.Add("/automation");
            // The bootstrap path is the last argument, so Excel opens it at startup and a workbook
            // window exists for the accessibility binding to find.
            info.ArgumentList.Add(bootstrapPath);
            process = Process.Start(info);
            if (process is null) throw new ElnoRaEngineException("OF-ENGINE-004", "Windows could not start Microsoft Excel directly.");
            // The start time is captured immediately so the identity check can reject a different
            // process that later reuses the same PID.
            var identityStartTicks = process.StartTime.ToUniversalTime().Ticks;
            application = ApplicationFromProcess(process, excelExecutable, cancellationToken);
            RawComDispatch.TraceEvent("BINDING application acquired");
            var hwnd = ReadWindowHandle(application);
            RawComDispatch.TraceEvent($"BINDING hwnd={hwnd}");
            var identity = ProcessIdentityFromWindow(hwnd);
            // The object is trusted only if both the PID and the start ticks taken from its Hwnd
            // equal those of the process just started; a null identity, for example from Hwnd 0,
            // also fails.
            if (identity is null || identity.ProcessId != process.Id || identity.StartTimeUtcTicks != identityStartTicks)
            {
                throw new ElnoRaEngineException("OF-ENGINE-004",
                    "The Excel native object model does not belong to the EXCEL.EXE process that was just started.");
            }
            RawComDispatch.TraceEvent("BINDING identity verified");
            // The xlsm is only a bootstrap for the native activation, so it is closed and
            // deleted before the activation is handed out.
            RawComDispatch.TraceEvent("BINDING bootstrap close begin");
            CloseBootstrapWorkbook(application, bootstrapPath);
            RawComDispatch.TraceEvent("BINDING bootstrap close complete");
            // The bootstrap path is still stored in the returned activation; File.Delete does not
            // throw for a missing file, so the later delete in Cleanup is harmless.
            TryDeleteBootstrap(bootstrapPath);
            RawComDispatch.TraceEvent("BINDING bootstrap delete attempted");
            // Only the Process handle is disposed here; the activation keeps the
            // PID-and-start-time identity, and WaitForExit reopens the process by that identity.
            process.Dispose();
            RawComDispatch.TraceEvent("BINDING process handle disposed");
            process = null;
            RawComDispatch.TraceEvent("BINDING activation return");
            return new(application, identity, hwnd, bootstrapPath);
        }
        catch
        {
            // Cancellation/failed startup releases only the activation started here.
            if (application is not null)
            {
                TryQuit(application);
                ReleaseCom(application);
            }
            if (process is not null)
            {
                RequestNormalClose(process.Id);
                // WaitForExit can throw InvalidOperationException if the process is no longer
                // associated; that is ignored so the cleanup still continues.
                try { process.WaitForExit(5_000); } catch (InvalidOperationException) { }
                process.Dispose();
            }
            TryDeleteBootstrap(bootstrapPath);
            throw;
        }
    }

    /// <summary>
    /// Finishes a caller's teardown without quitting or releasing the Application itself. It only
    /// forces finalization, waits up to 5 seconds for the identified process and retries the
    /// bootstrap delete.
    /// </summary>
    internal static void Cleanup(ExcelNativeActivation activation)
    {
        CollectComGarbage();
        WaitForExit(activation.Process, 5_000);
        TryDeleteBootstrap(activation.BootstrapPath);
    }

    /// <summary>
    /// The collect, wait, collect sequence lets finalizers release runtime-callable wrappers, and
    /// the second collection then reclaims what those finalizers freed.
    /// </summary>
    private static void CollectComGarbage()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    /// <summary>
    /// Polls every 200 ms for up to 30 seconds, checking cancellation and early exit each round.
    /// The first window whose object passes the PID and executable checks wins; listed COM, IO and
    /// access errors only record lastDiagnostic, which goes into the final timeout message.
    /// </summary>
    private static object ApplicationFromProcess(Process process, string expectedExecutable, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(30);
        var lastDiagnostic = "";
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (process.HasExited)
                throw new ElnoRaEngineException("OF-ENGINE-004", $"Microsoft Excel exited early after starting, exit code {process.ExitCode}.");
            foreach (var hwnd in FindNativeObjectModelWindows(process.Id))
            {
                nint raw = 0;
                object? native = null;
                object? parent = null;
                try
                {
                    var iid = DispatchInterfaceId;
                    // A negative HRESULT or a null pointer counts as "not ready yet"; its code is
                    // kept in hex for the timeout message.
                    var result = AccessibleObjectFromWindow(hwnd, ObjIdNativeObjectModel, ref iid, out raw);
                    if (result < 0 || raw == 0)
                    {
                        lastDiagnostic = $"AccessibleObjectFromWindow=0x{result:X8}";
                        continue;
                    }
                    native = RawComDispatch.Wrap(Marshal.GetObjectForIUnknown(raw)) ??
                        throw new InvalidOperationException("The Excel native IDispatch object is null.");
                    // The wrapper now holds its own reference, so the raw one from
                    // AccessibleObjectFromWindow is released and zeroed; this keeps the finally
                    // block from releasing it twice.
                    Marshal.Release(raw); raw = 0;
                    object? application;
                    try { application = GetProperty(native, "Application"); }
                    catch (Exception first)
                    {
                        try
                        {
                            // Fall back to reading Application through Window.Parent.
                            parent = GetProperty(native, "Parent");
                            application = parent is null ? null : GetProperty(parent, "Application");
                        }
                        catch (Exception second) { throw new InvalidOperationException("Failed to read the Excel native object: Application=" + DescribeException(first) + "; Parent.Application=" + DescribeException(second), second); }
                    }
                    if (application is null) { lastDiagnostic = "The native object did not return Application."; continue; }
                    var bound = ProcessIdentityFromWindow(ReadWindowHandle(application));
                    // The executable path is rebuilt from Application.Path plus EXCEL.EXE, and its
                    // version resource's company and product names are handed to the plausibility
                    // check.
                    var actual = Path.Combine(Convert.ToString(GetProperty(application, "Path")) ?? "", "EXCEL.EXE");
                    var version = FileVersionInfo.GetVersionInfo(actual);
                    // A null bound identity makes the PID comparison fail, so objects whose Hwnd
                    // cannot be resolved are rejected.
                    if (bound?.ProcessId != process.Id || !ExcelRegistrationRepair.IsPlausibleExcelIdentity(actual, version.CompanyName ?? "", version.ProductName ?? ""))
                    {
                        lastDiagnostic = "The PID or EXCEL.EXE path of the native object does not match the launched target.";
                        ReleaseCom(application);
                        continue;
                    }
                    ReleaseCom(parent);
                    ReleaseCom(native);
                    return application;
                }
                catch (Exception exception) when (exception is COMException or TargetInvocationException or InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    lastDiagnostic = DescribeException(exception);
                    // Keep retrying the same PID until the deadline.
                }
                finally
                {
                    if (raw != 0) Marshal.Release(raw);
                    ReleaseCom(parent);
                    ReleaseCom(native);
                }
            }
            Thread.Sleep(200);
        }
        throw new ElnoRaEngineException("OF-ENGINE-004",
            $"Cannot bind to Microsoft Excel by PID (PID {process.Id}). {lastDiagnostic}");
    }

    /// <summary>
    /// Collects at most one EXCEL7 child per XLDESK container for each top-level window owned by
    /// the PID. The callback always returns true, so enumeration covers every top-level window.
    /// </summary>
    private static IReadOnlyList<nint> FindNativeObjectModelWindows(int processId)
    {
        var windows = new List<nint>();
        EnumWindows((topLevel, _) =>
        {
            GetWindowThreadProcessId(topLevel, out var owner);
            if (owner != processId) return true;
            // Microsoft Excel hosts its workbook windows as XLDESK/EXCEL7.
            var container = FindWindowEx(topLevel, 0, "XLDESK", null);
            if (container == 0) return true;
            var window = FindWindowEx(container, 0, "EXCEL7", null);
            if (window != 0) windows.Add(window);
            return true;
        }, 0);
        return windows;
    }

    /// <summary>
    /// Workbooks is 1-based, so indices run from 1 to Count inclusive. The match compares full
    /// paths case-insensitively, and if no workbook matches, an exception is thrown after scanning
    /// them all.
    /// </summary>
    private static void CloseBootstrapWorkbook(object application, string bootstrapPath)
    {
        object? workbooks = null;
        object? workbook = null;
        try
        {
            workbooks = GetProperty(application, "Workbooks") ?? throw new ElnoRaEngineException("OF-ENGINE-004", "Microsoft Excel did not return the Workbooks collection.");
            var count = Convert.ToInt32(GetProperty(workbooks, "Count"));
            var expected = Path.GetFullPath(bootstrapPath);
            for (var index = 1; index <= count; index++)
            {
                workbook = GetIndexedProperty(workbooks, "Item", index) ?? throw new ElnoRaEngineException("OF-ENGINE-004", $"Cannot read Excel bootstrap workbook at index {index}.");
                var actual = Path.GetFullPath(Convert.ToString(GetProperty(workbook, "FullName")) ?? "");
                if (actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    // Never save the bootstrap workbook.
                    Invoke(workbook, "Close", false);
                    // Returning here leaves the matched workbook in the variable so the finally
                    // block releases it; non-matching workbooks are released and nulled inside the
                    // loop.
                    return;
                }
                ReleaseCom(workbook);
                workbook = null;
            }
            throw new ElnoRaEngineException("OF-ENGINE-004", "Microsoft Excel did not open the native binding bootstrap workbook.");
        }
        finally
        {
            RawComDispatch.TraceEvent("BINDING bootstrap release begin");
            ReleaseCom(workbook);
            RawComDispatch.TraceEvent("BINDING workbook wrapper discarded");
            ReleaseCom(workbooks);
            RawComDispatch.TraceEvent("BINDING workbooks wrapper discarded");
        }
    }

    private static void CreateBootstrapWorkbook(string path)
    {
        // The resource name must match the embedded resource's manifest name, namespace prefix
        // included, or launch fails here.
        using var resource = typeof(ExcelNativeBinding).Assembly.GetManifestResourceStream("ElnoRa.Engines.BlankWorkbook.xlsm") ??
            throw new InvalidOperationException("The Excel native binding bootstrap workbook resource is missing.");
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        resource.CopyTo(output);
    }

    /// <summary>
    /// Posts rather than sends, so a hung Excel window cannot block this call; every top-level
    /// window of the PID gets the request.
    /// </summary>
    private static void RequestNormalClose(int processId)
    {
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var owner);
            // Sending by PID, not by friendly title. WM_CLOSE is the normal Excel close request.
            if (owner == processId) PostMessage(window, WindowMessageClose, 0, 0);
            return true;
        }, 0);
    }

    /// <summary>
    /// DisplayAlerts is switched off first so Quit is not held up by save prompts. All exceptions
    /// are swallowed because this also runs on failure paths.
    /// </summary>
    internal static void TryQuit(object application)
    {
        try { SetPropertyIfPresent(application, "DisplayAlerts", false); Invoke(application, "Quit"); }
        catch (Exception) { }
    }

    /// <summary>
    /// The start ticks are compared first so the wait never targets an unrelated process that
    /// reused the PID. A process that is already gone throws ArgumentException, which is ignored.
    /// </summary>
    private static void WaitForExit(ProcessIdentity identity, int timeoutMilliseconds)
    {
        try
        {
            using var process = Process.GetProcessById(identity.ProcessId);
            if (process.StartTime.ToUniversalTime().Ticks == identity.StartTimeUtcTicks)
                process.WaitForExit(timeoutMilliseconds);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception) { }
    }

    /// <summary>
    /// Makes up to 10 attempts with 100 ms between them, about one second at most, while Excel may
    /// still hold the file. An access denial stops retrying immediately.
    /// </summary>
    private static void TryDeleteBootstrap(string path)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try { File.Delete(path); break; }
            catch (IOException) { Thread.Sleep(100); }
            catch (UnauthorizedAccessException) { break; }
        }
    }

    /// <summary>
    /// RawComDispatch targets use their own dispatch calls; any other object goes through
    /// late-bound reflection with invariant culture.
    /// </summary>
    internal static object? GetProperty(object target, string name) =>
        target switch
        {
            RawComDispatch raw => raw.Get(name),
            _ => target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null, CultureInfo.InvariantCulture)
        };
    internal static object? GetIndexedProperty(object target, string name, params object[] arguments) =>
        target switch
        {
            RawComDispatch raw => raw.Get(name, arguments),
            _ => target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, arguments, CultureInfo.InvariantCulture)
        };
    /// <summary>
    /// A property the target lacks is ignored: COMException on the raw path, COMException or
    /// MissingMethodException on the reflection path.
    /// </summary>
    internal static void SetPropertyIfPresent(object target, string name, object? value) { switch (target) { case RawComDispatch raw: try { raw.Set(name, value); } catch (COMException) { break; } return; default: try { _ = target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, [value], CultureInfo.InvariantCulture); } catch (Exception exception) when (exception is COMException or MissingMethodException) { } break; } }
    internal static object? Invoke(object target, string name, params object[] arguments) =>
        target switch
        {
            RawComDispatch raw => raw.Call(name, arguments),
            _ => target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, arguments, CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Hwnd may come back as int or long; any other value maps to 0, which
    /// ProcessIdentityFromWindow turns into null.
    /// </summary>
    internal static long ReadWindowHandle(object application) => GetProperty(application, "Hwnd") switch { int value => value, long value64 => value64, _ => 0 };
    internal static ProcessIdentity? ProcessIdentityFromWindow(long hwnd)
    {
        if (hwnd == 0) return null;
        GetWindowThreadProcessId((nint)hwnd, out var pid);
        // Process ids are int, so a zero or out-of-range owner PID yields no identity.
        if (pid == 0 || pid > int.MaxValue) return null;
        try { using var process = Process.GetProcessById((int)pid); return new() { ProcessId = process.Id, StartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks }; }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception) { return null; }
    }

    /// <summary>
    /// RawComDispatch wrappers are disposed and runtime-callable wrappers are fully released; null
    /// and plain objects are left alone.
    /// </summary>
    internal static void ReleaseCom(object? value)
    {
        switch (value)
        {
            case RawComDispatch raw:
                raw.Dispose();
                return;
            case not null when Marshal.IsComObject(value):
                Marshal.FinalReleaseComObject(value);
                break;
        }
    }
    private static string DescribeException(Exception exception) =>
        OfficeInteropErrorFormatter.Describe(exception);

    /// <summary>
    /// Interface id requested from AccessibleObjectFromWindow, passed by ref as the call requires.
    /// </summary>
    private static readonly Guid DispatchInterfaceId = new("00020400-0000-0000-C000-000000000046");

    private delegate bool EnumWindowsCallback(nint window, nint parameter);
}

public sealed record OfficeHostProcessInfo(int ProcessId, string ProcessName);
