/*
 * Builds a plugin task editor from a plugin manifest and turns what the user enters back into a
 * TaskDefinition. When the plugin changes, RebuildActions fills the action list and calls
 * RebuildParameters. RebuildParameters saves drafts of common values, clears the editors, asks
 * PluginManifestRules for the effective parameters and automation, and creates one editor per
 * definition in _editors. Save calls Build, which reads _editors back into JSON values and
 * credential ids, then validates the result. Secrets reach the credential store only after
 * validation passes. _editors, _commonParameterDrafts and _renderedPlugin are shared state, so
 * _editors must match the current plugin and action when Build runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Desktop;

/// <summary>
/// Produces a TaskDefinition strictly from the selected plugin manifest's editor
/// schema. Secret parameters are stored as Windows credential references; only
/// non-secret values are rendered back into the configuration.
/// </summary>
internal sealed partial class PluginTaskEditorWindow : Window
{
    private readonly IReadOnlyList<PluginRecord> _plugins;
    /// <summary>
    /// The task being edited. Build returns a copy of it made with `with`, so its Id survives and
    /// forms the credential ids. Its saved parameters seed the editors when the same plugin is
    /// chosen.
    /// </summary>
    private readonly TaskDefinition _original;
    private readonly WindowsCredentialStore _credentials;
    private readonly TextBox _name;
    private readonly TextBox _description;
    private readonly ComboBox _plugin;
    private readonly ComboBox _action;
    private readonly TextBlock _actionLabel;
    private readonly Button _callGuide;
    private readonly ComboBox _versionPolicy;
    private readonly StackPanel _parameters;
    private readonly StackPanel _folderQueuePanel;
    private readonly CheckBox _folderQueueEnabled;
    private readonly TextBox _folderQueuePaths;
    private readonly TextBox _folderDialogTimeout;
    private readonly TextBox _continuePromptTimeout;
    private readonly TextBox _folderActionTimeout;
    private readonly TextBox _folderSelectionRetries;
    private readonly TextBox _inactivity;
    private readonly TextBox _maximum;
    private readonly TextBox _retry;
    private readonly TextBox _retryDelay;
    private readonly ComboBox _failure;
    private readonly CheckBox _parallel;
    private readonly CheckBox _enabled;
    /// <summary>
    /// Keyed by parameter key, ignoring case, and rebuilt on every RebuildParameters. Build reads
    /// its values in whatever order the dictionary enumerates them.
    /// </summary>
    private readonly Dictionary<string, ParameterEditor> _editors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds values typed for the manifest's top-level (common) parameter keys, so they survive
    /// switching between actions of the same plugin version.
    /// </summary>
    private readonly Dictionary<string, ParameterEditorDraft> _commonParameterDrafts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The plugin whose editors are currently shown. RebuildParameters compares it with the new
    /// selection to decide whether the drafts still apply.
    /// </summary>
    private PluginRecord? _renderedPlugin;

    /// <summary>
    /// Save assigns this before validating, so it holds the last built definition even when
    /// validation fails and DialogResult is never set.
    /// </summary>
    public TaskDefinition Value { get; private set; }

    /// <summary>
    /// Only adds the folder-queue fields to the panel rather than creating them, so those fields
    /// must already exist when this runs. The four timeout fields sit side by side in one
    /// horizontal row.
    /// </summary>
    private void BuildFolderQueuePanel()
    {
        _folderQueuePanel.Margin = new Thickness(0, 12, 0, 4);
        _folderQueuePanel.Children.Add(new TextBlock
        {
            Text = "Plugin Built-in Folder Selection Automation",
            FontWeight = FontWeights.Bold
        });
        _folderQueuePanel.Children.Add(_folderQueueEnabled);
        _folderQueuePanel.Children.Add(new TextBlock
        {
            Text = "Folder Queue (one per line, kept in the order entered)",
            Margin = new Thickness(0, 2, 0, 2)
        });
        _folderQueuePanel.Children.Add(_folderQueuePaths);
        var addFolders = new Button
        {
            Content = "Add Folders",
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 3)
        };
        addFolders.Click += (_, _) =>
        {
            // Several folders can be picked at once. Cancelling leaves the queue text untouched.
            var picker = new OpenFolderDialog { Multiselect = true };
            if (picker.ShowDialog() == true)
                AppendFolderQueuePaths(picker.FolderNames);
        };
        _folderQueuePanel.Children.Add(addFolders);
        _folderQueuePanel.Children.Add(new TextBlock
        {
            Text = "ElnoRa only operates on folder windows newly opened by the current plugin process; it clicks \"Yes\" while the queue still has items and \"No\" after the last one completes. It stops immediately when it cannot identify the window safely.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DarkSlateBlue,
            Margin = new Thickness(0, 1, 0, 3)
        });
        var timeouts = new StackPanel { Orientation = Orientation.Horizontal };
        AddInline(timeouts, "Folder Window Seconds", _folderDialogTimeout);
        AddInline(timeouts, "Continue Prompt Seconds", _continuePromptTimeout);
        AddInline(timeouts, "Action Timeout Seconds", _folderActionTimeout);
        AddInline(timeouts, "Selection Retries", _folderSelectionRetries);
        _folderQueuePanel.Children.Add(timeouts);
    }

    /// <summary>
    /// Normalizes the existing text as it appends. Splitting on both CR and LF with
    /// RemoveEmptyEntries and TrimEntries turns "C:\a\r\n\r\n  C:\b " into two lines. Blank
    /// requested paths are dropped, but duplicates are kept, so adding C:\a again lists it twice.
    /// </summary>
    private void AppendFolderQueuePaths(IEnumerable<string> paths)
    {
        var requested = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .ToArray();
        var existing = _folderQueuePaths.Text
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _folderQueuePaths.Text = string.Join(Environment.NewLine, existing.Concat(requested));
        // Moves the caret and scroll position to the end so the newly added folders are in view.
        _folderQueuePaths.CaretIndex = _folderQueuePaths.Text.Length;
        _folderQueuePaths.ScrollToEnd();
    }

    /// <summary>
    /// The queue inputs are enabled only when the panel is visible and the checkbox is ticked. The
    /// checkbox itself stays usable so the user can turn the queue on. This must run after
    /// RebuildParameters sets the panel's visibility.
    /// </summary>
    private void UpdateFolderQueueControls()
    {
        var visible = _folderQueuePanel.Visibility == Visibility.Visible &&
                      _folderQueueEnabled.IsChecked == true;
        foreach (var control in new Control[]
        {
            _folderQueuePaths,
            _folderDialogTimeout,
            _continuePromptTimeout,
            _folderActionTimeout,
            _folderSelectionRetries
        })
            control.IsEnabled = visible;
    }

    private void RebuildActions()
    {
        // With no plugin selected, RebuildParameters still runs so stale editors are cleared and
        // the drafts are dropped.
        if (_plugin.SelectedItem is not PluginRecord plugin)
        {
            _action.ItemsSource = null;
            _action.Visibility = Visibility.Collapsed;
            _actionLabel.Visibility = Visibility.Collapsed;
            _callGuide.IsEnabled = false;
            RebuildParameters();
            return;
        }

        // A null action list counts as empty. Sorting by culture-aware name and then by ordinal Id
        // keeps the order stable when names tie.
        var actions = (plugin.Manifest.Actions ?? [])
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToArray();
        var multiAction = PluginManifestRules.IsMultiAction(plugin.Manifest);
        _action.ItemsSource = actions;
        _action.Visibility = multiAction ? Visibility.Visible : Visibility.Collapsed;
        _actionLabel.Visibility = multiAction ? Visibility.Visible : Visibility.Collapsed;
        _callGuide.IsEnabled = true;
        var originalMatches = multiAction &&
                              plugin.Id.Equals(_original.PluginId, StringComparison.OrdinalIgnoreCase) &&
                              !string.IsNullOrWhiteSpace(_original.PluginActionId);
        // Single-action manifests get no selection, so the action id is "" further on. For
        // multi-action manifests the saved action is restored when the plugin and a non-blank
        // saved id match; if that id no longer exists, FirstOrDefault yields null and nothing is
        // selected. Otherwise the first sorted action is chosen.
        _action.SelectedItem = !multiAction ? null :
            originalMatches
                ? actions.FirstOrDefault(item => item.Id.Equals(_original.PluginActionId, StringComparison.OrdinalIgnoreCase))
                : actions.FirstOrDefault();
        RebuildParameters();
    }

    private void ShowCallGuide()
    {
        if (_plugin.SelectedItem is not PluginRecord plugin) return;
        // When no action is selected, the guide is built with "" as the action id.
        var actionId = _action.SelectedItem is PluginActionDefinition selected ? selected.Id : "";
        string guide;
        try
        {
            guide = PluginCallGuide.Build(plugin.Manifest, actionId);
        }
        catch (InvalidDataException exception)
        {
            System.Windows.MessageBox.Show(
                Core.SecretRedactor.Redact(exception.Message),
                "Could not generate the usage guide",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The guide opens modally, owned by this window, in a read-only monospaced box so its text
        // layout is kept.
        var window = new Window
        {
            Title = plugin.Name + " Usage Guide",
            Width = 820,
            Height = 680,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBox
            {
                Text = guide,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                Padding = new Thickness(12)
            }
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Rebuilds the parameter editors for the selected plugin and action. Values
    /// entered for common parameters are carried over while the same plugin
    /// version stays selected; switching plugin or version starts fresh.
    /// </summary>
    private void RebuildParameters()
    {
        // Drafts must be read from the live editors before they are discarded on the next lines.
        CaptureCommonParameterDrafts();
        _parameters.Children.Clear();
        _editors.Clear();
        if (_plugin.SelectedItem is not PluginRecord plugin)
        {
            _renderedPlugin = null;
            _commonParameterDrafts.Clear();
            return;
        }
        // Drafts survive only while the Id (ignoring case) and the Version (ordinal) both stay the
        // same. Switching actions keeps them, but moving from 1.2.0 to 1.2.1 clears them.
        if (_renderedPlugin is not null &&
            (!_renderedPlugin.Id.Equals(plugin.Id, StringComparison.OrdinalIgnoreCase) ||
             !_renderedPlugin.Version.Equals(plugin.Version, StringComparison.Ordinal)))
            _commonParameterDrafts.Clear();
        _renderedPlugin = plugin;
        _parameters.Children.Add(new TextBlock
        {
            Text = $"{plugin.Manifest.Description}\nPublisher: {plugin.Publisher}; " +
                   $"declared permissions: network={plugin.Manifest.Permissions.Network}, " +
                   $"read={plugin.Manifest.Permissions.FileRead}, write={plugin.Manifest.Permissions.FileWrite}",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DarkSlateBlue,
            Margin = new Thickness(0, 0, 0, 6)
        });
        var originalMatches = _original.PluginId.Equals(plugin.Id, StringComparison.OrdinalIgnoreCase);
        var actionId = _action.SelectedItem is PluginActionDefinition selectedAction ? selectedAction.Id : "";
        var originalActionMatches = originalMatches &&
                                    actionId.Equals(_original.PluginActionId, StringComparison.OrdinalIgnoreCase);
        // These are the manifest's top-level parameter keys, the ones shared by every action, not
        // the action's effective keys.
        var effectiveKeys = (plugin.Manifest.Parameters ?? [])
            .Select(item => item.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<PluginParameterDefinition> parameters;
        PluginAutomationCapabilities automation;
        // If the rules throw, only the error text is shown and _editors stays empty, so a later
        // Build writes no parameter values. The folder-queue panel keeps its previous state.
        try
        {
            parameters = PluginManifestRules.EffectiveParameters(plugin.Manifest, actionId);
            automation = PluginManifestRules.EffectiveAutomation(plugin.Manifest, actionId);
        }
        catch (InvalidDataException exception)
        {
            _parameters.Children.Add(new TextBlock { Text = exception.Message, Foreground = Brushes.DarkRed });
            return;
        }
        var usesFolderQueue = automation.FolderSelectionQueue;
        _folderQueuePanel.Visibility = usesFolderQueue ? Visibility.Visible : Visibility.Collapsed;
        // For a new or different action the queue starts ticked whenever the automation supports
        // it. For the saved action it reflects whether the saved mode was FolderSelectionQueue.
        _folderQueueEnabled.IsChecked = usesFolderQueue && (!originalActionMatches ||
            _original.InputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue);
        // Saved input paths are restored only for the saved plugin and action; otherwise the queue
        // starts empty.
        _folderQueuePaths.Text = originalActionMatches
            ? string.Join(Environment.NewLine, _original.InputPaths)
            : "";
        UpdateFolderQueueControls();

        foreach (var definition in parameters)
        {
            // Saved values and credentials seed an editor when the plugin matches and either the
            // action matches or the key is common. For example, a common "token" saved under
            // action "export" still shows its saved credential note after switching to "import",
            // while an action-only key falls back to its default.
            var preservesSavedSchemaValue = originalMatches &&
                (originalActionMatches || effectiveKeys.Contains(definition.Key));
            var editor = CreateEditor(
                definition,
                preservesSavedSchemaValue ? _original.PluginParameters : new Dictionary<string, System.Text.Json.JsonElement>(),
                preservesSavedSchemaValue ? _original.PluginCredentialIds : new Dictionary<string, string>());
            // A draft overrides the saved value, but only for common keys, because only those were
            // captured.
            if (effectiveKeys.Contains(definition.Key) && _commonParameterDrafts.TryGetValue(definition.Key, out var draft))
                draft.Apply(editor);
            _editors[definition.Key] = new ParameterEditor(definition, editor);
        }

        if (parameters.Count == 0)
            _parameters.Children.Add(new TextBlock { Text = "This plugin has no configurable parameters." });
    }

    private void CaptureCommonParameterDrafts()
    {
        // Nothing is captured when no plugin has been rendered or its parameters failed to load.
        if (_renderedPlugin is null || _editors.Count == 0) return;
        var effectiveKeys = (_renderedPlugin.Manifest.Parameters ?? [])
            .Select(item => item.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only common keys are stored, each overwriting its earlier draft. Drafts for keys not
        // currently shown are left in place.
        foreach (var (key, editor) in _editors)
            if (effectiveKeys.Contains(key))
                _commonParameterDrafts[key] = ParameterEditorDraft.Capture(editor.Editor);
    }

    /// <summary>
    /// Adds a label (with " *" when required), the control and an optional description to
    /// _parameters. It returns the control that holds the value, which for File and Folder is the
    /// text box rather than its row. The saved value for the key wins over the manifest default.
    /// </summary>
    private FrameworkElement CreateEditor(
        PluginParameterDefinition definition,
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> values,
        IReadOnlyDictionary<string, string> credentialIds)
    {
        var requirement = definition.Required ? " *" : "";
        _parameters.Children.Add(new TextBlock { Text = definition.Label + requirement, Margin = new Thickness(0, 7, 0, 2) });
        var initialJson = values.TryGetValue(definition.Key, out var existing) ? existing : definition.DefaultValue;
        FrameworkElement editor;
        switch (definition.Type)
        {
            case PluginParameterType.Boolean:
                {
                    // Only a JSON true ticks the box, so a missing value or the string "true"
                    // leaves it unchecked.
                    var control = new CheckBox { IsChecked = initialJson is { ValueKind: System.Text.Json.JsonValueKind.True } };
                    editor = control;
                    _parameters.Children.Add(control);
                    break;
                }
            case PluginParameterType.Select:
                {
                    // The saved value is shown as text and matched against the options. If no
                    // option matches, the box stays unselected and Build omits the key.
                    var control = new ComboBox { ItemsSource = definition.Options, SelectedItem = initialJson is { } selectedValue ? ReadText(selectedValue) : null };
                    editor = control;
                    _parameters.Children.Add(control);
                    break;
                }
            case PluginParameterType.Password:
                {
                    // Passwords are never prefilled. The note tells the user that leaving the box
                    // empty keeps the saved credential, which Build does by skipping empty
                    // password boxes.
                    var password = new PasswordBox { };
                    editor = password;
                    _parameters.Children.Add(password);
                    if (credentialIds.ContainsKey(definition.Key))
                        _parameters.Children.Add(new TextBlock { Text = "A Windows credential is saved; leave empty to keep it unchanged.", Foreground = Brushes.Gray });
                    break;
                }
            case PluginParameterType.File:
            case PluginParameterType.Folder:
                {
                    var path = new TextBox { Text = initialJson is { } current ? ReadText(current) : "" };
                    var row = new DockPanel();
                    var button = new Button
                    {
                        Content = "Browse...",
                        Width = 75
                    };
                    button.Click += (_, _) => BrowsePath(path, definition);
                    DockPanel.SetDock(button, Dock.Right);
                    row.Children.Add(button);
                    row.Children.Add(path);
                    editor = path;
                    _parameters.Children.Add(row);
                    break;
                }
            // Number parameters also use a plain text box here; Build parses the text as a double.
            default:
                {
                    var control = new TextBox { Text = initialJson is { } current ? ReadText(current) : "" };
                    editor = control;
                    _parameters.Children.Add(control);
                    break;
                }
        }
        if (!string.IsNullOrWhiteSpace(definition.Description))
            _parameters.Children.Add(new TextBlock { Text = definition.Description, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray });
        return editor;
    }

    /// <summary>
    /// The file filter is built from the extensions, so [".csv", ".txt"] gives "Allowed
    /// files|*.csv;*.txt|All files|*.*", and an empty list allows *.*. Cancelling either dialog
    /// leaves the text unchanged.
    /// </summary>
    private static void BrowsePath(TextBox target, PluginParameterDefinition definition)
    {
        if (definition.Type == PluginParameterType.Folder)
        {
            var picker = new OpenFolderDialog();
            if (picker.ShowDialog() == true) target.Text = picker.FolderName;
            return;
        }
        var filter = definition.Extensions.Count == 0 ? "*.*" : string.Join(";", definition.Extensions.Select(@extension => "*" + @extension));
        var dialog = new OpenFileDialog { Filter = $"Allowed files|{filter}|All files|*.*" };
        if (dialog.ShowDialog() == true) target.Text = dialog.FileName;
    }

    private void Save()
    {
        try
        {
            // Build throws "Select a plugin." when nothing is selected, so the cast on the next
            // line only runs with a PluginRecord selected.
            Value = Build(out var pendingSecrets);
            var plugin = (PluginRecord)_plugin.SelectedItem!;
            // Task-level issues and the manifest's per-parameter issues are combined and reported
            // together, with paths required in both checks.
            var issues = TaskValidator.Validate(Value, requirePaths: true)
                .Concat(PluginManifestRules.ValidateParameterValues(
                    plugin.Manifest,
                    Value.PluginActionId,
                    Value.PluginParameters,
                    Value.PluginCredentialIds,
                    requirePaths: true))
                .ToArray();
            if (issues.Length > 0)
            {
                System.Windows.MessageBox.Show(
                    string.Join(Environment.NewLine, issues.Select(item => item.Message)),
                    "The configuration is invalid",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Secrets are written only after every check has passed, so a rejected configuration
            // never touches the credential store.
            foreach (var (credentialId, secret) in pendingSecrets)
                _credentials.Save(credentialId, secret);
            DialogResult = true;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidOperationException or InvalidDataException)
        {
            System.Windows.MessageBox.Show(
                Core.SecretRedactor.Redact(exception.Message),
                "The configuration is invalid",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    private TaskDefinition Build(out Dictionary<string, string> pendingSecrets)
    {
        var plugin = _plugin.SelectedItem as PluginRecord ?? throw new InvalidOperationException("Select a plugin.");
        var actionId = _action.SelectedItem is PluginActionDefinition action ? action.Id : "";
        PluginManifestRules.ResolveAction(plugin.Manifest, actionId);
        var parameterJson = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.OrdinalIgnoreCase);
        var originalActionMatches = _original.PluginId.Equals(plugin.Id, StringComparison.OrdinalIgnoreCase) &&
                                    _original.PluginActionId.Equals(actionId, StringComparison.OrdinalIgnoreCase);
        var originalPluginMatches = _original.PluginId.Equals(plugin.Id, StringComparison.OrdinalIgnoreCase);
        var sharedKeys = (plugin.Manifest.Parameters ?? [])
            .Select(parameter => parameter.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Starts from the saved credential ids for the same plugin: all of them when the action
        // also matches, only common keys otherwise. An untouched password box therefore keeps its
        // existing credential.
        var credentialIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (originalPluginMatches)
            foreach (var (key, credentialId) in _original.PluginCredentialIds)
                if (originalActionMatches || sharedKeys.Contains(key)) credentialIds[key] = credentialId;
        pendingSecrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var editor in _editors.Values)
        {
            var definition = editor.Definition;
            switch (editor.Editor)
            {
                // Empty password boxes match no case, so their key keeps whatever id was carried
                // over above.
                case PasswordBox password when !string.IsNullOrEmpty(password.Password):
                    {
                        var isMultiAction = PluginManifestRules.IsMultiAction(plugin.Manifest);
                        var disambiguator = sharedKeys.Contains(definition.Key) ? "common" : actionId;
                        // For task id G, a multi-action common key "apiKey" becomes
                        // "plugin:G:common:apiKey", an action-only key under action "sync" becomes
                        // "plugin:G:sync:apiKey", and a single-action plugin uses
                        // "plugin:G:apiKey". The secret waits in pendingSecrets until Save has
                        // validated the task.
                        var credentialId = isMultiAction
                            ? $"plugin:{_original.Id:N}:{disambiguator}:{definition.Key}"
                            : $"plugin:{_original.Id:N}:{definition.Key}";
                        credentialIds[definition.Key] = credentialId;
                        pendingSecrets[credentialId] = password.Password;
                        break;
                    }
                // A checkbox always writes a value, including false.
                case CheckBox checkBox:
                    parameterJson[definition.Key] = System.Text.Json.JsonSerializer.SerializeToElement(checkBox.IsChecked == true);
                    break;
                case ComboBox combo:
                    // With no option selected the key is left out of the parameters.
                    if (combo.SelectedItem is not string chosen) break;
                    parameterJson[definition.Key] = System.Text.Json.JsonSerializer.SerializeToElement(chosen);
                    break;
                case TextBox text:
                    // Blank text leaves the key out. Numbers are parsed with the invariant
                    // culture, so "1.5" works and "1,5" throws a FormatException that Save
                    // reports.
                    if (string.IsNullOrWhiteSpace(text.Text)) break;
                    parameterJson[definition.Key] = definition.Type == PluginParameterType.Number
                        ? System.Text.Json.JsonSerializer.SerializeToElement(double.Parse(text.Text, System.Globalization.CultureInfo.InvariantCulture))
                        : System.Text.Json.JsonSerializer.SerializeToElement(text.Text.Trim());
                    break;
            }
        }
        // Falls back to CompatibleLatest when no policy is selected.
        var policy = _versionPolicy.SelectedItem as PluginVersionPolicy? ?? PluginVersionPolicy.CompatibleLatest;
        var effectiveParameters = PluginManifestRules.EffectiveParameters(plugin.Manifest, actionId);
        var effectiveKeys = effectiveParameters
            .Select(item => item.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Drops carried-over credential ids whose key the current action no longer declares, such
        // as a common key removed from a newer manifest.
        foreach (var staleKey in credentialIds.Keys
                     .Where(key => !effectiveKeys.Contains(key))
                     .ToArray())
            credentialIds.Remove(staleKey);
        var automation = PluginManifestRules.EffectiveAutomation(plugin.Manifest, actionId);
        var folderQueueSelected = automation.FolderSelectionQueue &&
                                  _folderQueueEnabled.IsChecked == true;
        // Queue paths are split the same way AppendFolderQueuePaths normalizes them. With the
        // queue off, no input paths are stored.
        var queuedPaths = folderQueueSelected
            ? _folderQueuePaths.Text
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [];
        // Every field not listed keeps its value from the original, including Id. The macro and
        // workbook fields are reset because the task now runs as an executable plugin.
        return _original with
        {
            Name = _name.Text.Trim(),
            Description = _description.Text.Trim(),
            TaskKind = AutomationTaskKind.ExecutablePlugin,
            Engine = SpreadsheetEngineKind.Executable,
            FallbackEngine = FallbackEngineKind.None,
            Compatibility = EngineCompatibility.ExcelOnly,
            WorkbookPath = "",
            MacroEntry = "",
            MacroSource = MacroSourceKind.Workbook,
            InlineVbaCode = "",
            VbaModules = [],
            VbaEntryModuleId = null,
            MacroInvocationMode = MacroInvocationMode.ElnoRaProtocol,
            InputIterationMode = InputIterationMode.RunOnce,
            InputPathHandlingMode = folderQueueSelected
                ? InputPathHandlingMode.FolderSelectionQueue
                : InputPathHandlingMode.ExpandFoldersIntoFiles,
            FolderSelectionQueue = new FolderSelectionQueueDefinition
            {
                FolderDialogTimeoutSeconds = Number(_folderDialogTimeout.Text, 120),
                ContinuePromptTimeoutSeconds = Number(_continuePromptTimeout.Text, 30),
                ActionTimeoutSeconds = Number(_folderActionTimeout.Text, 10),
                SelectionRetryCount = Number(_folderSelectionRetries.Text, 2)
            },
            InputPaths = queuedPaths,
            OutputPath = null,
            PluginId = plugin.Id,
            PluginActionId = actionId,
            PluginVersionPolicy = policy,
            PluginVersion = policy == PluginVersionPolicy.Exact ? plugin.Version : "",
            PluginParameters = parameterJson,
            PluginCredentialIds = credentialIds,
            MacroCredentialId = null,
            OpenCredentialId = null,
            InactivityTimeoutMinutes = Number(_inactivity.Text, 30),
            MaxRuntimeMinutes = Number(_maximum.Text, 60),
            RetryCount = Number(_retry.Text, 0),
            RetryDelaySeconds = Number(_retryDelay.Text, 60),
            FailurePolicy = _failure.SelectedItem as FailurePolicy? ?? FailurePolicy.Continue,
            AllowParallel = _parallel.IsChecked == true,
            Enabled = _enabled.IsChecked == true,
            Version = _original.Version + (_original.Name.Length == 0 ? 0 : 1)
        };
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.50 stays "1.50". Objects, arrays and null become "".
    /// </summary>
    private static string ReadText(System.Text.Json.JsonElement value) => value.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => value.GetString() ?? "",
        System.Text.Json.JsonValueKind.Number => value.GetRawText(),
        System.Text.Json.JsonValueKind.True => "true",
        System.Text.Json.JsonValueKind.False => "false",
        _ => ""
    };
    /// <summary>
    /// Uses int.TryParse with the current culture, so "12.5" or an empty string returns the
    /// fallback.
    /// </summary>
    private static int Number(string value, int fallback) => int.TryParse(value, out var number) ? number : fallback;
    /// <summary>
    /// Stacks a label above a field, with spacing matching the parameter labels.
    /// </summary>
    private static void Add(Panel panel, string label, UIElement field)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 3) });
        panel.Children.Add(field);
    }

    /// <summary>
    /// Wraps a label and its field in a fixed 155-wide segment so several fit on one horizontal
    /// row.
    /// </summary>
    private static void AddInline(Panel panel, string label, Control field)
    {
        var segment = new StackPanel { Width = 155, Margin = new Thickness(0, 4, 8, 4) };
        segment.Children.Add(new TextBlock { Text = label });
        segment.Children.Add(field);
        panel.Children.Add(segment);
    }

    /// <summary>
    /// Pairs a definition with its value-holding control so Build knows each key and type without
    /// looking it up again.
    /// </summary>
    private sealed record ParameterEditor(PluginParameterDefinition Definition, FrameworkElement Editor);

    /// <summary>
    /// One parameter editor surface's entered value before `Build()` converts it
    /// to JSON or a Credential Manager secret. Enumeration/Boolean values travel
    /// as a string/nullable bool so the captured value never needs a live control.
    /// </summary>
    private sealed record ParameterEditorDraft(string? Text, bool? IsChecked)
    {
        /// <summary>
        /// A PasswordBox draft holds the typed password, and the checkbox state stays nullable. An
        /// unrecognized control yields an empty draft.
        /// </summary>
        public static ParameterEditorDraft Capture(FrameworkElement editor) => editor switch
        {
            PasswordBox password => new ParameterEditorDraft(password.Password, null),
            TextBox text => new ParameterEditorDraft(text.Text, null),
            ComboBox combo => new ParameterEditorDraft(combo.SelectedItem as string, null),
            CheckBox checkBox => new ParameterEditorDraft(null, checkBox.IsChecked),
            _ => new ParameterEditorDraft(null, null)
        };

        /// <summary>
        /// Applies a draft by control type. A draft taken from a different kind of control writes
        /// "" into text and password boxes, while a null Text clears a combo selection.
        /// </summary>
        public void Apply(FrameworkElement editor)
        {
            switch (editor)
            {
                case PasswordBox password:
                    password.Password = Text ?? "";
                    break;
                case TextBox text:
                    text.Text = Text ?? "";
                    break;
                case ComboBox combo:
                    combo.SelectedItem = Text;
                    break;
                case CheckBox checkBox:
                    checkBox.IsChecked = IsChecked;
                    break;
            }
        }
    }
}
