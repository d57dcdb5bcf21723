/*
 * Edits a VBA module's metadata and source. It handles three cases: a brand-new module, an
 * imported .bas draft, or the next version of an existing module. The constructor fills each field
 * from the import draft first, then from the module or its current version, then from defaults.
 * UpdateMetrics re-reports the size and the preflight result on every source edit. Save trims and
 * validates the input and runs the same preflight. It stores the result in Value and closes with a
 * true dialog result. Recognised validation failures are shown in a message box and keep the
 * window open.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Core;
using Brushes = System.Windows.Media.Brushes;

namespace ElnoRa.Desktop;

/// <summary>Creates a VBA module or saves a new immutable version of one (the VBA modules page).</summary>
internal sealed class VbaModuleEditorWindow : Window
{
    private readonly TextBox _name = new();
    private readonly TextBox _codeName = new();
    private readonly TextBox _description = new();
    private readonly TextBox _changeNote = new();
    private readonly ComboBox _platform = new() { ItemsSource = Enum.GetValues<MacroLibraryPlatform>() };
    private readonly ComboBox _engines = new() { ItemsSource = Enum.GetValues<MacroLibraryEngineSupport>() };
    private readonly TextBox _minimumHostVersion = new();
    private readonly TextBox _source = new();
    private readonly TextBlock _metrics = new() { Margin = new Thickness(0, 5, 0, 0) };
    private readonly TextBlock _procedures = new() { TextWrapping = TextWrapping.Wrap };

    public VbaModuleEditorWindow(VbaModuleDefinition? module, VbaModuleVersion? currentVersion, VbaModuleImportDraft? importDraft = null)
    {
        // There are three titles. An existing module means saving a new version; otherwise a draft
        // means a .bas import; otherwise it is a new module.
        Title = module is null ? importDraft is null ? "New VBA module" : "Import VBA module (.bas)" : $"{module.Name} - save new version";
        Width = 920;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(16) };
        Add(panel, "Display name", _name);
        Add(panel, "Module code name (VB_Name)", _codeName);
        Add(panel, "Description", _description);
        Add(panel, "Version note", _changeNote);
        Add(panel, "Target platform", _platform);
        Add(panel, "Supported engines", _engines);
        Add(panel, "Minimum host version (optional, for example 16.0)", _minimumHostVersion);
        panel.Children.Add(new TextBlock { Text = "VBA source (public Sub/Function procedures become callable entries)", Margin = new Thickness(0, 8, 0, 2) });
        _source.AcceptsReturn = true;
        _source.AcceptsTab = true;
        _source.TextWrapping = TextWrapping.NoWrap;
        _source.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _source.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _source.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        _source.Height = 380;
        panel.Children.Add(_source);
        panel.Children.Add(_metrics);
        panel.Children.Add(_procedures);
        panel.Children.Add(new TextBlock
        {
            Text = "Saving creates a new immutable version; earlier versions are never overwritten. Tasks can follow the latest version or pin one.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 5, 0, 0)
        });
        // The label comes from the module's current version number, so CurrentVersion 3 gives
        // 'Save v4'. A new module reads 'Create v1'.
        var save = new Button { Content = module is null ? "Create v1" : $"Save v{module.CurrentVersion + 1}", Width = 120, Margin = new Thickness(0, 12, 0, 0) };
        save.Click += (_, _) => Save();
        panel.Children.Add(save);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Draft values override the module's values, which override empty text. An import shown
        // for an existing module therefore displays the draft's name.
        _name.Text = importDraft?.Name ?? module?.Name ?? "";
        _codeName.Text = importDraft?.CodeName ?? module?.CodeName ?? "";
        // For an existing module the code-name box is disabled, so Save reads whatever text was
        // filled in above.
        _codeName.IsEnabled = module is null;
        _description.Text = importDraft?.Description ?? module?.Description ?? "";
        // A new module defaults to the note 'Initial version'. A new version starts with an empty
        // note unless the draft supplies one.
        _changeNote.Text = importDraft?.ChangeNote ?? (module is null ? "Initial version" : "");
        _platform.SelectedItem = currentVersion?.TargetPlatform ?? default(MacroLibraryPlatform);
        // Without a current version, the platform takes the enum's default value and the engines
        // default to Excel.
        _engines.SelectedItem = currentVersion?.SupportedEngines ?? MacroLibraryEngineSupport.Excel;
        _minimumHostVersion.Text = currentVersion?.MinimumHostVersion ?? "";
        // The source comes from the draft, then the current version. Failing both, a minimal
        // template with one empty Public Sub Main is used.
        _source.Text = importDraft?.SourceCode ?? currentVersion?.SourceCode ?? "Option Explicit\r\n\r\nPublic Sub Main()\r\nEnd Sub\r\n";
        // The handler is attached after the initial text is set, so UpdateMetrics is called once
        // directly to report on that text.
        _source.TextChanged += (_, _) => UpdateMetrics();
        UpdateMetrics();
    }

    /// <summary>
    /// This is a placeholder with empty strings, the default platform and Excel. Save replaces it
    /// only after every check passes.
    /// </summary>
    public VbaModuleEditValue Value { get; private set; } =
        new("", "", "", "", "", default, MacroLibraryEngineSupport.Excel, "");

    private void Save()
    {
        try
        {
            var name = _name.Text.Trim();
            // The name is checked after trimming: '  Report  ' is stored as 'Report'. A name still
            // longer than 128 characters after trimming is rejected.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 128)
                throw new InvalidDataException("The display name must not be empty or longer than 128 characters.");
            var codeName = _codeName.Text.Trim();
            if (!InlineVbaRules.IsSimpleModuleName(codeName))
                throw new InvalidDataException($"The module code name {codeName} is not a valid VBA identifier.");
            // A missing selection falls back to the same defaults the constructor uses.
            var platform = (MacroLibraryPlatform)(_platform.SelectedItem ?? default(MacroLibraryPlatform));
            var engines = (MacroLibraryEngineSupport)(_engines.SelectedItem ?? MacroLibraryEngineSupport.Excel);
            // This runs before the source pre-check, so if it throws, its error is the one shown.
            MacroLibraryCompatibility.ValidateMetadata(platform, engines, _minimumHostVersion.Text);
            // Only the first preflight issue is reported, together with its line number.
            var issue = VbaSourcePreflight.Analyze(_source.Text).FirstOrDefault();
            if (issue is not null)
                throw new InvalidDataException($"Source line {issue.LineNumber} pre-check failed: {issue.Message}");
            Value = new VbaModuleEditValue(name, codeName, _description.Text.Trim(), _source.Text, _changeNote.Text.Trim(),
                platform, engines, _minimumHostVersion.Text.Trim());
            DialogResult = true;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or EnglishEditionCapabilityException)
        {
            // The exception message passes through SecretRedactor.Redact before it is displayed.
            MessageBox.Show(SecretRedactor.Redact(exception.Message), "Invalid VBA module", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateMetrics()
    {
        var source = _source.Text;
        // The character and byte counts can differ: 'é' is one character but two UTF-8 bytes. The
        // byte figure is shown next to 1,048,576 for comparison.
        _metrics.Text = $"Characters {source.Length:N0}; UTF-8 {Encoding.UTF8.GetByteCount(source):N0} / {1048576:N0} bytes";
        var issue = VbaSourcePreflight.Analyze(source).FirstOrDefault();
        if (issue is not null)
        {
            // A preflight issue replaces the callable-entry list and turns the metrics line red.
            // The return skips the procedure scan.
            _procedures.Text = $"Pre-check: line {issue.LineNumber}: {issue.Message}";
            _metrics.Foreground = Brushes.DarkRed;
            return;
        }
        // After a clean preflight, the public procedures are listed and the metrics line turns
        // green. Zero procedures still counts as green, but the message warns that the module
        // cannot be a task entry.
        var procedures = VbaSourcePreflight.FindPublicCallableProcedures(source);
        _procedures.Text = procedures.Count == 0
            ? "No public Sub/Function: the module cannot be a task entry."
            : "Callable entries: " + string.Join(", ", procedures.Select(item => item.Name));
        _metrics.Foreground = Brushes.DarkGreen;
    }

    private static void Add(Panel panel, string label, UIElement field)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 2) });
        panel.Children.Add(field);
    }
}
