/*
 * Handles the main window's plugin lifecycle, plugin task editing, engine probing and scheduler
 * control, and provides static helpers that turn statuses into labels and brushes and build the
 * dashboard's controls. Most handlers follow the same path: collect input through a modal dialog,
 * call PluginPackageService or _repository, then call RefreshAll so the window shows the new
 * state. Handlers built with the Button helper run inside its catch block, so an exception thrown
 * by a service appears as an error message box instead of escaping the click. The formatting
 * helpers are pure and share no state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ElnoRa.Core;
using ElnoRa.Contracts;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;
using ElnoRa.Engines;
using Microsoft.Win32;

namespace ElnoRa.Desktop;

public sealed partial class MainWindow : Window
{
    // ---------------------------------------------------- plugins/probe
    private void InstallPluginPackage()
    {
        // The filter lists .ofplugin first, then .zip, then any file.
        var d = new OpenFileDialog
        {
            Filter = "ElnoRa plugin package|*.ofplugin|ZIP archive|*.zip|All files|*.*"
        };
        // ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
        if (d.ShowDialog() != true)
        {
            return;
        }

        var service = new PluginPackageService(_paths, _repository);
        // The manifest is read from the package before anything is installed, so the confirmation
        // can show its name, permissions and admin requirement. Installation runs only if the user
        // answers Yes.
        var manifest = service.InspectPackage(d.FileName);
        if (!ConfirmPluginInstall(manifest, "custom unsigned package"))
        {
            return;
        }

        // The package is always installed as PluginSourceType.Custom, matching the "custom
        // unsigned package" label shown in the confirmation.
        var plugin = service.InstallFromPackage(d.FileName, PluginSourceType.Custom);
        MessageBox.Show($"Installed: {plugin.Name} v{plugin.Version}\nSource: {plugin.SourceLabel}",
            "ElnoRa");
        // Reloads the window's lists so the new plugin appears.
        RefreshAll();
    }
    private void InstallPluginDirectory()
    {
        // Mirrors the package flow: inspect the folder, confirm, then install it as a Custom
        // source.
        var d = new OpenFolderDialog { Multiselect = false };
        if (d.ShowDialog() != true)
        {
            return;
        }

        var service = new PluginPackageService(_paths, _repository);
        var manifest = service.InspectDirectory(d.FolderName);
        if (!ConfirmPluginInstall(manifest, "custom unsigned directory"))
        {
            return;
        }
        var plugin = service.InstallFromDirectory(d.FolderName, PluginSourceType.Custom);
        MessageBox.Show($"Installed: {plugin.Name} v{plugin.Version}", "ElnoRa");
        RefreshAll();
    }
    private void ImportLocalExecutable()
    {
        // The check reads the saved settings, so developer mode switched on but not yet saved
        // still blocks the import, as the message explains.
        if (!DeveloperModePolicy.CanImportLocalExecutable(_repository.GetSettings()))
        {
            MessageBox.Show("Enable developer mode in \"Settings\" and save first. The first activation requires Windows administrator confirmation.",
                "ElnoRa", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var d = new OpenFileDialog { Filter = "Windows program|*.exe" };
        if (d.ShowDialog() != true)
        {
            return;
        }
        // A second modal dialog collects manifest values for the chosen .exe. Its Value is used
        // only if that dialog also returns true.
        var dialog = new LocalPluginManifestWindow(d.FileName) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var plugin = new PluginPackageService(_paths, _repository).CreateFromExecutable(
            d.FileName, dialog.Value);
        MessageBox.Show($"Imported unsigned local plugin: {plugin.Name} v{plugin.Version}",
            "ElnoRa");
        RefreshAll();
    }
    private void CreatePluginTask()
    {
        var selected = Selected<PluginRecord>(_plugins);
        // With no plugin selected, the empty string is passed as the preferred plugin id.
        EditPluginTask(null, selected?.Id ?? "");
    }
    private void EditPluginTask(TaskDefinition? task, string preferredPluginId)
    {
        // Only plugins that are both enabled and marked Valid are offered. Disabled plugins and
        // plugins that failed validation never reach the editor.
        var plugins = _repository.ListPlugins().Where(static item =>
                item.IsEnabled && item.ValidationStatus == PluginValidationStatus.Valid)
            .ToArray();
        // With no eligible plugin the editor is never opened, and the user is sent to the Plugin
        // Center.
        if (plugins.Length == 0)
        {
            MessageBox.Show("Install and enable at least one valid plugin in \"Plugin Center\" first.",
                "ElnoRa");
            return;
        }
        // A null task opens the editor for a new task. The credential store is handed to the
        // editor.
        var editor = new PluginTaskEditorWindow(plugins, task, preferredPluginId,
            new WindowsCredentialStore())
        { Owner = this };
        if (editor.ShowDialog() != true)
        {
            return;
        }
        // The edited task is saved only if this compatibility check passes; otherwise the edit is
        // discarded.
        if (!EnsureAgentCompatibility(editor.Value))
        {
            return;
        }
        _repository.SaveTask(editor.Value);
        // The event records the engine as Executable and packs the plugin id, action id and
        // version policy into Action, for example "PLUGIN id=p1; action=a2; policy=…".
        _repository.AddEvent(new TaskEventRecord
        {
            EventCode = "TASK_CREATED",
            TaskName = editor.Value.Name,
            Engine = SpreadsheetEngineKind.Executable.ToString(),
            Action = $"PLUGIN id={editor.Value.PluginId}; action={editor.Value.PluginActionId}; " +
                $"policy={editor.Value.PluginVersionPolicy}"
        });
        RefreshAll();
    }
    private void ValidatePlugin()
    {
        // The empty property pattern matches only a non-null selection, so the method returns when
        // nothing is selected.
        if (Selected<PluginRecord>(_plugins) is not { } plugin)
        {
            return;
        }

        // ValidateInstalled returns the updated record. Its status decides both the message text
        // and the icon: information for Valid, a warning with the validation message otherwise.
        var updated = new PluginPackageService(_paths, _repository)
            .ValidateInstalled(plugin.Id, plugin.Version);
        MessageBox.Show(updated.ValidationStatus == PluginValidationStatus.Valid
                ? "The plugin manifest, entry path and integrity check passed."
                : updated.ValidationMessage,
            "ElnoRa", MessageBoxButton.OK,
            updated.ValidationStatus == PluginValidationStatus.Valid
                ? MessageBoxImage.Information : MessageBoxImage.Warning);
        RefreshAll();
    }
    private void TogglePlugin()
    {
        if (Selected<PluginRecord>(_plugins) is not { } plugin)
        {
            return;
        }

        // Flips the current enabled flag of the selected record.
        new PluginPackageService(_paths, _repository).SetEnabled(plugin, !plugin.IsEnabled);
        RefreshAll();
    }
    private void UninstallPlugin()
    {
        // The || short-circuits, so the confirmation appears only when a plugin is actually
        // selected.
        if (Selected<PluginRecord>(_plugins) is not { } plugin ||
            !Confirm($"Uninstall plugin \"{plugin.Name} v{plugin.Version}\"?\n" +
                "The managed plugin directory will be deleted; the request is refused while enabled tasks or running instances exist."))
        {
            return;
        }

        new PluginPackageService(_paths, _repository).Uninstall(plugin);
        RefreshAll();
    }
    private void OpenPluginDirectory()
    {
        if (Selected<PluginRecord>(_plugins) is { } plugin)
        {
            OpenDirectory(plugin.InstallPath);
        }
    }
    private void ViewPluginCallGuide()
    {
        if (Selected<PluginRecord>(_plugins) is not { } plugin)
        {
            return;
        }

        // The guide is built from the manifest alone, with null as the second argument. It is
        // shown read-only in a monospaced, wrapping text box.
        var text = PluginCallGuide.Build(plugin.Manifest, null);
        var editor = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            Padding = new Thickness(12)
        };
        var window = new Window
        {
            Title = $"{plugin.Name} usage guide",
            Width = 860,
            Height = 700,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = editor
        };
        // Modal and centred on the main window, so the main window stays blocked until the guide
        // is closed.
        window.ShowDialog();
    }
    private static bool ConfirmPluginInstall(PluginManifest manifest, string source)
    {
        // For a multi-action manifest the invocation line shows the action count, and a null
        // Actions list counts as 0. Any other manifest is shown as "single task".
        var summary = $"Name: {manifest.Name}\nVersion: {manifest.Version}\n" +
            $"Publisher: {manifest.Publisher}\nSource: {source}\n" +
            $"Invocation mode: {(PluginManifestRules.IsMultiAction(manifest) ? $"multi-action ({manifest.Actions?.Count ?? 0})" : "single task")}\n" +
            $"Network: {manifest.Permissions.Network}\nFile read: {manifest.Permissions.FileRead}\nFile write: {manifest.Permissions.FileWrite}\n" +
            $"Requires administrator: {manifest.RequiresAdmin}\n\n";
        // Returns true only for Yes; closing the box counts as a refusal.
        return MessageBox.Show(summary +
            "A custom plugin can access data with the current Windows user's permissions. Confirm installation?",
            "Plugin installation confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes;
    }
    private void ProbeEngines()
    {
        // Every probe result is stored as an engine capability before the view refreshes.
        foreach (var item in EngineFactory.ProbeAll())
        {
            _repository.SaveEngineCapability(item);
        }
        RefreshAll();
    }
    private void TogglePause()
    {
        var settings = _repository.GetSettings();
        // The record 'with' expression copies the settings and flips only SchedulerPaused, so each
        // call toggles the pause.
        _repository.SaveSettings(settings with { SchedulerPaused = !settings.SchedulerPaused });
        RefreshAll();
    }
    private void RecoverScheduler()
    {
        if (!Confirm("The database will be backed up first, then stale resource locks are released and schedulable tasks recovered." +
            Environment.NewLine + "Workers that are running normally will not be terminated. Continue?"))
        {
            return;
        }

        // Passing createBackup: true makes the report carry a BackupPath, which is shown to the
        // user below.
        var report = _repository.ReconcileSchedulerState(createBackup: true);
        // The agent is started after reconciliation so scheduling resumes on the repaired state.
        // The report appears only after the lists have refreshed.
        Program.StartAgent(_paths);
        RefreshAll();
        MessageBox.Show(
            $"Scheduler recovery complete: {report.TotalChanges} items repaired." + Environment.NewLine +
            $"Locks released {report.ReleasedResourceLocks}; " +
            $"resource waiting→Ready {report.WaitingReturnedToReady}; " +
            $"retrying→Ready {report.RetryingReturnedToReady}; " +
            $"leftover workflow tasks ended {report.WorkflowTasksSkipped}." + Environment.NewLine +
            "Database backup: " + report.BackupPath,
            "ElnoRa safe scheduler recovery", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    private static string DisplayVersion()
    {
        var version = ElnoRaVersion.Current;
        // A negative build number is shown as 0, so version 2.3 with build -1 becomes "2.3.0".
        var build = version.Build < 0 ? 0 : version.Build;
        return $"{version.Major}.{version.Minor}.{build}";
    }

    /// <summary>
    /// Matching is case-insensitive because of ToUpperInvariant. "FAILING" is shown as "Stopping",
    /// an unknown non-blank status passes through unchanged, and a blank one becomes "Unknown".
    /// </summary>
    private static string WorkflowStatusText(string status) => status.ToUpperInvariant() switch
    {
        "RUNNING" => "Running",
        "CANCELLING" => "Cancelling",
        "FAILING" => "Stopping",
        "SUCCEEDED" => "Succeeded",
        "FAILED" => "Failed",
        "CANCELLED" => "Cancelled",
        "NEEDS_REVIEW" => "Needs review",
        _ => string.IsNullOrWhiteSpace(status) ? "Unknown" : status
    };

    /// <summary>
    /// Unknown statuses share the grey of CANCELLED, while the three in-progress states share
    /// orange.
    /// </summary>
    private static Brush WorkflowStatusBrush(string status) => status.ToUpperInvariant() switch
    {
        "SUCCEEDED" => Brushes.SeaGreen,
        "FAILED" => Brushes.Firebrick,
        "CANCELLED" => Brushes.SlateGray,
        "NEEDS_REVIEW" => Brushes.DarkViolet,
        "RUNNING" or "FAILING" or "CANCELLING" => Brushes.DarkOrange,
        _ => Brushes.SlateGray
    };
    /// <summary>
    /// An enum value without its own arm falls back to its ToString name.
    /// </summary>
    private static string TaskStatusText(TaskRunStatus status) => status switch
    {
        TaskRunStatus.Pending => "Waiting on dependencies",
        TaskRunStatus.Ready => "Ready to run",
        TaskRunStatus.WaitingForResource => "Waiting for resources",
        TaskRunStatus.WaitingForLicense => "Waiting for license recovery",
        TaskRunStatus.Running => "Running",
        TaskRunStatus.Stalled => "Possibly stalled",
        TaskRunStatus.Cancelling => "Cancelling",
        TaskRunStatus.Retrying => "Waiting to retry",
        TaskRunStatus.Succeeded => "Succeeded",
        TaskRunStatus.Failed => "Failed",
        TaskRunStatus.TimedOut => "Timed out",
        TaskRunStatus.Skipped => "Skipped",
        TaskRunStatus.Cancelled => "Cancelled",
        TaskRunStatus.FailedRecovery => "Recovery failed",
        TaskRunStatus.Blocked => "Blocked",
        TaskRunStatus.NeedsReview => "Needs review",
        _ => status.ToString()
    };

    /// <summary>
    /// Gives a longer process sentence for each status. A value without its own arm gets a generic
    /// "waiting" line instead of its enum name.
    /// </summary>
    private static string TaskProcessFallback(TaskRunStatus status) => status switch
    {
        TaskRunStatus.Pending => "Waiting for upstream subtasks to finish",
        TaskRunStatus.Ready => "Queued for execution",
        TaskRunStatus.WaitingForResource => "Waiting for Office or file resources",
        TaskRunStatus.WaitingForLicense => "The task continues automatically once the local license state recovers or the feature entitlement updates; subtasks need no separate activation",
        TaskRunStatus.Running => "Running",
        TaskRunStatus.Stalled => "Checking for a stall",
        TaskRunStatus.Cancelling => "Cancelling safely",
        TaskRunStatus.Retrying => "Waiting for the next retry",
        TaskRunStatus.Succeeded => "Finished",
        TaskRunStatus.Failed => "Execution failed",
        TaskRunStatus.TimedOut => "Execution timed out",
        TaskRunStatus.Skipped => "Skipped by the workflow",
        TaskRunStatus.Cancelled => "Task cancelled",
        TaskRunStatus.FailedRecovery => "Recovery failed",
        TaskRunStatus.Blocked => "Task blocked",
        TaskRunStatus.NeedsReview => "The external result is uncertain and needs manual confirmation",
        _ => "Waiting for a status update"
    };

    /// <summary>
    /// Pending, Ready, WaitingForResource and any unlisted value fall through to DodgerBlue, while
    /// WaitingForLicense is grouped with the orange in-progress states.
    /// </summary>
    private static Brush TaskStatusBrush(TaskRunStatus status) => status switch
    {
        TaskRunStatus.Succeeded => Brushes.SeaGreen,
        TaskRunStatus.Failed or TaskRunStatus.TimedOut or TaskRunStatus.FailedRecovery or TaskRunStatus.Blocked => Brushes.Firebrick,
        TaskRunStatus.NeedsReview => Brushes.DarkViolet,
        TaskRunStatus.Running or TaskRunStatus.Stalled or TaskRunStatus.Cancelling or TaskRunStatus.Retrying
            or TaskRunStatus.WaitingForLicense => Brushes.DarkOrange,
        TaskRunStatus.Skipped or TaskRunStatus.Cancelled => Brushes.SlateGray,
        _ => Brushes.DodgerBlue
    };

    /// <summary>
    /// Null is shown as an em dash. Times are converted to local time and shown without the year.
    /// </summary>
    private static string FormatTime(DateTimeOffset? value) =>
        value is null ? "—" : value.Value.ToLocalTime().ToString("MM-dd HH:mm:ss");

    /// <summary>
    /// Line breaks become spaces before trimming, so multi-line text fits one grid cell. Text
    /// longer than the limit is cut and gets an ellipsis: a 100-character value with the default 96
    /// becomes 96 characters plus "…", 97 in total.
    /// </summary>
    private static string Compact(string? value, int maximumLength = 96)
    {
        var single = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return single.Length <= maximumLength ? single : single[..maximumLength] + "…";
    }

    /// <summary>
    /// Only size, weight and margin are set here. MetricCard assigns the foreground later.
    /// </summary>
    private static TextBlock MetricText() => new()
    {
        FontSize = 23,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 5, 0, 0)
    };

    /// <summary>
    /// The caller's TextBlock is placed inside the card, and its Foreground is overwritten with the
    /// accent colour.
    /// </summary>
    private static Border MetricCard(string title, TextBlock value, Color accent)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(Color.FromRgb(91, 101, 115))
        });
        value.Foreground = new SolidColorBrush(accent);
        panel.Children.Add(value);
        // The bottom border is 3 units thick against 1 on the other sides, which gives the card a
        // heavier base line.
        return new Border
        {
            Width = 238,
            MinHeight = 82,
            Margin = new Thickness(0, 0, 12, 10),
            Padding = new Thickness(14, 11, 14, 11),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(218, 224, 232)),
            BorderThickness = new Thickness(1, 1, 1, 3),
            CornerRadius = new CornerRadius(10),
            Child = panel
        };
    }

    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(35, 45, 59))
    };

    /// <summary>
    /// Each tuple becomes a text column bound by property path, so the paths must match the row
    /// item's property names.
    /// </summary>
    private static void ConfigureDashboardGrid(DataGrid grid,
        params (string Header, string Binding, DataGridLength Width)[] columns)
    {
        grid.AutoGenerateColumns = false;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        grid.RowHeaderWidth = 0;
        grid.AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(248, 250, 252));
        grid.HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(229, 233, 239));
        foreach (var item in columns)
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = item.Header,
                Binding = new Binding(item.Binding),
                Width = item.Width
            });
        }
        // BasedOn takes the application's DataGridRow style when one exists, so theme settings are
        // kept. Without Application.Current or the resource, BasedOn is null.
        var style = new Style(typeof(DataGridRow))
        {
            BasedOn = Application.Current?.TryFindResource(typeof(DataGridRow)) as Style
        };
        // Each row's text colour is bound to the item's StatusBrush property, so items shown in
        // these grids need that property.
        style.Setters.Add(new Setter(Control.ForegroundProperty,
            new Binding("StatusBrush")));
        grid.RowStyle = style;
    }

    /// <summary>
    /// The controls strip is docked at the top. Content is added last, so it fills the remaining
    /// space. Both panels are returned so callers can add buttons to the strip.
    /// </summary>
    private static DockResult DockPage(UIElement content)
    {
        var panel = new DockPanel();
        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(controls, Dock.Top);
        panel.Children.Add(controls);
        panel.Children.Add(content);
        return new DockResult(panel, controls);
    }

    /// <summary>
    /// Lays out the buttons left to right in the order given.
    /// </summary>
    private static StackPanel Buttons(params Button[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in buttons)
        {
            panel.Children.Add(button);
        }
        return panel;
    }

    private static Button Button(string text, Action action)
    {
        // Inside this method the name Button in 'new Button' still resolves to the WPF type, not
        // to this helper.
        var button = new Button
        {
            Content = text,
            MinWidth = 92,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(10, 5, 10, 5)
        };
        // Any exception from the action is caught here. The window stays open and the user sees
        // the message in an error box.
        button.Click += (_, _) =>
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // Only the exception message is shown, and it is first passed through
                // SecretRedactor.Redact.
                MessageBox.Show(SecretRedactor.Redact(exception.Message), "ElnoRa",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        return button;
    }
}
