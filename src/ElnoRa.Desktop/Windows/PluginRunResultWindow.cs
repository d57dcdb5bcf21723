/*
 * Displays one run's result document read-only, with a text summary of its outcome, counters and
 * commit status above a grid of its artifacts. The constructor builds the whole view, and the
 * window keeps no state after that.
 */
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Desktop;

/// <summary>Shows a validated result.json of one run with its committed artifacts (the Runs page).</summary>
internal sealed class PluginRunResultWindow : Window
{
    public PluginRunResultWindow(ResultDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Title = "Run result";
        Width = 900;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Succeeded is checked before Cancelled, so a document flagged both ways reads as
        // Succeeded. A document with neither flag reads as Failed.
        var outcome = document.Succeeded ? "Succeeded" : document.Cancelled ? "Cancelled" : "Failed";
        var summary = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            Text = SecretRedactor.Redact(
                $"Result: {outcome} ({document.Code})\n" +
                $"Message: {document.Message}\n" +
                $"Return value: {document.MacroReturn}\n" +
                $"Exit code: {document.ExitCode}\n" +
                $"Duration: {TimeSpan.FromMilliseconds(document.DurationMilliseconds):hh\\:mm\\:ss}\n" +
                $"Processed / failed: {document.ProcessedCount} / {document.FailedCount}\n" +
                $"Commit status: {document.CommitStatus}\n" +
                $"External actions: {document.ExternalActions.Count}")
        };
        var artifacts = new DataGrid
        {
            ItemsSource = document.Artifacts, IsReadOnly = true, AutoGenerateColumns = true,
            SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false, Margin = new Thickness(0, 10, 0, 10)
        };
        var root = new DockPanel { Margin = new Thickness(16) };
        // The summary is docked to the top. The artifact grid is added last and fills the
        // remaining space, because a DockPanel stretches its last child by default.
        DockPanel.SetDock(summary, Dock.Top);
        root.Children.Add(summary);
        root.Children.Add(artifacts);
        Content = root;
    }
}
