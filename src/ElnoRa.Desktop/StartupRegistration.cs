using Microsoft.Win32;

namespace ElnoRa.Desktop;

/// <summary>
/// Starts the Agent when the current user signs in to Windows, through the per-user Run key
/// (HKCU\Software\Microsoft\Windows\CurrentVersion\Run).
/// </summary>
public sealed class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ElnoRa.Agent";

    /// <summary>
    /// Disabling removes the value even when it is already absent, and it skips the path checks.
    /// Enabling requires both paths to be fully qualified and overwrites any earlier command.
    /// </summary>
    public void Set(bool enabled, string agentExecutable, string dataRoot)
    {
        // CreateSubKey opens the Run key, or creates it if it does not exist, so a missing key is
        // not an error here.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("The Windows startup registration key cannot be opened.");
        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }
        if (string.IsNullOrWhiteSpace(agentExecutable) || !Path.IsPathFullyQualified(agentExecutable))
            throw new ArgumentException("The Agent path must be fully qualified.", nameof(agentExecutable));
        if (string.IsNullOrWhiteSpace(dataRoot) || !Path.IsPathFullyQualified(dataRoot))
            throw new ArgumentException("The data directory must be fully qualified.", nameof(dataRoot));
        // The data path loses any trailing backslash because a final backslash inside quotes would
        // escape the closing quote. For example, C:\Data\ is written as "C:\Data".
        key.SetValue(ValueName, Command(agentExecutable, dataRoot), RegistryValueKind.String);
    }

    /// <summary>The Run-key command line; both paths are quoted so spaces in them never split arguments.</summary>
    private static string Command(string agentExecutable, string dataRoot)
        => $"\"{agentExecutable}\" --home \"{dataRoot.TrimEnd('\\')}\"";
}
