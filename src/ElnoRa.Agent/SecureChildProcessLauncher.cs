using System.Diagnostics;

namespace ElnoRa.Agent;

/// <summary>
/// Starts the TaskWorker without a shell, window or inherited console input. The worker keeps a
/// normal process token so plugin executables and Office can run under it.
/// </summary>
public static class SecureChildProcessLauncher
{
    public static Process StartPluginCompatibleWorker(
        string executablePath,
        IReadOnlyList<string> arguments,
        string workingDirectory)
    {
        // The path is resolved against this process's current directory, not workingDirectory. A
        // relative path therefore names the same executable whatever folder the worker starts in.
        var fullPath = Path.GetFullPath(executablePath);
        var startInfo = new ProcessStartInfo(fullPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false
        };
        foreach (var argument in arguments)
        {
            // ArgumentList quotes each entry separately, so an argument containing spaces or
            // quotes reaches the worker as one argument without manual escaping.
            startInfo.ArgumentList.Add(argument);
        }
        // A null from Process.Start becomes an exception, so callers always get a process.
        return Process.Start(startInfo)
            ?? throw new InvalidOperationException("The TaskWorker process did not start.");
    }
}
