/*
 * Runs a modal editor for one TaskDefinition. Load copies the original task into the controls, and
 * UpdateModeUi then enables or hides controls to match the chosen macro source, input handling,
 * iteration and invocation. Build reads the controls back into a copy of the original made with a
 * with-expression, and OnSave validates that copy before closing the dialog. For module-library
 * sources, the module selection feeds the entry-module list through UpdateEntryModules.
 * UpdateModuleMacroEntries then fills the macro list from the entry module's procedures, using
 * either the current version or the pinned one. The _loading flag stops automatic module selection
 * while Load is writing the controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ElnoRa.Core;

namespace ElnoRa.Desktop;

internal sealed partial class TaskEditorWindow : Window
{
    /// <summary>
    /// Task being edited. Build starts from a copy of it, so properties the dialog never sets carry
    /// over unchanged. Its Name also marks a new task: an empty name means new, which affects the
    /// invocation default and the version bump.
    /// </summary>
    private readonly TaskDefinition _original;
    /// <summary>
    /// Catalog entries offered in the module list. Load preselects those whose Id appears in the
    /// original's module references.
    /// </summary>
    private readonly IReadOnlyList<VbaModuleCatalogItem> _availableModules;
    /// <summary>
    /// Last non-blank macro picked from a module list. When the entry module or version changes, a
    /// procedure with this name (ignoring case) is reselected if the new list has one.
    /// </summary>
    private string? _preferredModuleMacro;
    /// <summary>
    /// True while Load runs. OnSourceChanged checks it so that setting the source during Load does
    /// not auto-add a default module before the original's own modules are selected.
    /// </summary>
    private bool _loading;

    private readonly TextBox _name;
    private readonly ComboBox _engine;
    private readonly ComboBox _macroRuntime;
    private readonly ComboBox _source;
    private readonly TextBox _workbook;
    private readonly ComboBox _macro;
    private readonly TextBlock _macroEntryStatus;
    private readonly ComboBox _invocation;
    private readonly ComboBox _iteration;
    private readonly TextBlock _observability;
    private readonly TextBox _patterns;
    private readonly CheckBox _recurse;
    private readonly TextBox _inlineCode;
    private readonly ListBox _moduleList;
    private readonly StackPanel _vbaModuleLibraryPanel;
    private readonly ComboBox _entryModule;
    private readonly CheckBox _trackLatest;
    private readonly CheckBox _inlineRiskAccepted;
    private readonly TextBox _inputs;
    private readonly RadioButton _expandInputFolders;
    private readonly RadioButton _folderSelectionQueue;
    private readonly TextBox _folderDialogTimeout;
    private readonly TextBox _continuePromptTimeout;
    private readonly TextBox _folderActionTimeout;
    private readonly TextBox _folderSelectionRetries;
    private readonly TextBox _output;
    private readonly CheckBox _indexedWorkbookBatch;
    private readonly TextBox _indexedBatchWorksheet;
    private readonly TextBox _indexedBatchStartCell;
    private readonly TextBox _indexedBatchEndCell;
    private readonly TextBox _indexedBatchFirst;
    private readonly TextBox _indexedBatchLast;
    private readonly TextBox _indexedBatchSize;
    private readonly TextBox _indexedBatchOutputPatterns;
    private readonly TextBox _indexedBatchExpectedOutputs;
    private readonly TextBox _macroCredential;
    private readonly TextBox _openCredential;
    private readonly TextBox _inactivity;
    private readonly TextBox _maxRuntime;
    private readonly TextBox _retry;
    private readonly ComboBox _failure;
    private readonly CheckBox _parallel;
    private readonly CheckBox _enabled;

    /// <summary>
    /// Set by OnSave to the built definition even when validation fails. Callers should read it
    /// only after the dialog returns true.
    /// </summary>
    public TaskDefinition Value { get; private set; }

    /// <summary>
    /// Saves the previous flag value and restores it at the end, rather than forcing false, so an
    /// outer load that is already in progress stays marked.
    /// </summary>
    private void Load()
    {
        var loading = _loading;
        _loading = true;
        _name.Text = _original.Name;
        _engine.SelectedItem = _original.Engine;
        _macroRuntime.SelectedItem = _original.MacroRuntime;
        _source.SelectedItem = _original.MacroSource;
        _workbook.Text = _original.WorkbookPath;
        _macro.Text = _original.MacroEntry;
        // A new task (empty name) always starts with DirectNoArguments, whatever the original
        // holds.
        _invocation.SelectedItem = _original.Name.Length == 0
            ? MacroInvocationMode.DirectNoArguments
            : _original.MacroInvocationMode;
        _iteration.SelectedItem = _original.InputIterationMode;
        _expandInputFolders.IsChecked = _original.InputPathHandlingMode == InputPathHandlingMode.ExpandFoldersIntoFiles;
        _folderSelectionQueue.IsChecked = _original.InputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue;
        _folderDialogTimeout.Text = _original.FolderSelectionQueue.FolderDialogTimeoutSeconds.ToString();
        _continuePromptTimeout.Text = _original.FolderSelectionQueue.ContinuePromptTimeoutSeconds.ToString();
        _folderActionTimeout.Text = _original.FolderSelectionQueue.ActionTimeoutSeconds.ToString();
        _folderSelectionRetries.Text = _original.FolderSelectionQueue.SelectionRetryCount.ToString();
        _patterns.Text = _original.InputFilePatterns;
        _recurse.IsChecked = _original.RecurseInputDirectories;
        _inlineCode.Text = _original.InlineVbaCode;
        _inlineRiskAccepted.IsChecked = _original.InlineVbaRiskAccepted;
        // Module references whose Id is not in the catalog select nothing.
        foreach (var module in _availableModules.Where(item =>
                     _original.VbaModules.Any(reference => reference.ModuleId == item.Id)))
            _moduleList.SelectedItems.Add(module);
        // Checked only when no module is referenced or no reference is pinned. A mix of pinned and
        // unpinned leaves it unchecked, so the next Build pins every module, and unpinned ones
        // take their current version.
        _trackLatest.IsChecked = _original.VbaModules.Count == 0 ||
                                 _original.VbaModules.All(item => item.Version is null);
        // Must follow the module selection so the entry combo lists exactly the selected modules.
        // The original entry is then applied explicitly, and the macro list is refreshed for it.
        UpdateEntryModules();
        _entryModule.SelectedItem = _availableModules.FirstOrDefault(item => item.Id == _original.VbaEntryModuleId);
        UpdateModuleMacroEntries();
        _inputs.Text = string.Join(Environment.NewLine, _original.InputPaths);
        _output.Text = _original.OutputPath ?? "";
        _indexedWorkbookBatch.IsChecked = _original.IndexedWorkbookBatch.Enabled;
        _indexedBatchWorksheet.Text = _original.IndexedWorkbookBatch.WorksheetName;
        _indexedBatchStartCell.Text = _original.IndexedWorkbookBatch.StartCell;
        _indexedBatchEndCell.Text = _original.IndexedWorkbookBatch.EndCell;
        _indexedBatchFirst.Text = _original.IndexedWorkbookBatch.FirstIndex.ToString();
        _indexedBatchLast.Text = _original.IndexedWorkbookBatch.LastIndex.ToString();
        _indexedBatchSize.Text = _original.IndexedWorkbookBatch.BatchSize.ToString();
        _indexedBatchOutputPatterns.Text = _original.IndexedWorkbookBatch.OutputFilePatterns;
        _indexedBatchExpectedOutputs.Text = _original.IndexedWorkbookBatch.ExpectedOutputsPerIndex.ToString();
        _macroCredential.Text = _original.MacroCredentialId ?? "";
        _openCredential.Text = _original.OpenCredentialId ?? "";
        _inactivity.Text = _original.InactivityTimeoutMinutes.ToString();
        _maxRuntime.Text = _original.MaxRuntimeMinutes.ToString();
        _retry.Text = _original.RetryCount.ToString();
        _failure.SelectedItem = _original.FailurePolicy;
        _parallel.IsChecked = _original.AllowParallel;
        _enabled.IsChecked = _original.Enabled;
        // The flag is restored before UpdateModeUi so the final enable and disable pass sees the
        // normal state.
        _loading = loading;
        UpdateModeUi();
    }

    /// <summary>
    /// Fields that do not apply to the chosen source or mode are cleared or forced. For example,
    /// switching a Workbook task to InlineVba saves an empty WorkbookPath, and queue mode saves
    /// RunOnce iteration.
    /// </summary>
    private TaskDefinition Build()
    {
        // A null selection falls back to Workbook, and the same value drives every
        // source-dependent field below.
        var source = (MacroSourceKind?)_source.SelectedItem ?? MacroSourceKind.Workbook;
        var handlingMode = _folderSelectionQueue.IsChecked == true
            ? InputPathHandlingMode.FolderSelectionQueue
            : InputPathHandlingMode.ExpandFoldersIntoFiles;
        // The folder-selection queue always runs once, whatever the iteration combo shows.
        var iteration = handlingMode == InputPathHandlingMode.FolderSelectionQueue
            ? InputIterationMode.RunOnce
            : (InputIterationMode?)_iteration.SelectedItem ?? InputIterationMode.RunOnce;
        var selectedModules = _moduleList.SelectedItems.Cast<VbaModuleCatalogItem>().ToArray();
        var trackLatest = _trackLatest.IsChecked == true;
        var entryModuleId = (_entryModule.SelectedItem as VbaModuleCatalogItem)?.Id;
        // Module references get a null Version when tracking latest. Otherwise they are pinned: a
        // module at CurrentVersion 5 that the original pinned at 3 stays 3, while a newly added
        // one gets 5. Unparsable numbers fall back to the listed defaults, so "abc" as the dialog
        // timeout saves 120. Blank patterns become the default pattern lists, and batch cells are
        // trimmed and uppercased, so " a1 " becomes "A1". An existing task's Version goes up by
        // one (4 to 5), while a new task keeps its version.
        return _original with
        {
            Name = _name.Text.Trim(),
            Engine = (SpreadsheetEngineKind?)_engine.SelectedItem ?? SpreadsheetEngineKind.Auto,
            MacroRuntime = MacroRuntimeType.Vba,
            MacroSource = source,
            WorkbookPath = source == MacroSourceKind.Workbook ? _workbook.Text.Trim() : "",
            InlineVbaCode = source == MacroSourceKind.InlineVba ? _inlineCode.Text : "",
            InlineVbaRiskAccepted = source is MacroSourceKind.InlineVba or MacroSourceKind.ModuleLibrary &&
                                    _inlineRiskAccepted.IsChecked == true,
            VbaModules = source == MacroSourceKind.ModuleLibrary
                ? selectedModules.Select(module => new VbaModuleReference
                {
                    ModuleId = module.Id,
                    Version = trackLatest ? null : PinnedOrCurrentVersion(module)
                }).ToArray()
                : Array.Empty<VbaModuleReference>(),
            VbaEntryModuleId = source == MacroSourceKind.ModuleLibrary ? entryModuleId : null,
            MacroEntry = _macro.Text.Trim(),
            MacroInvocationMode = (MacroInvocationMode?)_invocation.SelectedItem ?? MacroInvocationMode.DirectNoArguments,
            InputIterationMode = iteration,
            InputPathHandlingMode = handlingMode,
            FolderSelectionQueue = new FolderSelectionQueueDefinition
            {
                FolderDialogTimeoutSeconds = Number(_folderDialogTimeout.Text, 120),
                ContinuePromptTimeoutSeconds = Number(_continuePromptTimeout.Text, 30),
                ActionTimeoutSeconds = Number(_folderActionTimeout.Text, 10),
                SelectionRetryCount = Number(_folderSelectionRetries.Text, 2),
                PollIntervalMilliseconds = 500
            },
            InputFilePatterns = string.IsNullOrWhiteSpace(_patterns.Text)
                ? "*.xlsx;*.xls;*.csv"
                : _patterns.Text.Trim(),
            RecurseInputDirectories = iteration == InputIterationMode.ForEachMatchedFile &&
                                      _recurse.IsChecked == true,
            InputPaths = _inputs.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToArray(),
            OutputPath = Empty(_output.Text),
            IndexedWorkbookBatch = new IndexedWorkbookBatchDefinition
            {
                Enabled = _indexedWorkbookBatch.IsChecked == true,
                WorksheetName = _indexedBatchWorksheet.Text.Trim(),
                StartCell = _indexedBatchStartCell.Text.Trim().ToUpperInvariant(),
                EndCell = _indexedBatchEndCell.Text.Trim().ToUpperInvariant(),
                FirstIndex = Number(_indexedBatchFirst.Text, 1),
                LastIndex = Number(_indexedBatchLast.Text, 1),
                BatchSize = Number(_indexedBatchSize.Text, 15),
                OutputFilePatterns = string.IsNullOrWhiteSpace(_indexedBatchOutputPatterns.Text)
                    ? "*.xls"
                    : _indexedBatchOutputPatterns.Text.Trim(),
                ExpectedOutputsPerIndex = Number(_indexedBatchExpectedOutputs.Text, 1)
            },
            MacroCredentialId = Empty(_macroCredential.Text),
            OpenCredentialId = MacroSourceRules.UsesWorkbookHost(source)
                ? Empty(_openCredential.Text)
                : null,
            InactivityTimeoutMinutes = Number(_inactivity.Text, 30),
            MaxRuntimeMinutes = Number(_maxRuntime.Text, 240),
            RetryCount = Number(_retry.Text, 0),
            FailurePolicy = (FailurePolicy?)_failure.SelectedItem ?? FailurePolicy.StopWorkflow,
            AllowParallel = _parallel.IsChecked == true,
            Enabled = _enabled.IsChecked == true,
            Version = _original.Version + (_original.Name.Length == 0 ? 0 : 1)
        };
    }

    /// <summary>
    /// Each flag below mirrors a rule Build applies, so disabled controls match the fields Build
    /// ignores or clears.
    /// </summary>
    private void UpdateModeUi()
    {
        var inline = (MacroSourceKind?)_source.SelectedItem == MacroSourceKind.InlineVba;
        var module = (MacroSourceKind?)_source.SelectedItem == MacroSourceKind.ModuleLibrary;
        var hostOwned = inline || module;
        var queue = _folderSelectionQueue.IsChecked == true;
        // True only for per-file iteration without queue mode. This flag gates the pattern and
        // recurse controls.
        var indexed = !queue &&
                      (InputIterationMode?)_iteration.SelectedItem == InputIterationMode.ForEachMatchedFile;
        var invocation = (MacroInvocationMode?)_invocation.SelectedItem ?? MacroInvocationMode.DirectNoArguments;
        // Index batching is offered only for a workbook-hosted source run once, outside queue
        // mode, with DirectNoArguments. For example, Workbook plus RunOnce plus no queue plus
        // DirectNoArguments allows it, while switching to InlineVba disables the checkbox and all
        // eight batch fields.
        var canRepeat = !hostOwned && !indexed && !queue && invocation == MacroInvocationMode.DirectNoArguments;
        var repeatable = canRepeat && _indexedWorkbookBatch.IsChecked == true;
        _workbook.IsEnabled = !hostOwned;
        _macroRuntime.IsEnabled = false;
        _vbaModuleLibraryPanel.Visibility = module ? Visibility.Visible : Visibility.Collapsed;
        _source.IsEnabled = true;
        _invocation.IsEnabled = true;
        _openCredential.IsEnabled = !hostOwned;
        _inlineCode.IsEnabled = inline;
        _moduleList.IsEnabled = module;
        _entryModule.IsEnabled = module;
        _trackLatest.IsEnabled = module;
        // UpdateModuleMacroEntries sets this again when it runs, so the two must agree.
        _macro.IsEditable = !module;
        _inlineRiskAccepted.IsEnabled = hostOwned;
        _iteration.IsEnabled = !queue;
        _folderSelectionQueue.IsEnabled = true;
        _patterns.IsEnabled = indexed;
        _recurse.IsEnabled = indexed;
        foreach (var control in new Control[] {
                     _folderDialogTimeout, _continuePromptTimeout, _folderActionTimeout, _folderSelectionRetries
                 })
            control.IsEnabled = queue;
        _indexedWorkbookBatch.IsEnabled = canRepeat;
        foreach (var control in new Control[]
                 {
                     _indexedBatchWorksheet, _indexedBatchStartCell, _indexedBatchEndCell, _indexedBatchFirst,
                     _indexedBatchLast, _indexedBatchSize, _indexedBatchOutputPatterns, _indexedBatchExpectedOutputs
                 })
            control.IsEnabled = repeatable;
        // Passes the effective modes rather than the raw combo values: queue mode reports RunOnce,
        // matching what Build saves.
        var observability = ExecutionObservabilityClassifier.For(
            invocation,
            indexed ? InputIterationMode.ForEachMatchedFile : InputIterationMode.RunOnce,
            queue ? InputPathHandlingMode.FolderSelectionQueue : InputPathHandlingMode.ExpandFoldersIntoFiles);
        _observability.Text =
            $"Monitoring capability: {observability.DisplayName}. {observability.Detail}" +
            (repeatable ? " Index batching writes a durable checkpoint after each batch and restarts a dedicated Excel process." : "") +
            (queue ? " Queue mode reports progress by selection boundary and binds strictly to the current task's Excel PID." : "");
    }

    /// <summary>
    /// New paths are trimmed, blank ones are skipped, and they are appended after the existing
    /// non-empty lines. Duplicates are kept. The caret and scroll move to the end so the additions
    /// are visible.
    /// </summary>
    private void AppendInputPaths(IEnumerable<string> paths)
    {
        var existing = _inputs.Text
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var additions = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .ToArray();
        _inputs.Text = string.Join(Environment.NewLine, existing.Concat(additions));
        _inputs.CaretIndex = _inputs.Text.Length;
        _inputs.ScrollToEnd();
    }

    private void OnBrowseWorkbook(object _, RoutedEventArgs __)
    {
        // Cancelling leaves the current workbook path unchanged.
        var d = new OpenFileDialog { Filter = "Macro-enabled workbook|*.xlsm;*.xlam;*.xltm|All files|*.*" };
        if (d.ShowDialog() == true)
            _workbook.Text = d.FileName;
    }

    private void OnBrowseInputFiles(object _, RoutedEventArgs __)
    {
        var d = new OpenFileDialog
        {
            Filter = "All files|*.*",
            Multiselect = true
        };
        if (d.ShowDialog() == true)
            AppendInputPaths(d.FileNames);
    }

    private void OnBrowseInputFolders(object _, RoutedEventArgs __)
    {
        // Each chosen folder becomes one input line, and Build later saves them as InputPaths
        // entries.
        var d = new OpenFolderDialog { Multiselect = true };
        if (d.ShowDialog() == true)
            AppendInputPaths(d.FolderNames);
    }

    private void OnSave(object _, RoutedEventArgs __)
    {
        // Value is assigned before validation, so a rejected build still sits in Value while the
        // dialog stays open.
        Value = Build();
        var issues = TaskValidator.Validate(Value, false);
        if (issues.Count > 0)
        {
            // All issue messages appear together, one per line. DialogResult is left unset, so the
            // user can correct the fields and save again.
            MessageBox.Show(string.Join(Environment.NewLine, issues.Select(i => i.Message)), "Invalid configuration");
            return;
        }

        DialogResult = true;
    }

    private void OnSourceChanged(object _, SelectionChangedEventArgs __)
    {
        // The inline template is inserted only into an empty editor, and the macro name is set to
        // match the template's Sub so the pair is consistent.
        if ((MacroSourceKind?)_source.SelectedItem == MacroSourceKind.InlineVba && string.IsNullOrWhiteSpace(_inlineCode.Text))
        {
            _inlineCode.Text = "Option Explicit\r\n\r\nPublic Sub ElnoRaInlineEntry()\r\n    ' Write the processing code here\r\nEnd Sub\r\n";
            _macro.Text = "ElnoRaInlineEntry";
        }

        // The UI is refreshed first, then a module may be auto-selected outside of Load, and
        // finally the macro list is rebuilt for the resulting source.
        UpdateModeUi();
        if (!_loading)
            EnsureMacroLibrarySelection();
        UpdateModuleMacroEntries();
    }

    private void OnEngineChanged(object _, SelectionChangedEventArgs __) => UpdateModeUi();
    private void OnRuntimeChanged(object _, SelectionChangedEventArgs __) => UpdateModeUi();
    private void OnInvocationChanged(object _, SelectionChangedEventArgs __) => UpdateModeUi();
    private void OnIterationChanged(object _, SelectionChangedEventArgs __) => UpdateModeUi();
    private void OnExpandFoldersChecked(object _, RoutedEventArgs __) => UpdateModeUi();

    /// <summary>
    /// Resets iteration and clears index batching before refreshing. Queue mode disables both
    /// controls, so without this reset Build would still save a checked batch flag.
    /// </summary>
    private void OnFolderSelectionQueueChecked(object _, RoutedEventArgs __)
    {
        _iteration.SelectedItem = InputIterationMode.RunOnce;
        _indexedWorkbookBatch.IsChecked = false;
        UpdateModeUi();
    }

    private void OnIndexedBatchToggled(object _, RoutedEventArgs __) => UpdateModeUi();

    /// <summary>
    /// The entry choices depend on which modules are selected.
    /// </summary>
    private void OnModuleSelectionChanged(object _, SelectionChangedEventArgs __)
    {
        UpdateEntryModules();
    }

    private void OnEntryModuleChanged(object _, SelectionChangedEventArgs __)
    {
        UpdateModuleMacroEntries();
    }

    /// <summary>
    /// The procedures listed depend on whether the current or the pinned version is used.
    /// </summary>
    private void OnTrackLatestChecked(object _, RoutedEventArgs __)
    {
        UpdateModuleMacroEntries();
    }

    private void OnTrackLatestUnchecked(object _, RoutedEventArgs __)
    {
        UpdateModuleMacroEntries();
    }

    /// <summary>
    /// Keeps the current entry module if it is still selected, otherwise the original's entry,
    /// otherwise the first selected module. With modules A and B selected and the entry module B
    /// deselected, the entry falls back to the original's entry if present, or else to A. An empty
    /// selection leaves no entry.
    /// </summary>
    private void UpdateEntryModules()
    {
        var selectedId = (_entryModule.SelectedItem as VbaModuleCatalogItem)?.Id ?? _original.VbaEntryModuleId;
        var modules = _moduleList.SelectedItems.Cast<VbaModuleCatalogItem>().ToArray();
        _entryModule.ItemsSource = modules;
        _entryModule.SelectedItem = modules.FirstOrDefault(item => item.Id == selectedId) ?? modules.FirstOrDefault();
        UpdateModuleMacroEntries();
    }

    private void UpdateModuleMacroEntries()
    {
        // The typed text is captured first and written back after the list changes, so free-typed
        // names survive switching away from module mode.
        var current = _macro.Text.Trim();
        if ((MacroSourceKind?)_source.SelectedItem != MacroSourceKind.ModuleLibrary)
        {
            _macro.ItemsSource = null;
            _macro.IsEditable = true;
            _macro.Text = current;
            SetMacroEntryStatus("", false);
            return;
        }

        // In module mode the macro must come from the list, not free text.
        _macro.IsEditable = false;
        if (_entryModule.SelectedItem is not VbaModuleCatalogItem module)
        {
            _macro.ItemsSource = Array.Empty<string>();
            _macro.Text = "";
            // With no entry module, the status text tells the user whether the catalog is empty or
            // only the selection is missing.
            SetMacroEntryStatus(_availableModules.Count == 0
                ? "The VBA module library is empty: import a .bas or create a module on the \"VBA Modules\" page first."
                : "Select the VBA module library and the module containing the entry procedure above first.",
                isError: true);
            return;
        }

        var version = _trackLatest.IsChecked == true ? module.CurrentVersion : PinnedOrCurrentVersion(module);
        var macros = module.ProceduresForVersion(version).Select(item => item.Name).ToArray();
        _macro.ItemsSource = macros;
        // Preference order is current text, then the remembered macro, then the first procedure,
        // all ignoring case. For example, with current "Main" and procedures ["RunAll", "main"],
        // the result is "main", in the list's own spelling. An empty list gives "".
        var desired = macros.FirstOrDefault(name => name.Equals(current, StringComparison.OrdinalIgnoreCase))
                      ?? macros.FirstOrDefault(name => name.Equals(_preferredModuleMacro, StringComparison.OrdinalIgnoreCase))
                      ?? macros.FirstOrDefault() ?? "";
        _macro.SelectedItem = macros.FirstOrDefault(name => name.Equals(desired, StringComparison.OrdinalIgnoreCase));
        _macro.Text = desired;
        if (!string.IsNullOrWhiteSpace(desired)) _preferredModuleMacro = desired;
        // An empty procedure list is reported as an error so the user can pick another module.
        SetMacroEntryStatus(
            macros.Length == 0
                ? $"Entry module \"{module.Name}\" v{version} has no public Sub/Function; select another module or add a public entry."
                : $"Loaded {macros.Length} callable VBA macros from \"{module.Name}\" v{version}.",
            isError: macros.Length == 0);
    }

    /// <summary>
    /// Acts only for a module-library source with nothing selected and a non-empty catalog.
    /// </summary>
    private void EnsureMacroLibrarySelection()
    {
        if ((MacroSourceKind?)_source.SelectedItem != MacroSourceKind.ModuleLibrary ||
            _moduleList.SelectedItems.Count != 0 || _availableModules.Count <= 0) return;
        // Prefers the first module that has procedures for the version that would be used. If none
        // has any, it takes the first catalog entry so the selection is never left empty.
        var defaultModule = _availableModules.FirstOrDefault(item =>
            item.ProceduresForVersion(_trackLatest.IsChecked == true
                ? item.CurrentVersion
                : PinnedOrCurrentVersion(item)).Count > 0) ?? _availableModules[0];
        // Adding to SelectedItems raises a selection change, which reaches UpdateEntryModules
        // through OnModuleSelectionChanged.
        _moduleList.SelectedItems.Add(defaultModule);
    }

    private void SetMacroEntryStatus(string message, bool isError)
    {
        _macroEntryStatus.Text = message;
        _macroEntryStatus.Foreground = isError ? Brushes.DarkOrange : Brushes.DarkGreen;
        // A blank message hides the status line entirely instead of showing an empty row.
        _macroEntryStatus.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Uses the original task's pinned version for this module. A module the original did not
    /// reference, or referenced without a version, gets its current version.
    /// </summary>
    private int PinnedOrCurrentVersion(VbaModuleCatalogItem module) =>
        _original.VbaModules.FirstOrDefault(item => item.ModuleId == module.Id)?.Version ?? module.CurrentVersion;

    /// <summary>
    /// Stacks a label above the field in the given panel.
    /// </summary>
    private static void Add(Panel panel, string label, UIElement field)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 2) });
        panel.Children.Add(field);
    }

    /// <summary>
    /// Wraps the label and field in a fixed-width column so several fields can sit side by side.
    /// </summary>
    private static void AddInline(Panel panel, string label, Control field)
    {
        var inner = new StackPanel { Width = 180, Margin = new Thickness(0, 7, 12, 0) };
        inner.Children.Add(new TextBlock { Text = label });
        inner.Children.Add(field);
        panel.Children.Add(inner);
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims everything else, so optional fields
    /// are saved as absent instead of empty.
    /// </summary>
    private static string? Empty(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Empty, non-numeric or out-of-range text, such as "99999999999", yields the fallback.
    /// Negative numbers such as "-5" parse and are kept.
    /// </summary>
    private static int Number(string value, int fallback) =>
        int.TryParse(value, out var result) ? result : fallback;
}
