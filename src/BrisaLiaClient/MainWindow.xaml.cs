/*
 * Shows a product's installation status and runs installer operations (install, repair, uninstall,
 * update check, local update, launch) through the installer and paths held by the shared
 * ClientContext. Every long-running call goes through SetBusyAsync, which sets one _busy flag,
 * disables the action buttons and awaits work that runs on a worker thread via Task.Run. After
 * each operation the status is reloaded and RenderStatus recomputes which buttons are enabled from
 * health, running hosts and _busy. The last status and last result are kept in fields so that
 * later handlers can reuse them. Closing is refused while _busy is set.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using BrisaLia.Client.Domain;
using Microsoft.Win32;

namespace BrisaLia.Client.App;

public partial class MainWindow : Window {
    private readonly ClientContext _context;
    /// <summary>
    /// Last status read from GetStatus; stays null until the first refresh succeeds, and while null
    /// SetBusyAsync's finally block skips re-rendering.
    /// </summary>
    private ProductStatus? _status;
    /// <summary>
    /// Result of the most recent operation; read by the uninstall handler right after
    /// RunOperationAsync returns and by the copy button.
    /// </summary>
    private OperationResult? _lastResult;
    /// <summary>
    /// Set and cleared only by SetBusyAsync; it stops operations from overlapping, blocks closing,
    /// and is part of every button rule in RenderStatus.
    /// </summary>
    private bool _busy;

    public MainWindow(ClientContext context) {
        InitializeComponent();
        _context = context;
        // The initial load runs once the window has loaded; failures inside it are caught by
        // SetBusyAsync.
        Loaded += async (_, _) => await RefreshAsync();
        // Cancelling the close while an operation runs keeps installer work from being cut off
        // midway, and the message tells the user why.
        Closing += (_, eventArgs) => {
            if (_busy) {
                eventArgs.Cancel = true;
                MessageBox.Show(this, "An install transaction is running. Please wait for the operation to finish or roll back safely before closing.", "BrisaLia Client", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
    }

    /// <summary>
    /// GetStatus runs on a worker thread, and the await returns to the UI thread before rendering.
    /// If another operation is busy, nothing is refreshed.
    /// </summary>
    private async Task RefreshAsync() {
        await SetBusyAsync(async () => {
            var status = await Task.Run(() => _context.Installer.GetStatus(_context.PackageRoot));
            _status = status;
            RenderStatus(status);
        });
    }

    /// <summary>
    /// Install is allowed only when nothing is installed. Repair and Uninstall are allowed for any
    /// other health, including TrustedUpgradeRequired. All three stay off while a host runs. Launch
    /// ignores hosts but needs Healthy and a launchable application. Example: Damaged, no host
    /// running, not busy gives Repair and Uninstall on, and Install and Launch off.
    /// </summary>
    private void RenderStatus(ProductStatus status) {
        Title = "BrisaLia Client — " + status.DisplayName;
        ProductNameText.Text = status.DisplayName;
        ProductIdText.Text = status.ProductId;
        ProductVersionText.Text = status.InstalledVersion ?? "Not installed";
        // Health values not listed fall back to the enum name.
        InstallStatusText.Text = status.Health switch {
            InstallationHealth.NotInstalled => "Not installed",
            InstallationHealth.Healthy => "Installed and complete",
            InstallationHealth.Damaged => "Installation damaged, repair required",
            InstallationHealth.TrustedUpgradeRequired => "Trusted signed upgrade required",
            _ => status.Health.ToString(),
        };
        DependenciesText.Text = FormatDependencies(status.Dependencies);
        LicenseText.Text = status.LicenseStatus;
        WindowsText.Text = $"Windows: {Environment.OSVersion.VersionString} / {(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")}";
        ExcelText.Text = "Excel: " + FormatHost(status.Hosts.Excel);
        DependenciesDiagnosticText.Text = "Runtime dependencies: " + FormatDependencies(status.Dependencies);
        Registry32Text.Text = FormatRegistry(status.Registration.X86);
        Registry64Text.Text = FormatRegistry(status.Registration.X64);
        ProblemsText.Text = status.Problems.Count == 0 ? "No problems found." : string.Join(Environment.NewLine, status.Problems.Select(item => "• " + item));
        var hostsRunning = status.Hosts.AnyRunning;
        InstallButton.IsEnabled = !_busy && !hostsRunning && status.Health == InstallationHealth.NotInstalled;
        RepairButton.IsEnabled = !_busy && !hostsRunning && status.Health != InstallationHealth.NotInstalled;
        UninstallButton.IsEnabled = !_busy && !hostsRunning && status.Health != InstallationHealth.NotInstalled;
        LaunchButton.IsEnabled = !_busy && status.Health == InstallationHealth.Healthy && _context.Installer.HasLaunchableApplication();
        // A running host takes priority over the damaged notice. For any other case the text is
        // cleared.
        BlockedReasonText.Text = hostsRunning ? "Please save your files and manually close: " + status.Hosts.RunningSummary : status.Health == InstallationHealth.Damaged ? "Damaged components or registration detected. Please click \"Repair\"." : string.Empty;
        FooterText.Text = $"BrisaLia Client 0.5.1 · Logs: {status.LogDirectory}";
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e) {
        // Before any status has loaded, the product id from the paths stands in for the display
        // name.
        var message = $"This will install \"{_status?.DisplayName ?? _context.Paths.ProductId}\" for the current Windows user and register the x86/x64 COM add-in.\n\nDo you want to continue?";
        if (MessageBox.Show(this, message, "Confirm installation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) {
            return;
        }
        await RunOperationAsync(() => _context.Installer.Install(_context.PackageRoot, false, "install"));
    }

    private async void RepairButton_Click(object sender, RoutedEventArgs e) {
        // The package root is passed only when both the folder and its product-manifest.json
        // exist; otherwise Repair receives null.
        await RunOperationAsync(() => _context.Installer.Repair(Directory.Exists(_context.PackageRoot) && File.Exists(Path.Combine(_context.PackageRoot, "product-manifest.json")) ? _context.PackageRoot : null));
    }

    private async void UninstallButton_Click(object sender, RoutedEventArgs e) {
        var message = "This will remove this product's components and the registry entries it owns, while keeping the diagnostic logs.\n\nDo you want to continue?";
        if (MessageBox.Show(this, message, "Confirm uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) {
            return;
        }
        await RunOperationAsync(() => _context.Installer.Uninstall(true));
        // Self cleanup is scheduled only when the last result succeeded and no installed products
        // remain.
        if (_lastResult?.Succeeded == true && !_context.Installer.HasAnyInstalledProducts()) {
            SelfCleanup.TrySchedule(_context.Paths);
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) {
        await RefreshAsync();
    }

    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e) {
        // The method group runs on a worker thread, like every other operation.
        await RunOperationAsync(_context.Installer.CheckForUpdates);
    }

    private async void LaunchButton_Click(object sender, RoutedEventArgs e) {
        await RunOperationAsync(_context.Installer.LaunchApplication);
    }

    private async void LocalUpdateButton_Click(object sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog {
            Title = "Select product-manifest.json from a local release package",
            Filter = "BrisaLia product manifest|product-manifest.json",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        // The update package root is the folder that holds the chosen manifest.
        var package = Path.GetDirectoryName(dialog.FileName) ?? throw new InvalidOperationException("The manifest has no parent directory.");
        await RunOperationAsync(() => _context.Installer.Install(package, false, "update"));
    }

    /// <summary>
    /// The result is shown in the panel and in a message box whose title and icon follow Succeeded.
    /// Status is then reloaded, because the operation may have changed what is installed.
    /// </summary>
    private async Task RunOperationAsync(Func<OperationResult> operation) {
        await SetBusyAsync(async () => {
            var result = await Task.Run(operation);
            _lastResult = result;
            ResultTitleText.Text = $"{result.Code}: {result.Message}";
            // The rollback line is added only when RolledBack is true.
            ResultDetailText.Text = result.Details + $"\nSuggested action: {result.SuggestedAction}\nCorrelation ID: {result.CorrelationId}" + (result.RolledBack ? "\nRollback completed." : string.Empty);
            MessageBox.Show(this, result.Message + "\n\n" + result.SuggestedAction, result.Succeeded ? "Operation completed" : "Operation failed", MessageBoxButton.OK, result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Error);
            var status = await Task.Run(() => _context.Installer.GetStatus(_context.PackageRoot));
            _status = status;
            RenderStatus(status);
        });
    }

    /// <summary>
    /// Only one action runs at a time. A call made while _busy is set returns at once, so the
    /// action never runs. The buttons are disabled here because RenderStatus is not called again
    /// until the action renders.
    /// </summary>
    private async Task SetBusyAsync(Func<Task> action) {
        if (_busy) {
            return;
        }
        _busy = true;
        BusyProgress.Visibility = Visibility.Visible;
        InstallButton.IsEnabled = RepairButton.IsEnabled = UninstallButton.IsEnabled = LaunchButton.IsEnabled = false;
        try {
            await action();
        } catch (Exception exception) {
            ResultTitleText.Text = "Client operation failed";
            ResultDetailText.Text = exception.Message;
            MessageBox.Show(this, "The operation failed. Details have been written to the local log.", "BrisaLia Client", MessageBoxButton.OK, MessageBoxImage.Error);
        } finally {
            _busy = false;
            BusyProgress.Visibility = Visibility.Collapsed;
            if (_status is not null) {
                RenderStatus(_status);
            }
        }
    }

    private void CopyResultButton_Click(object sender, RoutedEventArgs e) {
        // Before any operation has run, a fixed notice is copied instead of a result.
        if (_lastResult is null) {
            Clipboard.SetText("No operation result yet.");
            return;
        }
        Clipboard.SetText($"{_lastResult.Code}: {_lastResult.Message}\n{_lastResult.Details}\n" +
                          $"Suggested action: {_lastResult.SuggestedAction}\n" +
                          $"Correlation ID: {_lastResult.CorrelationId}");
    }

    private void ExportDiagnosticButton_Click(object sender, RoutedEventArgs e) {
        var dialog = new SaveFileDialog {
            Title = "Export redacted diagnostic report",
            FileName = $"BrisaLia-Diagnostic-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            Filter = "JSON report|*.json",
        };
        if (dialog.ShowDialog(this) != true) return;
        // Whatever Export returns is shown to the user as is.
        var exported = _context.Diagnostics.Export(dialog.FileName, _context.PackageRoot);
        MessageBox.Show(this, "Diagnostic report exported:\n" + exported, "BrisaLia Client");
    }

    private void OpenLogsButton_Click(object sender, RoutedEventArgs e) {
        OpenPath(_context.Paths.LogsDirectory);
    }

    private void OpenHelpButton_Click(object sender, RoutedEventArgs e) {
        // The guide is looked up under the package root's docs folder, not under the logs or
        // install paths.
        var guide = Path.Combine(_context.PackageRoot, "docs", "USER_GUIDE.md");
        if (File.Exists(guide)) {
            OpenPath(guide);
            return;
        }
        MessageBox.Show(this, "The help file is not in the current directory. Please see the client's \"Help\" page.", "BrisaLia Client");
    }

    /// <summary>
    /// The path is opened through the shell's default handler. If it is neither an existing folder
    /// nor an existing file, nothing happens.
    /// </summary>
    private static void OpenPath(string path) {
        if (!Directory.Exists(path) && !File.Exists(path)) {
            return;
        }
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    private static string FormatHost(HostInstallation host) {
        // A null executable path means not detected. Otherwise the result is, for example, "16.0 /
        // x64 / Running (1234,5678)" followed by the path on a new line; missing version or
        // bitness get placeholder words.
        return host.ExecutablePath is null ? "Not detected" : $"{host.Version ?? "Unknown version"} / {host.Architecture ?? "Unknown bitness"}" + (host.Running ? $" / Running ({string.Join(",", host.ProcessIds)})" : string.Empty) + $"\n{host.ExecutablePath}";
    }

    private static string FormatRegistry(RegistrationViewStatus status) {
        // Example: "x64: Incomplete; COM=True; Excel=False; DLL=none" when the view lacks the
        // Excel entry and no DLL path.
        return $"{status.View}: {(status.MatchesExpected ? "Complete" : "Incomplete")}; COM={status.ClassIdRegistered}; Excel={status.ExcelAddinRegistered}; DLL={status.DllPath ?? "none"}";
    }

    private static string FormatDependencies(IReadOnlyList<DependencyStatus> dependencies) {
        // Example: two entries, the second missing, give "A=available; B=unavailable (detail)"; an
        // empty list gives "None declared".
        return dependencies.Count == 0 ? "None declared" : string.Join("; ", dependencies.Select(item => $"{item.DisplayName}={(item.Available ? "available" : "unavailable (" + item.Detail + ")")}"));
    }
}
