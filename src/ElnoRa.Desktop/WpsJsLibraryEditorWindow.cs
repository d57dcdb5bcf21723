/*
 * Builds the catalog row model and the WPF editor for local WPS JavaScript macro libraries.
 * WpsJsLibraryCatalogItem wraps a definition and its versions. It sorts the versions newest first,
 * parses the current version's source to list callable functions, and composes a display label. A
 * parse failure becomes a readable marker instead of an exception. The editor window prefills its
 * fields from an import draft, the library and its current version, and re-parses the source on
 * every edit to show size and entry points. Save validates the name, platform metadata, source and
 * bound workbook, then publishes the result through Value and closes with DialogResult true.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ElnoRa.Core;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace ElnoRa.Desktop;

// Local WPS JS library catalog status and caller-selected version snapshot.
internal sealed class WpsJsLibraryCatalogItem
{
    // One immutable library row plus its immutable versions.
    internal WpsJsLibraryCatalogItem(WpsJsLibraryDefinition definition, IReadOnlyList<WpsJsLibraryVersion> versions)
    {
        Definition = definition;
        // Descending order means callers enumerating Versions see the newest version first;
        // lookups by number below do not depend on this order.
        Versions = versions.OrderByDescending(item => item.Version).ToArray();
        // If CurrentVersion matches no row, the item is still built: no functions, Windows as
        // platform, an empty minimum version, and a label that reports the missing capability.
        var current = Versions.FirstOrDefault(item => item.Version == definition.CurrentVersion);
        if (current is null)
        {
            PublicFunctions = "能力缺失：当前版本不存在";
            CurrentFunctions = [];
            TargetPlatform = MacroLibraryPlatform.Windows;
            MinimumWpsVersion = "";
        }
        else
        {
            TargetPlatform = current.TargetPlatform;
            MinimumWpsVersion = current.MinimumWpsVersion;
            try
            {
                // Only InvalidDataException and ArgumentException from parsing become a
                // "capability missing" marker, with the message passed through SecretRedactor; any
                // other exception escapes the constructor.
                CurrentFunctions = WpsJsLibraryRules.Parse(current.SourceCode).CallableFunctions;
                PublicFunctions = string.Join(", ", CurrentFunctions.Select(item => item.DisplayLabel));
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
            {
                CurrentFunctions = [];
                PublicFunctions = "能力缺失：" + SecretRedactor.Redact(ex.Message);
            }
        }
        // Up to four functions are listed in full. With six, for example, the first four labels
        // are followed by "等 6 个". When parsing failed, CurrentFunctions is empty, so the summary
        // is the marker text.
        var functionSummary = CurrentFunctions.Count <= 4
            ? PublicFunctions
            : string.Join(", ", CurrentFunctions.Take(4).Select(item => item.DisplayLabel)) + $" 等 {CurrentFunctions.Count} 个";
        DisplayLabel = $"{definition.Name} v{definition.CurrentVersion} · {TargetPlatform} · 宏：{functionSummary}";
    }
    internal WpsJsLibraryDefinition Definition { get; }
    internal IReadOnlyList<WpsJsLibraryVersion> Versions { get; }
    internal IReadOnlyList<WpsJsCallableFunction> CurrentFunctions { get; }
    public Guid Id => Definition.Id;
    public string Name => Definition.Name;
    public int CurrentVersion => Definition.CurrentVersion;
    public MacroLibraryPlatform TargetPlatform { get; }
    public string MinimumWpsVersion { get; }
    public string PublicFunctions { get; }
    public bool IsArchived => Definition.IsArchived;
    public DateTimeOffset UpdatedAtUtc => Definition.UpdatedAtUtc;
    public string DisplayLabel { get; }
    /// <summary>
    /// Returns null for a version number that is not in Versions.
    /// </summary>
    internal WpsJsLibraryVersion? Version(int version) => Versions.FirstOrDefault(item => item.Version == version);
    /// <summary>
    /// Unlike the constructor, this catches only InvalidDataException, so an ArgumentException from
    /// parsing reaches the caller; an unknown version yields an empty list.
    /// </summary>
    internal IReadOnlyList<WpsJsCallableFunction> FunctionsForVersion(int version)
    {
        var source = Version(version);
        if (source is null) return [];
        try { return WpsJsLibraryRules.Parse(source.SourceCode).CallableFunctions; }
        catch (InvalidDataException) { return []; }
    }
}

/// <summary>
/// Prefill for an imported template. Fields default to empty strings, not null, so in the editor's
/// ?? chains a draft's empty value still wins over the library's value.
/// </summary>
internal sealed record WpsJsLibraryImportDraft
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string SourceCode { get; init; } = "";
    public string ChangeNote { get; init; } = "";
}

// Desktop-only edit result.
internal sealed record WpsJsLibraryEditValue(
    string Name,
    string Description,
    string SourceCode,
    string MacroWorkbookPath,
    string ChangeNote,
    MacroLibraryPlatform TargetPlatform,
    string MinimumWpsVersion);

// Editor and one-time save of a bound local WPS JavaScript macro workbook.
internal sealed class WpsJsLibraryEditorWindow : Window
{
    private readonly TextBox _name = new();
    private readonly TextBox _description = new();
    private readonly TextBox _changeNote = new();
    private readonly TextBox _workbook = new();
    private readonly ComboBox _platform = new();
    private readonly TextBox _minimumWpsVersion = new();
    private readonly TextBox _source = new();
    private readonly TextBlock _metrics = new();
    private readonly TextBlock _functions = new();

    /// <summary>
    /// A null library with no draft means creating a library; a null library with a draft means
    /// importing; otherwise the window saves a new version of the given library.
    /// </summary>
    public WpsJsLibraryEditorWindow(WpsJsLibraryDefinition? library, WpsJsLibraryVersion? currentVersion, WpsJsLibraryImportDraft? importDraft = null)
    {
        Title = library is null ? importDraft is null ? "新建 WPS JS 宏库" : "导入 WPS JS 宏模板"
            : $"{library.Name} - 保存新版本";
        Width = 920;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(16) };
        Add(panel, "显示名称", _name);
        Add(panel, "说明", _description);
        Add(panel, "版本说明", _changeNote);
        _platform.ItemsSource = Enum.GetValues<MacroLibraryPlatform>();
        Add(panel, "目标平台（Mac 仅作兼容标记；当前 Windows 版不会错误执行）", _platform);
        Add(panel, "最低 WPS 版本（可留空，例如 12.1.0）", _minimumWpsVersion);
        var row = new DockPanel();
        var browse = new Button { Content = "浏览…", Width = 80 };
        browse.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "含宏工作簿|*.xlsm;*.xlam;*.xltm|所有文件|*.*", CheckFileExists = true };
            if (dialog.ShowDialog() == true) _workbook.Text = dialog.FileName;
        };
        DockPanel.SetDock(browse, Dock.Right);
        row.Children.Add(browse);
        row.Children.Add(_workbook);
        Add(panel, "绑定的 WPS JS 宏工作簿（版本快照会记录路径和 SHA-256）", row);
        panel.Children.Add(new TextBlock { Text = "JavaScript 源码（仅解析顶层命名 function；可用 JSDoc @param 生成参数提示）", Margin = new Thickness(0, 8, 0, 2) });
        _source.AcceptsReturn = true; _source.AcceptsTab = true;
        _source.TextWrapping = TextWrapping.NoWrap;
        _source.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _source.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _source.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        _source.Height = 390;
        panel.Children.Add(_source);
        _metrics.Margin = new Thickness(0, 5, 0, 0);
        panel.Children.Add(_metrics);
        panel.Children.Add(_functions);
        panel.Children.Add(new TextBlock { Text = "保存会创建不可变的新版本；历史版本不覆盖。任务可选择跟随最新版或锁定版本。",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 5, 0, 0) });
        // The label only predicts the next number as CurrentVersion + 1; this window assigns no
        // version number itself.
        var save = new Button { Content = library is null ? "创建 v1" : $"保存 v{library.CurrentVersion + 1}", Width = 120, Margin = new Thickness(0, 12, 0, 0) };
        save.Click += (_, _) => Save();
        panel.Children.Add(save);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // When a draft is passed, its values take precedence even if empty. The change note
        // defaults to "初始版本" only for a new library without a draft.
        _name.Text = importDraft?.Name ?? library?.Name ?? "";
        _description.Text = importDraft?.Description ?? library?.Description ?? "";
        _changeNote.Text = importDraft?.ChangeNote ?? (library is null ? "初始版本" : "");
        // Workbook path, platform and minimum version come only from currentVersion, never from
        // the draft, so an import starts with these unset apart from the Windows default.
        _workbook.Text = currentVersion?.MacroWorkbookPath ?? "";
        _platform.SelectedItem = currentVersion?.TargetPlatform ?? MacroLibraryPlatform.Windows;
        _minimumWpsVersion.Text = currentVersion?.MinimumWpsVersion ?? "";
        // Falls back from draft to current version to a starter template holding an empty Main
        // function.
        _source.Text = importDraft?.SourceCode ?? currentVersion?.SourceCode ?? "/** ElnoRa 可调用入口 */\r\nfunction Main() {\r\n}\r\n";
        // The handler is attached after the text is set, and the explicit call below renders the
        // initial metrics once.
        _source.TextChanged += (_, _) => UpdateMetrics();
        UpdateMetrics();
    }

    /// <summary>
    /// Keeps these empty values until Save succeeds; a failed save leaves the previous contents.
    /// </summary>
    public WpsJsLibraryEditValue Value { get; private set; } = new("", "", "", "", "", MacroLibraryPlatform.Windows, "");
    private void Save()
    {
        try
        {
            var name = _name.Text.Trim();
            // The check runs on the trimmed name, so surrounding spaces do not count; a trimmed
            // name of 129 characters is rejected.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 128)
                throw new InvalidDataException("显示名称不能为空且不能超过 128 个字符。");
            // Falls back to Windows when nothing is selected.
            var platform = (MacroLibraryPlatform)(_platform.SelectedItem ?? MacroLibraryPlatform.Windows);
            MacroLibraryCompatibility.ValidateMetadata(platform, MacroLibraryEngineSupport.Wps, _minimumWpsVersion.Text);
            // Value stores parsed.SourceCode, the parser's output, rather than the raw textbox
            // text.
            var parsed = WpsJsLibraryRules.Parse(_source.Text);
            // GetFullPath resolves a relative path against the process's current directory. An
            // empty or invalid path throws ArgumentException, which the catch below shows as an
            // error dialog.
            var workbook = Path.GetFullPath(_workbook.Text.Trim());
            // Called for its checks; Value records only the full path.
            WpsJsLibraryRules.ValidateAndHashMacroWorkbook(workbook);
            Value = new WpsJsLibraryEditValue(name, _description.Text.Trim(), parsed.SourceCode, workbook,
                _changeNote.Text.Trim(), platform, _minimumWpsVersion.Text.Trim());
            // This closes a window shown with ShowDialog. Any caught failure instead shows a
            // message box and keeps the window open.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        { MessageBox.Show(SecretRedactor.Redact(ex.Message), "WPS JS 宏库无效", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Runs on every text change. It counts UTF-8 bytes against MaximumSourceUtf8Bytes; for
    /// example, two Chinese characters are 2 characters but 6 bytes.
    /// </summary>
    private void UpdateMetrics()
    {
        var source = _source.Text;
        var bytes = Encoding.UTF8.GetByteCount(source);
        _metrics.Text = $"字符 {source.Length:N0}；UTF-8 {bytes:N0} / {WpsJsLibraryRules.MaximumSourceUtf8Bytes:N0} 字节";
        try
        {
            // A successful parse lists the entry points and turns the metrics line green. An
            // InvalidDataException is shown as a precheck message in red; other exceptions from
            // Parse are not caught here.
            var parsed = WpsJsLibraryRules.Parse(source);
            _functions.Text = "可调用入口：" + string.Join("；", parsed.CallableFunctions
                .Select(item => item.DisplayLabel + (string.IsNullOrWhiteSpace(item.Description)
                    ? "" : " - " + item.Description)));
            _metrics.Foreground = Brushes.DarkGreen;
        }
        catch (InvalidDataException ex)
        {
            _functions.Text = "预检：" + ex.Message;
            _metrics.Foreground = Brushes.DarkRed;
        }
    }

    /// <summary>
    /// Stacks a caption above its field with a fixed top margin so rows stay evenly spaced.
    /// </summary>
    private static void Add(Panel panel, string label, UIElement field)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 2) });
        panel.Children.Add(field);
    }
}
