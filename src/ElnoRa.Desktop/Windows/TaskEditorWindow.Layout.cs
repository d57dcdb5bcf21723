/*
 * Builds the macro task editor as one scrolling column of controls. It covers the engine, runtime,
 * macro source, workbook, inline VBA or module-library code, entry point, inputs, folder-queue
 * timeouts, indexed workbook batching, credential ids and run limits. Apart from the window's own
 * size and title, no control receives a value in this constructor. Load is the last call, made
 * only after every control exists and every handler is attached. As a result, any selection Load
 * makes reaches the same handlers a user's change would. The browse buttons and Save are wired to
 * handlers of this class.
 */
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Core;

namespace ElnoRa.Desktop;

internal sealed partial class TaskEditorWindow
{
    public TaskEditorWindow(TaskDefinition? task, IReadOnlyList<VbaModuleCatalogItem> availableModules)
    {
        // A null task is replaced, so _original and Value are never null. The title still tests
        // the argument to tell a new task from an edit.
        _original = task ?? new TaskDefinition();
        _availableModules = availableModules;
        Value = _original;
        Title = task is null ? "New task" : $"Edit task: {task.Name}";
        Width = 860;
        Height = 900;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _name = new TextBox();
        _engine = new ComboBox { ItemsSource = Enum.GetValues<SpreadsheetEngineKind>() };
        _macroRuntime = new ComboBox { ItemsSource = Enum.GetValues<MacroRuntimeType>() };
        _source = new ComboBox { ItemsSource = Enum.GetValues<MacroSourceKind>() };
        _workbook = new TextBox();
        // The box is editable, so a macro name can be typed as well as picked from the list.
        _macro = new ComboBox { IsEditable = true };
        // The status line starts collapsed and takes no layout space until it is made visible.
        _macroEntryStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _invocation = new ComboBox { ItemsSource = Enum.GetValues<MacroInvocationMode>() };
        _iteration = new ComboBox { ItemsSource = Enum.GetValues<InputIterationMode>() };
        _observability = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkSlateBlue, Margin = new Thickness(0, 6, 0, 0) };
        _patterns = new TextBox();
        _recurse = new CheckBox { Content = "Include subfolders", Margin = new Thickness(0, 6, 0, 0) };
        // AcceptsReturn and AcceptsTab keep Enter and Tab inside the code box, instead of
        // activating the default Save button or moving focus. NoWrap plus both scrollbars keeps
        // each VBA line on one visual line.
        _inlineCode = new TextBox
        {
            AcceptsReturn = true, AcceptsTab = true, Height = 180, TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas")
        };
        // Multiple selection lets one task take several catalog modules at once.
        _moduleList = new ListBox
        {
            ItemsSource = _availableModules, DisplayMemberPath = nameof(VbaModuleCatalogItem.DisplayLabel),
            SelectionMode = SelectionMode.Multiple, Height = 120
        };
        // No ItemsSource is set here, so this box starts with no entries.
        _entryModule = new ComboBox { DisplayMemberPath = nameof(VbaModuleCatalogItem.Name) };
        _trackLatest = new CheckBox { Content = "Follow the latest module versions", Margin = new Thickness(0, 6, 0, 0) };
        _vbaModuleLibraryPanel = new StackPanel();
        _inlineRiskAccepted = new CheckBox { Content = "I accept that ElnoRa injects this code into the macro host for this task", Margin = new Thickness(0, 6, 0, 0) };
        _inputs = new TextBox { AcceptsReturn = true, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Both radio buttons share the group name 'inputHandling', so checking one unchecks the
        // other. That is why only their Checked events are handled below: every switch raises
        // Checked on the button that was chosen.
        _expandInputFolders = new RadioButton { Content = "Expand input folders into files", GroupName = "inputHandling", Margin = new Thickness(0, 4, 12, 0) };
        _folderSelectionQueue = new RadioButton { Content = "Answer the macro's folder dialogs from this queue", GroupName = "inputHandling", Margin = new Thickness(0, 4, 0, 0) };
        _folderDialogTimeout = new TextBox();
        _continuePromptTimeout = new TextBox();
        _folderActionTimeout = new TextBox();
        _folderSelectionRetries = new TextBox();
        _output = new TextBox();
        _indexedWorkbookBatch = new CheckBox { Content = "Run indexed workbook batches (checkpoint after each batch)", Margin = new Thickness(0, 8, 0, 0) };
        _indexedBatchWorksheet = new TextBox();
        _indexedBatchStartCell = new TextBox();
        _indexedBatchEndCell = new TextBox();
        _indexedBatchFirst = new TextBox();
        _indexedBatchLast = new TextBox();
        _indexedBatchSize = new TextBox();
        _indexedBatchOutputPatterns = new TextBox();
        _indexedBatchExpectedOutputs = new TextBox();
        _macroCredential = new TextBox();
        _openCredential = new TextBox();
        _inactivity = new TextBox();
        _maxRuntime = new TextBox();
        _retry = new TextBox();
        _failure = new ComboBox { ItemsSource = Enum.GetValues<FailurePolicy>() };
        _parallel = new CheckBox { Content = "Allow parallel runs", Margin = new Thickness(0, 8, 0, 0) };
        _enabled = new CheckBox { Content = "Enabled", Margin = new Thickness(0, 4, 0, 0) };

        var panel = new StackPanel { Margin = new Thickness(16) };
        Add(panel, "Task name", _name);
        Add(panel, "Engine", _engine);
        Add(panel, "Macro runtime", _macroRuntime);
        Add(panel, "Macro source", _source);
        // The Browse button is docked right and added first. The workbook textbox is added last
        // and fills the remaining width.
        var workbookRow = new DockPanel();
        var browseWorkbook = new Button { Content = "Browse...", Width = 80 };
        browseWorkbook.Click += OnBrowseWorkbook;
        DockPanel.SetDock(browseWorkbook, Dock.Right);
        workbookRow.Children.Add(browseWorkbook);
        workbookRow.Children.Add(_workbook);
        Add(panel, "Macro workbook", workbookRow);
        Add(panel, "Inline VBA code", _inlineCode);
        _vbaModuleLibraryPanel.Children.Add(new TextBlock { Text = "VBA modules", Margin = new Thickness(0, 7, 0, 2) });
        _vbaModuleLibraryPanel.Children.Add(_moduleList);
        _vbaModuleLibraryPanel.Children.Add(new TextBlock { Text = "Entry module", Margin = new Thickness(0, 7, 0, 2) });
        _vbaModuleLibraryPanel.Children.Add(_entryModule);
        _vbaModuleLibraryPanel.Children.Add(_trackLatest);
        panel.Children.Add(_vbaModuleLibraryPanel);
        panel.Children.Add(_inlineRiskAccepted);
        Add(panel, "Macro entry", _macro);
        panel.Children.Add(_macroEntryStatus);
        Add(panel, "Invocation mode", _invocation);
        Add(panel, "Input iteration", _iteration);
        panel.Children.Add(_observability);
        // The file and folder buttons are added after the input path box, so they appear below it.
        var inputButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var browseFiles = new Button { Content = "Add files...", Width = 100, Margin = new Thickness(0, 0, 8, 0) };
        browseFiles.Click += OnBrowseInputFiles;
        var browseFolders = new Button { Content = "Add folders...", Width = 100 };
        browseFolders.Click += OnBrowseInputFolders;
        inputButtons.Children.Add(browseFiles);
        inputButtons.Children.Add(browseFolders);
        Add(panel, "Input paths (one per line)", _inputs);
        panel.Children.Add(inputButtons);
        var handling = new StackPanel { Orientation = Orientation.Horizontal };
        handling.Children.Add(_expandInputFolders);
        handling.Children.Add(_folderSelectionQueue);
        panel.Children.Add(handling);
        // A WrapPanel lets these label and field groups flow onto more rows when the window is
        // narrow. The batch and limit rows below use the same arrangement.
        var queueTimeouts = new WrapPanel();
        AddInline(queueTimeouts, "Folder window seconds", _folderDialogTimeout);
        AddInline(queueTimeouts, "Continue prompt seconds", _continuePromptTimeout);
        AddInline(queueTimeouts, "Action timeout seconds", _folderActionTimeout);
        AddInline(queueTimeouts, "Selection retries", _folderSelectionRetries);
        panel.Children.Add(queueTimeouts);
        Add(panel, "Input file patterns", _patterns);
        panel.Children.Add(_recurse);
        Add(panel, "Output folder (optional)", _output);
        panel.Children.Add(_indexedWorkbookBatch);
        var batch = new WrapPanel();
        AddInline(batch, "Worksheet", _indexedBatchWorksheet);
        AddInline(batch, "Start cell", _indexedBatchStartCell);
        AddInline(batch, "End cell", _indexedBatchEndCell);
        AddInline(batch, "First index", _indexedBatchFirst);
        AddInline(batch, "Last index", _indexedBatchLast);
        AddInline(batch, "Batch size", _indexedBatchSize);
        AddInline(batch, "Output file patterns", _indexedBatchOutputPatterns);
        AddInline(batch, "Outputs per index", _indexedBatchExpectedOutputs);
        panel.Children.Add(batch);
        Add(panel, "Macro password credential ID (optional)", _macroCredential);
        Add(panel, "Workbook open password credential ID (optional)", _openCredential);
        var limits = new WrapPanel();
        AddInline(limits, "Inactivity timeout (minutes)", _inactivity);
        AddInline(limits, "Maximum runtime (minutes)", _maxRuntime);
        AddInline(limits, "Retries", _retry);
        panel.Children.Add(limits);
        Add(panel, "Failure policy", _failure);
        panel.Children.Add(_parallel);
        panel.Children.Add(_enabled);
        // IsDefault lets Enter activate Save from single-line fields. Multi-line boxes keep Enter
        // for themselves.
        var save = new Button { Content = "Save", Width = 110, Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, IsDefault = true };
        save.Click += OnSave;
        panel.Children.Add(save);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        _source.SelectionChanged += OnSourceChanged;
        _engine.SelectionChanged += OnEngineChanged;
        _macroRuntime.SelectionChanged += OnRuntimeChanged;
        _invocation.SelectionChanged += OnInvocationChanged;
        _iteration.SelectionChanged += OnIterationChanged;
        _expandInputFolders.Checked += OnExpandFoldersChecked;
        _folderSelectionQueue.Checked += OnFolderSelectionQueueChecked;
        // Checking and unchecking share one handler, which runs for either change.
        _indexedWorkbookBatch.Checked += OnIndexedBatchToggled;
        _indexedWorkbookBatch.Unchecked += OnIndexedBatchToggled;
        _moduleList.SelectionChanged += OnModuleSelectionChanged;
        _entryModule.SelectionChanged += OnEntryModuleChanged;
        // Track-latest uses a separate handler for each of its two states.
        _trackLatest.Checked += OnTrackLatestChecked;
        _trackLatest.Unchecked += OnTrackLatestUnchecked;
        Load();
    }
}
