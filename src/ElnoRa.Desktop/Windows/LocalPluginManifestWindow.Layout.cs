using System.Windows;
using System.Windows.Controls;

namespace ElnoRa.Desktop;

internal sealed partial class LocalPluginManifestWindow
{
    public LocalPluginManifestWindow(string executablePath)
    {
        _executablePath = executablePath;
        var baseName = Path.GetFileNameWithoutExtension(executablePath);
        var idPart = new string(baseName.ToLowerInvariant().Select(character => char.IsAsciiLetterOrDigit(character) ? character : '-').ToArray()).Trim('-');
        Title = "Import local EXE as an unsigned plugin";
        Width = 560;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _id = new TextBox { Text = "local." + (idPart.Length == 0 ? "plugin" : idPart) };
        _name = new TextBox { Text = baseName };
        _version = new TextBox { Text = "1.0.0" };
        _publisher = new TextBox { Text = Environment.UserName };
        _category = new TextBox { Text = "Local" };
        _timeout = new TextBox { Text = "3600" };
        _folderSelectionQueue = new CheckBox { Content = "The program opens folder dialogs that ElnoRa may answer from a folder queue", Margin = new Thickness(0, 10, 0, 0) };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Program: " + executablePath, TextWrapping = TextWrapping.Wrap });
        Field("Plugin ID", _id, panel);
        Field("Name", _name, panel);
        Field("Version", _version, panel);
        Field("Publisher", _publisher, panel);
        Field("Category", _category, panel);
        Field("Timeout (seconds)", _timeout, panel);
        panel.Children.Add(_folderSelectionQueue);
        var save = new Button { Content = "Import", Width = 110, Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, IsDefault = true };
        save.Click += OnSaveClick;
        panel.Children.Add(save);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
