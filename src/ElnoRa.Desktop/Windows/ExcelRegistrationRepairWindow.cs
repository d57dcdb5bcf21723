using System.Windows;
using System.Windows.Controls;
using ElnoRa.Core;
using ElnoRa.Engines;
using ElnoRa.Infrastructure;

namespace ElnoRa.Desktop;

/// <summary>
/// Shows the read-only Excel automation registration diagnosis and lets Microsoft Excel re-register itself
/// (the Engines page's repair assistant over <see cref="ExcelRegistrationRepair"/>).
/// </summary>
internal sealed class ExcelRegistrationRepairWindow : Window
{
    private readonly StructuredFileLogger _log;
    private readonly TextBox _report = new()
    {
        IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas")
    };
    private readonly Button _repair = new() { Content = "Repair registration (Excel /regserver)", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0) };

    public ExcelRegistrationRepairWindow(ElnoRaPaths paths)
    {
        _log = new StructuredFileLogger(paths, "engines");
        Title = "Excel registration repair assistant";
        Width = 760;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var inspect = new Button { Content = "Inspect again", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0) };
        inspect.Click += (_, _) => Show(ExcelRegistrationRepair.Inspect());
        _repair.Click += (_, _) => Repair();
        var close = new Button { Content = "Close", Padding = new Thickness(10, 5, 10, 5), IsCancel = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(inspect);
        buttons.Children.Add(_repair);
        buttons.Children.Add(close);
        var root = new DockPanel { Margin = new Thickness(16) };
        var notice = new TextBlock
        {
            Text = "The diagnosis only reads the registry. Repair runs only when no Excel or third-party Office process is open, so open documents are never touched.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(notice, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(notice);
        root.Children.Add(buttons);
        root.Children.Add(_report);
        Content = root;
        Show(ExcelRegistrationRepair.Inspect());
    }

    private void Show(ExcelRegistrationDiagnosis diagnosis)
    {
        _report.Text = diagnosis.ToDisplayText();
        _repair.IsEnabled = diagnosis.CanRepair;
    }

    private void Repair()
    {
        if (MessageBox.Show("Let Microsoft Excel re-register its automation interface for the current user?", "ElnoRa",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = ExcelRegistrationRepair.Repair();
        _log.Write(result.Succeeded ? EventLevel.Info : EventLevel.Warn, "EXCEL_REGISTRATION_REPAIR", $"code={result.Code}");
        Show(result.Diagnosis);
        _report.Text = $"{result.Code}: {result.Detail}{Environment.NewLine}{Environment.NewLine}{_report.Text}";
    }
}
