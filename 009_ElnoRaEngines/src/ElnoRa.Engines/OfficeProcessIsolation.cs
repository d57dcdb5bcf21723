using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ElnoRa.Contracts;

namespace ElnoRa.Engines;

/// <summary>
/// Reads facts about an Office process only through its verified identity (PID plus start time), so a
/// recycled PID never stands for the instance that ElnoRa started.
/// </summary>
public static class OfficeProcessIsolation
{
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>The process name of the identity, or null when that exact process no longer runs.</summary>
    public static string? ReadProcessName(ProcessIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        try
        {
            using var process = Process.GetProcessById(identity.ProcessId);
            return process.StartTime.ToUniversalTime().Ticks == identity.StartTimeUtcTicks && !process.HasExited
                ? process.ProcessName
                : null;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The identity of the process that owns a top-level window, or null.</summary>
    internal static ProcessIdentity? IdentityFromWindow(long hwnd)
    {
        if (hwnd == 0)
        {
            return null;
        }
        GetWindowThreadProcessId((nint)hwnd, out var pid);
        if (pid == 0 || pid > int.MaxValue)
        {
            return null;
        }
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return new ProcessIdentity { ProcessId = process.Id, StartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks };
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    internal static ProcessIdentity CurrentProcessIdentity()
    {
        using var current = Process.GetCurrentProcess();
        return new ProcessIdentity { ProcessId = current.Id, StartTimeUtcTicks = current.StartTime.ToUniversalTime().Ticks };
    }
}
