using System.ComponentModel;
using System.Diagnostics;
using ElnoRa.Contracts;

namespace ElnoRa.Engines;

/// <summary>
/// Reads facts about an Office process only through its verified identity (PID plus start time), so a
/// recycled PID never stands for the instance that ElnoRa started.
/// </summary>
public static class OfficeProcessIsolation
{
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

    internal static ProcessIdentity CurrentProcessIdentity()
    {
        using var current = Process.GetCurrentProcess();
        return new ProcessIdentity { ProcessId = current.Id, StartTimeUtcTicks = current.StartTime.ToUniversalTime().Ticks };
    }
}
