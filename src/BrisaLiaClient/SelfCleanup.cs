using System.Diagnostics;
using System.IO;
using BrisaLia.Client.Application;

namespace BrisaLia.Client.App;

/// <summary>
/// After the last product is uninstalled, the client copy under <see cref="ClientPaths.ClientDirectory"/> that is still
/// running cannot delete itself: a hidden PowerShell waits for this process to exit, then removes that directory.
/// </summary>
public static class SelfCleanup
{
    public static bool TrySchedule(ClientPaths paths)
    {
        try
        {
            var directory = Path.GetFullPath(paths.ClientDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var executable = Environment.ProcessPath;
            // Cleanup is scheduled only when this process runs from inside the client directory.
            // Otherwise deleting that directory would not remove this copy.
            if (executable is null
                || !Path.GetFullPath(executable).StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
            var start = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command",
                         $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
                         $"Remove-Item -LiteralPath '{directory.Replace("'", "''")}' -Recurse -Force -ErrorAction SilentlyContinue" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            // True only means PowerShell started. The deletion itself is not confirmed.
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
