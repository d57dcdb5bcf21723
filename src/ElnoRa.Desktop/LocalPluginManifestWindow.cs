/*
 * Builds a plugin manifest for a local executable from the dialog's text boxes and checkbox, then
 * checks it against the host's manifest rules. Only a manifest with no issues closes the dialog
 * with a true result; otherwise the issues appear in a warning box and the dialog stays open.
 * Value is assigned before validation, so it holds the last attempted manifest even when that
 * manifest was rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Core;

namespace ElnoRa.Desktop;

internal sealed partial class LocalPluginManifestWindow : Window
{
    private readonly string _executablePath;
    private readonly TextBox _id;
    private readonly TextBox _name;
    private readonly TextBox _version;
    private readonly TextBox _publisher;
    private readonly TextBox _category;
    private readonly TextBox _timeout;
    private readonly CheckBox _folderSelectionQueue;

    public PluginManifest Value { get; private set; } = null!;

    private void Save()
    {
        // Only the executable's file name becomes the entry point. Ticking the checkbox both turns
        // on the capability and raises the minimum host version. An unparsable timeout such as
        // "abc" becomes 3600.
        var value = new PluginManifest
        {
            Id = _id.Text.Trim(),
            Name = _name.Text.Trim(),
            Version = _version.Text.Trim(),
            Publisher = _publisher.Text.Trim(),
            Category = _category.Text.Trim(),
            EntryPoint = Path.GetFileName(_executablePath),
            MinimumHostVersion = _folderSelectionQueue.IsChecked == true ? "2.0.2" : "2.0.0",
            TimeoutSeconds = int.TryParse(_timeout.Text, out var timeout) ? timeout : 3600,
            Automation = new PluginAutomationCapabilities
            {
                FolderSelectionQueue = _folderSelectionQueue.IsChecked == true
            }
        };
        Value = value;

        // Checked relative to the executable's folder, or the app base directory when the path has
        // none; a manifest with no capabilities is rejected.
        var issues = PluginManifestRules.ValidateManifest(
            value,
            Path.GetDirectoryName(_executablePath) ?? AppContext.BaseDirectory,
            ElnoRaVersion.Current,
            allowNoCapabilities: false);
        if (issues.Count > 0)
        {
            MessageBox.Show(
                string.Join(Environment.NewLine, issues.Select(item => item.Message)),
                "Invalid plugin manifest",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Setting DialogResult closes the dialog and returns true to the ShowDialog caller.
        DialogResult = true;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        Save();
    }

    /// <summary>
    /// Adds a caption above the control, so the label always precedes its field.
    /// </summary>
    private static void Field(string label, UIElement field, StackPanel panel)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 3) });
        panel.Children.Add(field);
    }
}
