/*
 * Builds the plugin task editor as one scrolling form for the task name, plugin, action, version
 * policy, parameters, folder-queue settings, limits and flags, seeded from the given task or a new
 * one. Choosing a plugin calls RebuildActions, and choosing an action calls RebuildParameters, so
 * the action list and parameter area follow the plugin selection. These handlers are attached only
 * after every control exists. The initial plugin is then selected so the chain runs once at
 * startup. The Save button calls Save.
 */
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Desktop;

internal sealed partial class PluginTaskEditorWindow
{
    public PluginTaskEditorWindow(IReadOnlyList<PluginRecord> plugins, TaskDefinition? task, string preferredPluginId,
        WindowsCredentialStore credentials)
    {
        _plugins = plugins;
        // A null task is replaced by a new TaskDefinition, so every field below can read its
        // starting value from _original. The title still tests the argument to tell a new task
        // from an edit.
        _original = task ?? new TaskDefinition();
        _credentials = credentials;
        // Until Value is reassigned, the caller reading it gets back the task it passed in, or the
        // new default one.
        Value = _original;
        Title = task is null ? "New plugin task" : $"Edit plugin task: {task.Name}";
        Width = 820;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _name = new TextBox { Text = _original.Name };
        _description = new TextBox { Text = _original.Description };
        _plugin = new ComboBox { ItemsSource = _plugins, DisplayMemberPath = nameof(PluginRecord.DisplayLabel) };
        _action = new ComboBox { DisplayMemberPath = nameof(PluginActionDefinition.Name) };
        _actionLabel = new TextBlock { Text = "Plugin action", Margin = new Thickness(0, 7, 0, 3) };
        _callGuide = new Button { Content = "View call guide", Width = 130, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        _callGuide.Click += (_, _) => ShowCallGuide();
        _versionPolicy = new ComboBox { ItemsSource = Enum.GetValues<PluginVersionPolicy>(), SelectedItem = _original.PluginVersionPolicy };
        _parameters = new StackPanel();
        _folderQueuePanel = new StackPanel { Visibility = Visibility.Collapsed };
        _folderQueueEnabled = new CheckBox { Content = "Let ElnoRa answer the plugin's folder dialogs from this queue", Margin = new Thickness(0, 4, 0, 4) };
        // Checked and Unchecked call the same update, so the queue controls follow the checkbox in
        // both directions.
        _folderQueueEnabled.Checked += (_, _) => UpdateFolderQueueControls();
        _folderQueueEnabled.Unchecked += (_, _) => UpdateFolderQueueControls();
        _folderQueuePaths = new TextBox { AcceptsReturn = true, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _folderDialogTimeout = new TextBox { Text = _original.FolderSelectionQueue.FolderDialogTimeoutSeconds.ToString() };
        _continuePromptTimeout = new TextBox { Text = _original.FolderSelectionQueue.ContinuePromptTimeoutSeconds.ToString() };
        _folderActionTimeout = new TextBox { Text = _original.FolderSelectionQueue.ActionTimeoutSeconds.ToString() };
        _folderSelectionRetries = new TextBox { Text = _original.FolderSelectionQueue.SelectionRetryCount.ToString() };
        _inactivity = new TextBox { Text = _original.InactivityTimeoutMinutes.ToString() };
        _maximum = new TextBox { Text = _original.MaxRuntimeMinutes.ToString() };
        _retry = new TextBox { Text = _original.RetryCount.ToString() };
        _retryDelay = new TextBox { Text = _original.RetryDelaySeconds.ToString() };
        _failure = new ComboBox { ItemsSource = Enum.GetValues<FailurePolicy>(), SelectedItem = _original.FailurePolicy };
        _parallel = new CheckBox { Content = "Allow parallel runs", IsChecked = _original.AllowParallel, Margin = new Thickness(0, 8, 0, 0) };
        _enabled = new CheckBox { Content = "Enabled", IsChecked = _original.Enabled, Margin = new Thickness(0, 4, 0, 0) };
        BuildFolderQueuePanel();

        var panel = new StackPanel { Margin = new Thickness(16) };
        Add(panel, "Task name", _name);
        Add(panel, "Description", _description);
        Add(panel, "Plugin", _plugin);
        panel.Children.Add(_actionLabel);
        panel.Children.Add(_action);
        panel.Children.Add(_callGuide);
        Add(panel, "Version policy", _versionPolicy);
        panel.Children.Add(new TextBlock { Text = "Parameters", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4) });
        panel.Children.Add(_parameters);
        panel.Children.Add(_folderQueuePanel);
        var limits = new WrapPanel();
        AddInline(limits, "Inactivity timeout (minutes)", _inactivity);
        AddInline(limits, "Maximum runtime (minutes)", _maximum);
        AddInline(limits, "Retries", _retry);
        AddInline(limits, "Retry delay (seconds)", _retryDelay);
        panel.Children.Add(limits);
        Add(panel, "Failure policy", _failure);
        panel.Children.Add(_parallel);
        panel.Children.Add(_enabled);
        var save = new Button { Content = "Save", Width = 110, Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, IsDefault = true };
        save.Click += (_, _) => Save();
        panel.Children.Add(save);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The handlers are wired after the layout is built, so the selection made just below
        // already finds every control that RebuildActions and RebuildParameters may touch.
        _plugin.SelectionChanged += (_, _) => RebuildActions();
        _action.SelectionChanged += (_, _) => RebuildParameters();
        // A non-blank preferredPluginId takes precedence over the task's own PluginId.
        var preferred = string.IsNullOrWhiteSpace(preferredPluginId) ? _original.PluginId : preferredPluginId;
        // There are three tries, in order. The first is the same id, ignoring case, with the
        // task's exact version, or with any version when the task stores none. The second is the
        // same id with any version. The third is the first plugin in the list. Example: preferred
        // id 'abc' with stored version 1.2 picks 'ABC' 1.2 if listed, else 'abc' 1.3, else the
        // first entry.
        _plugin.SelectedItem = _plugins.FirstOrDefault(item =>
                                   item.Id.Equals(preferred, StringComparison.OrdinalIgnoreCase) &&
                                   (string.IsNullOrWhiteSpace(_original.PluginVersion) ||
                                    item.Version.Equals(_original.PluginVersion, StringComparison.Ordinal)))
                               ?? _plugins.FirstOrDefault(item => item.Id.Equals(preferred, StringComparison.OrdinalIgnoreCase))
                               ?? _plugins.FirstOrDefault();
        // If nothing was selected, for example because the plugin list is empty, SelectedItem
        // stays null and SelectionChanged never fires. RebuildActions is therefore called directly
        // so it still runs once.
        if (_plugin.SelectedItem is null) RebuildActions();
    }
}
