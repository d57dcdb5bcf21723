/*
 * Builds four pages of the main window: the runs page, the engine page, the evidence page and the
 * credential page. Each builder places shared control fields of the partial class, such as the run
 * grid, event list and dashboard grids, into a fresh layout and returns it. Selecting a run in the
 * grid calls RefreshSelectedRunDetails. The evidence and engine buttons call the repository or a
 * probe first and then RefreshAll to repopulate the grids. The credential page keeps its inputs in
 * local controls and passes them straight to WindowsCredentialStore.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using Microsoft.Win32;

namespace ElnoRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays the page out as three rows: the run grid on top, a button bar in the middle and a
    /// detail area below.
    /// </summary>
    private UIElement RunsPage()
    {
        var root = new Grid();
        // The middle row is Auto, so it takes only the button bar's height. The remaining height
        // splits 3:2 between the grids, for example 500 px left over gives 300 px to runs and 200
        // px to details.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        // The handler is attached on the shared _runs field, so each call of RunsPage adds one
        // more subscription.
        _runs.SelectionChanged += (_, _) => RefreshSelectedRunDetails();
        Grid.SetRow(_runs, 0); root.Children.Add(_runs);
        // Both review buttons start disabled. Each one passes a fixed NeedsReviewResolution to
        // ResolveSelectedReview.
        _confirmReviewSucceeded = Button("Confirm succeeded", () => ResolveSelectedReview(NeedsReviewResolution.ConfirmedSucceeded));
        _confirmReviewSucceeded.IsEnabled = false;
        _confirmReviewFailed = Button("Confirm failed", () => ResolveSelectedReview(NeedsReviewResolution.ConfirmedFailed));
        _confirmReviewFailed.IsEnabled = false;
        var controls = Buttons(Button("Cancel gracefully", CancelRun),
            _confirmReviewSucceeded,
            _confirmReviewFailed,
            Button("View failure reason", ShowFailureReason),
            Button("View run result", ShowRunResult),
            Button("Export diagnostic bundle", ExportRunDiagnostic),
            Button("Open run folder", OpenRunDirectory),
            Button("Refresh", RefreshAll));
        controls.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(controls, 1); root.Children.Add(controls);
        var detail = new Grid();
        // Columns are 5*, Auto and 4*, with the splitter in the Auto column. For example, 908 px
        // of width less the 8 px splitter leaves 900 px, split about 500 px for events and 400 px
        // for external actions until the user drags the splitter.
        detail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
        detail.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        detail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });

        var eventsPanel = new DockPanel();
        var eventsHeader = new TextBlock
        {
            Text = "Run events",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // A DockPanel fills its remaining space with the last child added. The header is docked to
        // the top first, so _events, added after it, takes the rest.
        DockPanel.SetDock(eventsHeader, Dock.Top);
        eventsPanel.Children.Add(eventsHeader);
        eventsPanel.Children.Add(_events);
        Grid.SetColumn(eventsPanel, 0);
        detail.Children.Add(eventsPanel);

        // The explicit width gives the Auto column its size. A Transparent brush, unlike a null
        // background, still receives mouse input, so the splitter stays draggable while invisible.
        var splitter = new GridSplitter
        {
            Width = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = System.Windows.Media.Brushes.Transparent
        };
        Grid.SetColumn(splitter, 1);
        detail.Children.Add(splitter);

        var externalActionPanel = BuildExternalActionPanel();
        Grid.SetColumn(externalActionPanel, 2);
        detail.Children.Add(externalActionPanel);

        Grid.SetRow(detail, 2);
        root.Children.Add(detail);
        return root;
    }

    /// <summary>
    /// Builds the external-action column as a DockPanel. The header is docked at the top and the
    /// technical expander at the bottom, and _externalActions is added last. Both docked children
    /// must be added before the list, because the last child is the one that fills the space
    /// between them.
    /// </summary>
    private UIElement BuildExternalActionPanel()
    {
        var panel = new DockPanel();

        var header = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        header.Children.Add(new TextBlock
        {
            Text = "External actions · unattended monitoring",
            FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(30, 64, 175))
        });
        header.Children.Add(_externalActionSummary);
        header.Children.Add(_externalActionGuidance);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        // The expander starts collapsed, so the identifier details stay hidden until the user
        // opens it.
        var technicalExpander = new Expander
        {
            Header = "Technical details (ActionId / idempotency key / request digest)",
            IsExpanded = false,
            Margin = new Thickness(12, 8, 0, 0),
            Content = _externalActionTechnical
        };
        DockPanel.SetDock(technicalExpander, Dock.Bottom);
        panel.Children.Add(technicalExpander);

        _externalActions.Margin = new Thickness(12, 0, 0, 0);
        panel.Children.Add(_externalActions);
        return panel;
    }

    private UIElement EnginePage()
    {
        // DockPage returns a panel together with a toolbar, and the buttons are placed in that
        // toolbar.
        var page = DockPage(_engines);
        page.Toolbar.Children.Add(Buttons(
            Button("Read-only Excel environment probe", ProbeEngines),
            Button("Excel registration repair assistant", () =>
            {
                // ShowDialog blocks until the repair window closes. ProbeEngines therefore runs
                // afterwards and reflects any change made in the dialog. Setting Owner keeps the
                // dialog tied to the main window.
                new ExcelRegistrationRepairWindow(_paths) { Owner = this }.ShowDialog();
                ProbeEngines();
            }),
            Button("Refresh", RefreshAll)));
        return page.Panel;
    }

    /// <summary>
    /// Each ConfigureDashboardGrid call takes tuples of header text, bound property name and column
    /// width. Using nameof means renaming a view-row property breaks the build instead of leaving a
    /// silently empty column.
    /// </summary>
    private UIElement EvidencePage()
    {
        ConfigureDashboardGrid(_stabilityMetricSnapshots,
            ("Window", nameof(StabilityMetricsViewRow.Window), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Terminal runs", nameof(StabilityMetricsViewRow.TerminalRuns), DataGridLength.Auto),
            ("Commit rate", nameof(StabilityMetricsViewRow.CommittedRate), DataGridLength.Auto),
            ("Zero-touch rate", nameof(StabilityMetricsViewRow.ZeroTouchRate), DataGridLength.Auto),
            ("Recovered/retried", nameof(StabilityMetricsViewRow.Recovery), DataGridLength.Auto),
            ("Duplicate receipts", nameof(StabilityMetricsViewRow.DuplicateReceipts), DataGridLength.Auto),
            ("False successes", nameof(StabilityMetricsViewRow.FalseSuccess), DataGridLength.Auto),
            ("Process escape rate", nameof(StabilityMetricsViewRow.ProcessEscapeRate), DataGridLength.Auto),
            ("Evidence status", nameof(StabilityMetricsViewRow.EvidenceReady), new DataGridLength(2, DataGridLengthUnitType.Star)));
        ConfigureDashboardGrid(_compatibilityAttestations,
            ("Environment", nameof(CompatibilityAttestationViewRow.Environment), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Matrix", nameof(CompatibilityAttestationViewRow.Matrix), DataGridLength.Auto),
            ("Product version", nameof(CompatibilityAttestationViewRow.ProductVersion), DataGridLength.Auto),
            ("Golden set", nameof(CompatibilityAttestationViewRow.GoldenSet), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Result", nameof(CompatibilityAttestationViewRow.Result), DataGridLength.Auto),
            ("Cases", nameof(CompatibilityAttestationViewRow.Cases), DataGridLength.Auto),
            ("Finished", nameof(CompatibilityAttestationViewRow.FinishedAt), DataGridLength.Auto),
            ("Evidence ID", nameof(CompatibilityAttestationViewRow.EvidenceId), new DataGridLength(2, DataGridLengthUnitType.Star)));
        ConfigureDashboardGrid(_compatibilityMatrixReports,
            ("Matrix", nameof(CompatibilityMatrixViewRow.Matrix), DataGridLength.Auto),
            ("Product version", nameof(CompatibilityMatrixViewRow.ProductVersion), DataGridLength.Auto),
            ("Golden set", nameof(CompatibilityMatrixViewRow.GoldenSet), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Coverage", nameof(CompatibilityMatrixViewRow.Coverage), DataGridLength.Auto),
            ("Result", nameof(CompatibilityMatrixViewRow.Result), DataGridLength.Auto),
            ("Runtime authorization", nameof(CompatibilityMatrixViewRow.RuntimeAuthorization), DataGridLength.Auto),
            ("Generated", nameof(CompatibilityMatrixViewRow.GeneratedAt), DataGridLength.Auto),
            ("Evidence ID", nameof(CompatibilityMatrixViewRow.EvidenceId), new DataGridLength(2, DataGridLengthUnitType.Star)));
        // The grids sit inside a StackPanel inside a ScrollViewer, which offers unlimited height.
        // Fixed heights give each grid its own scrollbar instead of letting it grow to show every
        // row.
        _stabilityMetricSnapshots.Height = 160;
        _compatibilityAttestations.Height = 180;
        _compatibilityMatrixReports.Height = 150;

        var page = new StackPanel { Margin = new Thickness(16) };
        page.Children.Add(SectionTitle("P2-A · production stability and compatibility qualification evidence"));
        page.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 5, 0, 10),
            TextWrapping = TextWrapping.Wrap,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)),
            Text = "This page only collects, verifies, and displays auditable evidence. Sufficient metrics or a passing matrix never enable DRARERIA automatically, and never widen external action permissions."
        });
        page.Children.Add(Buttons(
            Button("Refresh 30-day metrics", GenerateStabilityMetrics),
            Button("Import qualification attestation", ImportCompatibilityAttestation),
            Button("Import matrix report", ImportCompatibilityMatrixReport),
            Button("Refresh", RefreshAll)));
        _stabilityMetricsSummary.Margin = new Thickness(0, 12, 0, 8);
        page.Children.Add(_stabilityMetricsSummary);
        page.Children.Add(_stabilityMetricSnapshots);
        page.Children.Add(new TextBlock { Text = "Qualification Attestations", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) });
        page.Children.Add(_compatibilityAttestations);
        page.Children.Add(new TextBlock { Text = "Compatibility Matrix Reports", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) });
        page.Children.Add(_compatibilityMatrixReports);
        // The whole stacked page scrolls vertically when it is taller than the window.
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };
    }

    private void GenerateStabilityMetrics()
    {
        // Taking the time once makes the window end and the snapshot's third timestamp argument
        // the same instant. The window covers the 30 days before that instant.
        var now = DateTimeOffset.UtcNow;
        _repository.CreateStabilityMetricsSnapshot(now.AddDays(-30), now, now, "local");
        RefreshAll();
    }

    private void ImportCompatibilityAttestation()
    {
        // Multiselect lets several attestation files be imported in one pass.
        var dialog = new OpenFileDialog
        {
            Title = "Import ElnoRa compatibility qualification attestation",
            Filter = "Qualification attestation JSON|*.json|All files|*.*",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool. Comparing with true treats both cancel (false) and
        // null as "do nothing".
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Files are read, deserialized and saved one at a time in the order the dialog returns
        // them. An exception on any file stops the loop: earlier files stay saved, and RefreshAll
        // is not reached.
        foreach (var path in dialog.FileNames)
        {
            var attestation = ElnoRaJson.Deserialize<CompatibilityQualificationAttestation>(File.ReadAllText(path));
            _repository.SaveCompatibilityAttestation(attestation);
        }

        RefreshAll();
    }

    private void ImportCompatibilityMatrixReport()
    {
        // Unlike the attestation import, this dialog accepts a single file.
        var dialog = new OpenFileDialog
        {
            Title = "Import ElnoRa compatibility matrix report",
            Filter = "Matrix report JSON|*.json|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // File.ReadAllText throws if the file cannot be read. In that case nothing is saved and
        // the refresh is skipped.
        var report = ElnoRaJson.Deserialize<CompatibilityMatrixReport>(File.ReadAllText(dialog.FileName));
        _repository.SaveCompatibilityMatrixReport(report);
        RefreshAll();
    }

    private UIElement CredentialPage()
    {
        // MaxWidth keeps the form narrow on wide windows.
        var page = new StackPanel { Margin = new Thickness(16), MaxWidth = 620 };
        var id = new TextBox { Margin = new Thickness(0, 4, 0, 10) };
        var secret = new PasswordBox { Margin = new Thickness(0, 4, 0, 10) };
        page.Children.Add(new TextBlock { Text = "Credential ID (tasks store only this ID)" });
        page.Children.Add(id);
        page.Children.Add(new TextBlock { Text = "Password (stored in Windows Credential Manager)" });
        page.Children.Add(secret);
        page.Children.Add(Buttons(Button("Save/update", () =>
        {
            // The ID is trimmed before both save and delete, so an entry saved with stray spaces
            // can be deleted by typing the same ID with or without them. The password is passed
            // exactly as typed.
            new WindowsCredentialStore().Save(id.Text.Trim(), secret.Password);
            // The password box is cleared after each save, so the secret does not stay in the
            // control.
            secret.Clear();
            MessageBox.Show("Credential saved. Passwords are never written to the database or logs.", "ElnoRa");
        }), Button("Delete", () =>
        {
            // Delete needs only the ID. The password box is cleared here as well, so nothing typed
            // remains after either action.
            new WindowsCredentialStore().Delete(id.Text.Trim());
            secret.Clear();
            MessageBox.Show("Credential deleted.", "ElnoRa");
        })));
        page.Children.Add(new TextBlock { Margin = new Thickness(0, 18, 0, 0), TextWrapping = TextWrapping.Wrap, Text = "Security boundary: credentials never reach the command line, environment variables, context.json, SQLite, or logs. The Agent sends them only after the Worker handshake, over a current-user-only named pipe." });
        return page;
    }
}
