/*
 * Builds the main window's pages in code: license activation and renewal, a Remote Worker status
 * view, and toolbar-and-grid pages for tasks, plugins, VBA modules, workflows and schedules. The
 * license page sends the entered code through LicenseApiClient. It then refreshes the shared
 * _licenseSummary and _licenseDevice text blocks and starts the agent through Program.StartAgent.
 * The Remote Worker page reloads the runtime configuration and the agent's status file on each
 * refresh, and derives a label, brush, detail text and guidance from them. It keeps the loaded
 * configuration in _remoteWorkerConfiguration so OpenRemoteWorkerAdmin can reuse it. The page
 * builders restyle window-level controls each time a page is built.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Engines;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the license page, with the server field prefilled from the runtime configuration and
    /// the activation code field empty.
    /// </summary>
    private UIElement LicensePage()
    {
        // The configuration is read when the page is built, but the buttons use whatever is in the
        // server box at click time, so edits there override the loaded address.
        var config = LicenseRuntimeConfiguration.Load(AppContext.BaseDirectory);
        var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 720 };

        // These two blocks are window fields that RefreshLicenseSummary writes into; here they are
        // only styled and placed on this panel.
        _licenseSummary.FontSize = 18;
        _licenseSummary.Margin = new Thickness(0, 0, 0, 10);
        _licenseDevice.TextWrapping = TextWrapping.Wrap;
        _licenseDevice.Margin = new Thickness(0, 0, 0, 16);
        panel.Children.Add(_licenseSummary);
        panel.Children.Add(_licenseDevice);

        var server = Field(panel, "License server", config.ServiceBaseUri);
        var activationCode = Field(panel, "Activation code", "");

        var activate = new Button
        {
            Content = "Activate now",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 8, 8, 8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The button stays disabled while the request runs, so a second click cannot start a
        // parallel activation. The handler validates the address, activates with the trimmed code,
        // and on success clears the code, refreshes the summary and starts the agent.
        activate.Click += async (_, _) =>
        {
            activate.IsEnabled = false;
            try
            {
                if (!Uri.TryCreate(server.Text.Trim(), UriKind.Absolute, out var serviceUri) ||
                    serviceUri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new InvalidDataException("The license server must be an HTTPS address.");
                }

                using var http = new HttpClient
                {
                    BaseAddress = new Uri(serviceUri.GetLeftPart(UriPartial.Authority)),
                    Timeout = TimeSpan.FromSeconds(30)
                };
                // The same _license instance goes to the client and is read afterwards by
                // RefreshLicenseSummary and the log line.
                var client = new LicenseApiClient(http, _license);
                var result = await client.ActivateAsync(activationCode.Text.Trim());
                // The log entry records the resulting status and the device key id, not the
                // activation code itself.
                _securityLog.Write(EventLevel.Info, "LICENSE_ACTIVATED",
                    $"status={result.Status}; deviceKey={_license.DeviceKeyId}");
                // The code is cleared only after success, so it stays in the box for another
                // attempt when activation fails.
                activationCode.Clear();
                RefreshLicenseSummary();
                // An exception on any earlier line jumps to the catch, so the agent is started
                // only after a successful activation.
                Program.StartAgent(_paths);
                MessageBox.Show("Activation succeeded. Current status: " + result.Status,
                    "ElnoRa License", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception error)
            {
                // The security log gets the raw message while the dialog shows it through
                // SecretRedactor.Redact. Activation and renewal failures share the
                // LICENSE_VALIDATION_FAILED event name.
                _securityLog.Write(EventLevel.Error, "LICENSE_VALIDATION_FAILED", error.Message);
                MessageBox.Show(SecretRedactor.Redact(error.Message), "ElnoRa Activation Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on both success and failure, so the button is re-enabled whatever happened.
                activate.IsEnabled = true;
            }
        };

        var renew = new Button
        {
            Content = "Use renewal code",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Renewal repeats the activation steps but calls RenewAsync with the same code field. It
        // logs the next validation time in round-trip "O" format.
        renew.Click += async (_, _) =>
        {
            renew.IsEnabled = false;
            try
            {
                if (!Uri.TryCreate(server.Text.Trim(), UriKind.Absolute, out var serviceUri) ||
                    serviceUri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new InvalidDataException("The license server must be an HTTPS address.");
                }

                // Each click creates and disposes its own HttpClient with a 30-second timeout. A
                // timeout surfaces as an exception and is handled by the catch below.
                using var http = new HttpClient
                {
                    BaseAddress = new Uri(serviceUri.GetLeftPart(UriPartial.Authority)),
                    Timeout = TimeSpan.FromSeconds(30)
                };
                var result = await new LicenseApiClient(http, _license).RenewAsync(activationCode.Text.Trim());
                _securityLog.Write(EventLevel.Info, "LICENSE_RENEWED",
                    $"status={result.Status}; next={result.NextValidationAtUtc:O}");
                activationCode.Clear();
                RefreshLicenseSummary();
                Program.StartAgent(_paths);
                MessageBox.Show("Renewal succeeded. Current status: " + result.Status,
                    "ElnoRa License", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception error)
            {
                _securityLog.Write(EventLevel.Error, "LICENSE_VALIDATION_FAILED", error.Message);
                MessageBox.Show(SecretRedactor.Redact(error.Message), "ElnoRa Renewal Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                renew.IsEnabled = true;
            }
        };

        // Both actions share one button row built by Buttons.
        panel.Children.Add(Buttons(activate, renew));
        panel.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 16, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text =
                "On expiry, revocation, or detected tampering only the start of new tasks is blocked; running tasks, logs, the recovery folder, and configuration export remain available."
        });
        // Fills the summary before returning, so the page shows the current license state before
        // any button is used.
        RefreshLicenseSummary();
        return panel;
    }

    /// <summary>
    /// Builds the Remote Worker page inside a scroll viewer. The summary, details and guidance
    /// blocks are window fields grouped in a bordered card, and RefreshRemoteWorkerSummary rewrites
    /// them.
    /// </summary>
    private UIElement RemoteWorkerPage()
    {
        var panel = new StackPanel { Margin = new Thickness(20), MaxWidth = 820 };
        panel.Children.Add(new TextBlock
        {
            Text = "Remote Worker · unattended control",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text =
                "Pick a task already registered on this machine from the protected admin center and dispatch it. The device only makes outbound HTTPS connections and opens no inbound ports.",
            Margin = new Thickness(0, 6, 0, 16),
            Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
            TextWrapping = TextWrapping.Wrap
        });

        _remoteWorkerSummary.FontSize = 18;
        _remoteWorkerSummary.FontWeight = FontWeights.SemiBold;
        _remoteWorkerSummary.TextWrapping = TextWrapping.Wrap;
        _remoteWorkerDetails.Margin = new Thickness(0, 10, 0, 0);
        _remoteWorkerDetails.TextWrapping = TextWrapping.Wrap;
        _remoteWorkerGuidance.Margin = new Thickness(0, 12, 0, 0);
        _remoteWorkerGuidance.TextWrapping = TextWrapping.Wrap;
        _remoteWorkerGuidance.Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));

        panel.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD6, 0xE0, 0xEA)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Children = { _remoteWorkerSummary, _remoteWorkerDetails, _remoteWorkerGuidance }
            }
        });

        // The admin button is kept in a field because RefreshRemoteWorkerSummary sets its
        // IsEnabled; the refresh button re-runs that same method.
        _openRemoteWorkerAdmin = Button("Open admin center", OpenRemoteWorkerAdmin);
        panel.Children.Add(Buttons(
            _openRemoteWorkerAdmin,
            Button("Refresh status", RefreshRemoteWorkerSummary)));
        panel.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 14, 0, 0),
            Text =
                "A remote channel failure does not pause local schedules, manual tasks, or running tasks. Once the connection is restored the Agent registers again and resumes polling.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69))
        });

        // Runs once here so the card text and the admin button's enabled state are set before the
        // page is shown.
        RefreshRemoteWorkerSummary();
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Recomputes the card from three inputs: the runtime configuration reloaded on every call, the
    /// license decision for the "remote_worker" feature, and the agent status JSON if the file
    /// exists.
    /// </summary>
    private void RefreshRemoteWorkerSummary()
    {
        _remoteWorkerConfiguration = RemoteWorkerDesktopConfiguration.Load(AppContext.BaseDirectory);
        var authorized = _license.GetStatusDetails().Decision.AllowsFeature("remote_worker");
        AgentStatusDocument? status = null;
        string statusReadError = "";
        // A missing file leaves status null and the error empty, which the guidance reports as not
        // generated yet. A read failure of the four listed kinds also leaves status null but
        // records a redacted message; other exception types are not caught here.
        if (File.Exists(_paths.AgentStatusPath))
        {
            try
            {
                status = AtomicJsonFile.Read<AgentStatusDocument>(_paths.AgentStatusPath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
                                              or InvalidDataException)
            {
                statusReadError = SecretRedactor.Redact(error.Message);
            }
        }

        // A null status or null state becomes "OFF", which like any unlisted state falls to the
        // default "Not enabled" label.
        var state = status?.RemoteWorkerState ?? "OFF";
        var display = state switch
        {
            "CONNECTED" => "Connected",
            "STARTING" => "Connecting",
            "PAUSED" => "Local scheduling paused",
            "LICENSE_DENIED" => "Not allowed by license",
            "COMMAND_REJECTED" => "Last command rejected",
            "ERROR" => "Connection error",
            _ => "Not enabled"
        };
        // CONNECTED has its own brush, and ERROR and LICENSE_DENIED share a second one. Every
        // other state, including PAUSED and COMMAND_REJECTED, uses the default brush.
        var color = state switch
        {
            "CONNECTED" => new SolidColorBrush(Color.FromRgb(0x16, 0x65, 0x34)),
            "ERROR" or "LICENSE_DENIED" =>
                new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C)),
            _ => new SolidColorBrush(Color.FromRgb(0x1E, 0x40, 0xAF))
        };

        _remoteWorkerSummary.Text = "Status: " + display;
        _remoteWorkerSummary.Foreground = color;
        // Timestamps use round-trip "O" format, and a missing value shows the text after ??. A
        // status with no last contact, for example, shows "Never connected successfully".
        var nextRetry = status?.RemoteWorkerNextRetryUtc?.ToString("O") ?? "None";
        var lastContact = status?.RemoteWorkerLastContactUtc?.ToString("O") ?? "Never connected successfully";
        // A null status, an empty error or a whitespace-only error all show as "None".
        var lastError = string.IsNullOrWhiteSpace(status?.RemoteWorkerLastError)
            ? "None"
            : status.RemoteWorkerLastError;
        // Consecutive failures show 0 when either the status or its counter is null.
        _remoteWorkerDetails.Text =
            "Enterprise entitlement: " + (authorized ? "remote_worker authorized" : "Not authorized") + Environment.NewLine +
            "Runtime configuration: " + (_remoteWorkerConfiguration.Enabled ? "Enabled" : "Not enabled") + Environment.NewLine +
            "Controller: " + _remoteWorkerConfiguration.ControllerId + Environment.NewLine +
            "Last successful contact: " + lastContact + Environment.NewLine +
            "Last error: " + lastError + Environment.NewLine +
            $"Consecutive failures: {status?.RemoteWorkerConsecutiveFailures ?? 0}" + Environment.NewLine +
            "Next automatic retry: " + nextRetry;

        // The guidance is the first case that matches, in this order: license lacks the feature,
        // configuration has a validation error, configuration disabled, no readable status,
        // connected, then a tenant-provisioning error code. Anything else gets the
        // automatic-recovery text. An authorized, enabled install whose last error is "HTTP_403"
        // therefore gets the provisioning message.
        _remoteWorkerGuidance.Text = !authorized
            ? "The current license does not include Remote Worker. Local tasks are unaffected."
            : !string.IsNullOrWhiteSpace(_remoteWorkerConfiguration.ValidationError)
                ? "Invalid runtime configuration: " + _remoteWorkerConfiguration.ValidationError
            : !_remoteWorkerConfiguration.Enabled
                ? "This installation does not have the Remote Worker runtime configuration enabled."
            : status is null
                ? string.IsNullOrWhiteSpace(statusReadError)
                    ? "Agent status has not been generated yet. Check that the background Agent is running."
                    : "Cannot read Agent status: " + statusReadError
            : state == "CONNECTED"
                ? "The device is registered and sending heartbeats. You can dispatch its registered tasks from the admin center."
            : lastError is "REMOTE_WORKER_TENANT_NOT_PROVISIONED"
                or "HTTP_403"
                ? "The cloud tenant is not provisioned yet, or the customer number is not mapped. The Agent registers automatically once tenant setup finishes."
                : "The Agent recovers automatically using its backoff policy. Repeated manual restarts are not needed.";
        // The admin center opens only when three conditions all hold: the license allows the
        // feature, the configuration is enabled, and it reports a valid admin portal.
        _openRemoteWorkerAdmin.IsEnabled =
            authorized && _remoteWorkerConfiguration.Enabled && _remoteWorkerConfiguration.HasValidAdminPortal;
    }

    /// <summary>
    /// Uses the configuration stored by the last RefreshRemoteWorkerSummary call rather than
    /// loading it again.
    /// </summary>
    private void OpenRemoteWorkerAdmin()
    {
        // A false return and a null out value are both treated as having no portal, and a warning
        // is shown instead of launching anything.
        if (!_remoteWorkerConfiguration.TryGetAdminPortal(out var adminPortal) || adminPortal is null)
        {
            MessageBox.Show(
                "This installation has no valid Remote Worker admin center address configured.",
                "ElnoRa Remote Worker",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // With UseShellExecute the URI goes to the shell, which opens it with the system's default
        // handler for its scheme.
        Process.Start(new ProcessStartInfo(adminPortal.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Writes both license text blocks from the current status details. Every remaining time is
    /// measured against decision.EffectiveNowUtc rather than the local clock.
    /// </summary>
    private void RefreshLicenseSummary()
    {
        var details = _license.GetStatusDetails();
        var decision = details.Decision;
        // Days are rounded up and floored at zero: 36 hours left gives Ceiling(1.5) = 2 days, and
        // an expiry already passed gives 0 days.
        var remaining = decision.ExpiresAtUtc is { } expiresAtUtc
            ? Math.Max(0, Math.Ceiling((expiresAtUtc - decision.EffectiveNowUtc).TotalDays)) + " days"
            : "Perpetual or not activated";
        // Offline grace uses the same rounding in hours, so 90 minutes left shows as 2 hours.
        var grace = decision.OfflineValidUntilUtc is { } offlineValidUntilUtc
            ? Math.Max(0, Math.Ceiling((offlineValidUntilUtc - decision.EffectiveNowUtc).TotalHours)) + " hours"
            : "None";
        _licenseSummary.Text = $"License status: {decision.Status} ({decision.Reason})";
        // Features are sorted so the list reads the same on every refresh.
        _licenseDevice.Text =
            $"Device key: {_license.DeviceKeyProvider} / {_license.DeviceKeyId}" + Environment.NewLine +
            $"Effective time: {decision.EffectiveNowUtc:O}" + Environment.NewLine +
            "Expires: " + (decision.ExpiresAtUtc?.ToString("O") ?? "Perpetual or not activated") + Environment.NewLine +
            "Features: " + string.Join(", ", decision.Features.Order());
        // This appends to the text assigned just above, so the two assignments must stay in this
        // order or the first block would be lost.
        _licenseDevice.Text += Environment.NewLine + "Plan: " + details.Edition +
                  "; activated device: " + details.DeviceId + Environment.NewLine +
                  "Remaining: " + remaining + "; offline grace remaining: " + grace + Environment.NewLine +
                  "Last online validation: " +
                  (details.LastSuccessfulValidationUtc?.ToString("O") ?? "None") + Environment.NewLine +
                  "Next validation: " + (details.NextValidationAtUtc?.ToString("O") ?? "None");
    }

    /// <summary>
    /// The task page docks its toolbar at the top. After the command buttons, it appends the
    /// _recordOflDraftOnRun control to the same row.
    /// </summary>
    private UIElement TaskPage()
    {
        var page = DockPage(_tasks);
        DockPanel.SetDock(page.Toolbar, Dock.Top);
        var commandBar = Buttons(
            Button("New", () => EditTask()),
            Button("Edit", EditSelectedTask),
            Button("Copy", CopyTask),
            Button("Delete", DeleteTask),
            Button("Test configuration", ValidateTask),
            Button("Run now", RunTask),
            Button("Refresh", RefreshAll));
        commandBar.Children.Add(_recordOflDraftOnRun);
        page.Toolbar.Children.Add(commandBar);
        return page.Panel;
    }
    /// <summary>
    /// The plugin page puts all plugin actions in the toolbar row and adds a notice to the same
    /// dock panel that holds the grid.
    /// </summary>
    private UIElement PluginPage()
    {
        var page = DockPage(_plugins);
        page.Toolbar.Children.Add(Buttons(
            Button("Install .ofplugin", InstallPluginPackage),
            Button("Install from folder", InstallPluginDirectory),
            Button("Import local EXE", ImportLocalExecutable),
            Button("Create plugin task", CreatePluginTask),
            Button("Verify", ValidatePlugin),
            Button("View call guide", ViewPluginCallGuide),
            Button("Enable/disable", TogglePlugin),
            Button("Uninstall", UninstallPlugin),
            Button("Open folder", OpenPluginDirectory),
            Button("Refresh", RefreshAll)));
        var safetyNotice = new TextBlock
        {
            Text =
                "Plugins run only from the ElnoRa managed folder. Non-sensitive parameters are passed through ArgumentList, and passwords go through a one-time secure pipe rather than a concatenated shell command. Unsigned plugins are clearly marked, and passwords are never written to tasks or logs.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 8, 4, 4)
        };
        // The notice is docked to the bottom edge of the page panel, below the plugin grid.
        DockPanel.SetDock(safetyNotice, Dock.Bottom);
        page.Panel.Children.Add(safetyNotice);
        return page.Panel;
    }
    /// <summary>
    /// The VBA page is a three-row grid: modules on top at 3 star, an auto-sized toolbar, and
    /// versions below at 2 star, so spare height is split 3:2 between the two grids.
    /// </summary>
    private UIElement VbaModulePage()
    {
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

        // Exclude SourceCode and Sha256 from the grid view.
        _vbaVersions.AutoGeneratingColumn += (_, eventArgs) =>
        {
            if (eventArgs.PropertyName is "SourceCode" or "Sha256")
            {
                eventArgs.Cancel = true;
            }
        };

        // Exclude Id and DisplayLabel.
        _vbaModules.AutoGeneratingColumn += (_, eventArgs) =>
        {
            if (eventArgs.PropertyName is "Id" or "DisplayLabel")
            {
                eventArgs.Cancel = true;
            }
        };

        // Refresh versions when the module selection changes.
        _vbaModules.SelectionChanged += (_, _) => RefreshVbaVersions();

        Grid.SetRow(_vbaModules, 0);
        panel.Children.Add(_vbaModules);

        var toolbar = Buttons(
            Button("New module", () => EditVbaModule()),
            Button("Import .bas", ImportVbaBas),
            Button("Save new version", EditSelectedVbaModule),
            Button("View version", ViewVbaModuleVersion),
            Button("Restore this version", RestoreVbaModuleVersion),
            Button("Archive/restore", ToggleVbaModuleArchive),
            Button("Refresh", RefreshAll));
        toolbar.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(toolbar, 1);
        panel.Children.Add(toolbar);

        Grid.SetRow(_vbaVersions, 2);
        panel.Children.Add(_vbaVersions);

        return panel;
    }

    /// <summary>
    /// New opens the editor with no argument, while Edit passes the grid's current selection
    /// through Selected&lt;T&gt;; the schedule page below follows the same pattern.
    /// </summary>
    private UIElement WorkflowPage()
    {
        var page = DockPage(_workflows);
        page.Toolbar.Children.Add(Buttons(
            Button("New", () => EditWorkflow()),
            Button("Edit", () => EditWorkflow(Selected<WorkflowDefinition>(_workflows))),
            Button("Delete", DeleteWorkflow),
            Button("Run now", RunWorkflow),
            Button("Refresh", RefreshAll)));
        return page.Panel;
    }
    private UIElement SchedulePage()
    {
        var page = DockPage(_schedules);
        page.Toolbar.Children.Add(Buttons(
            Button("New", () => EditSchedule()),
            Button("Edit", () => EditSchedule(Selected<ScheduleDefinition>(_schedules))),
            Button("Delete", DeleteSchedule),
            Button("Refresh", RefreshAll)));
        return page.Panel;
    }
}
