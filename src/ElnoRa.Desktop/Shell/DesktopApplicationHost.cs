/*
 * Runs the shared desktop startup sequence: pick the data directory, check binary integrity and
 * environment preflight, open licensing and the repository, optionally start the agent, then run
 * the WPF main window until it closes. Any exception during startup is logged to the security log
 * and shown as a redacted error, and the method returns exit code 1.
 */
using System.Windows;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Desktop;

/// <summary>
/// Starts the ElnoRa desktop for both entry points: the Launcher (<c>ElnoRa.exe</c>) and <c>ElnoRa.Desktop.exe</c>.
/// <c>--home DIR</c> selects the data directory as it does for the Agent.
/// </summary>
public static class DesktopApplicationHost
{
    public static int Run(string[] args, string executableFileName, bool autoStartAgent = true, bool enableHotReloadMonitor = false)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The paths are built before the try block so that the catch block can log into the same
        // data directory.
        var paths = new ElnoRaPaths(Option(args, "--home") ?? ElnoRaPaths.CreateDefault().Root);
        try
        {
            ApplicationIntegrity.VerifyCurrentProcess(executableFileName);
            // Preflight is told whether an app-integrity.jws file sits beside the binaries.
            var preflight = LauncherPreflight.Run(paths,
                integrityManagedLayout: File.Exists(Path.Combine(AppContext.BaseDirectory, "app-integrity.jws")));
            if (!preflight.Succeeded)
            {
                MessageBox.Show(preflight.FatalMessage, "ElnoRa cannot start", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
            // Warnings only inform the user and startup continues; only a failed preflight stops
            // it.
            if (preflight.Warnings.Count > 0)
            {
                MessageBox.Show(preflight.WarningMessage, "ElnoRa environment check", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The license and repository stay open for the main window's whole lifetime and are
            // disposed when Run returns.
            using var license = LicenseRuntimeFactory.Create(paths.Root);
            using var repository = new ElnoRaRepository(paths);
            repository.Initialize();
            if (autoStartAgent)
            {
                Program.StartAgent(paths);
            }
            var application = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            return application.Run(new MainWindow(paths, repository, license));
        }
        catch (Exception exception)
        {
            // Integrity failures get a separate event code so they can be told apart in the
            // security log.
            var eventCode = exception is ApplicationIntegrityException ? "BINARY_INTEGRITY_FAILED" : "DESKTOP_START_FAILED";
            new StructuredFileLogger(paths, "security").Write(EventLevel.Error, eventCode, exception.Message);
            MessageBox.Show(SecretRedactor.Redact(exception.Message), "ElnoRa cannot start", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    private static string? Option(IReadOnlyList<string> args, string name)
    {
        // The loop stops one item early, so a trailing name with no value is ignored. Matching
        // ignores case, and the first match wins: ["--HOME", "data"] returns "data", while
        // ["--home"] returns null.
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }
        return null;
    }
}
