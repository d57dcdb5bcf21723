using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Desktop.ServiceCenter;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Desktop;

/// <summary>
/// The main window's state and frame: its fields, the tabs built from the page builders, the refresh cycle
/// and the selection details of the Runs and VBA module pages.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly ElnoRaPaths _paths;
    private readonly ElnoRaRepository _repository;
    private readonly LocalLicenseDecisionSource _license;
    private readonly StructuredFileLogger _securityLog;
    private readonly ServiceCenterPage _serviceCenterPage;
    private readonly SignedResultPage _signedResultPage;
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private RemoteWorkerDesktopConfiguration _remoteWorkerConfiguration = new();

    private readonly TextBlock _licenseSummary = new();
    private readonly TextBlock _licenseDevice = new();
    private readonly TextBlock _remoteWorkerSummary = new();
    private readonly TextBlock _remoteWorkerDetails = new();
    private readonly TextBlock _remoteWorkerGuidance = new();
    private readonly TextBlock _externalActionSummary = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _externalActionGuidance = new() { Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _externalActionTechnical = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas") };
    private readonly TextBlock _stabilityMetricsSummary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _metricTotalRuns = MetricText();
    private readonly TextBlock _metricTotalUsage = MetricText();
    private readonly TextBlock _metricActiveRuns = MetricText();
    private readonly TextBlock _metricOutcome = MetricText();
    private readonly TextBlock _workflowProgressText = new() { Margin = new Thickness(0, 8, 0, 4) };
    private readonly ProgressBar _workflowProgress = new() { Height = 14, Minimum = 0, Maximum = 100 };
    private readonly CheckBox _recordOflDraftOnRun = new() { Content = "Record an OFL draft on run", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private Button _openRemoteWorkerAdmin = new();
    private Button _confirmReviewSucceeded = new();
    private Button _confirmReviewFailed = new();

    private readonly DataGrid _tasks = GridView();
    private readonly DataGrid _plugins = GridView();
    private readonly DataGrid _vbaModules = GridView();
    private readonly DataGrid _vbaVersions = GridView();
    private readonly DataGrid _workflows = GridView();
    private readonly DataGrid _schedules = GridView();
    private readonly DataGrid _runs = RunGridView();
    private readonly DataGrid _events = GridView();
    private readonly DataGrid _externalActions = ExternalActionGridView();
    private readonly DataGrid _engines = GridView();
    private readonly DataGrid _stabilityMetricSnapshots = GridView();
    private readonly DataGrid _compatibilityAttestations = GridView();
    private readonly DataGrid _compatibilityMatrixReports = GridView();
    private readonly DataGrid _dashboardWorkflowRuns = GridView();
    private readonly DataGrid _dashboardWorkflowTasks = GridView();
    private readonly DataGrid _dashboardRecentTasks = GridView();

    private IReadOnlyList<TaskRunRecord> _dashboardRuns = [];
    private IReadOnlyDictionary<Guid, string> _dashboardTaskNames = new Dictionary<Guid, string>();
    private IReadOnlyDictionary<Guid, TaskEventRecord> _dashboardLatestEvents = new Dictionary<Guid, TaskEventRecord>();

    public MainWindow(ElnoRaPaths paths, ElnoRaRepository repository, LocalLicenseDecisionSource license)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _securityLog = new StructuredFileLogger(paths, "security");
        _serviceCenterPage = new ServiceCenterPage(paths, license, DisplayVersion());
        _signedResultPage = new SignedResultPage(repository, license);
        Title = $"ElnoRa {DisplayVersion()}";
        Width = 1280;
        Height = 820;
        MinWidth = 960;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new TabControl
        {
            Margin = new Thickness(8),
            Items =
            {
                Tab("Dashboard", DashboardPage()),
                Tab("Tasks", TaskPage()),
                Tab("Plugins", PluginPage()),
                Tab("VBA modules", VbaModulePage()),
                Tab("Workflows", WorkflowPage()),
                Tab("Schedules", SchedulePage()),
                Tab("Runs", RunsPage()),
                Tab("Engines", EnginePage()),
                Tab("P2-A evidence", EvidencePage()),
                Tab("Signed results", _signedResultPage.Content),
                Tab("Credentials", CredentialPage()),
                Tab("Settings", new ScrollViewer { Content = SettingsPage(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto }),
                Tab("License", LicensePage()),
                Tab("Remote Worker", RemoteWorkerPage()),
                Tab("Service Center", _serviceCenterPage.Content)
            }
        };
        _refreshTimer.Tick += Refresh;
        Loaded += ShowLicenseReminder;
        Closed += MarkClosing;
    }

    private UIElement DashboardPage()
    {
        ConfigureDashboardGrid(_dashboardWorkflowRuns,
            ("Workflow", nameof(DashboardWorkflowRow.Name), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Status", nameof(DashboardWorkflowRow.Status), DataGridLength.Auto),
            ("Progress", nameof(DashboardWorkflowRow.Progress), DataGridLength.Auto),
            ("Duration", nameof(DashboardWorkflowRow.Duration), DataGridLength.Auto));
        ConfigureDashboardGrid(_dashboardWorkflowTasks,
            ("#", nameof(DashboardTaskRow.Order), DataGridLength.Auto),
            ("Task", nameof(DashboardTaskRow.Name), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Status", nameof(DashboardTaskRow.Status), DataGridLength.Auto),
            ("Current step", nameof(DashboardTaskRow.Process), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Result", nameof(DashboardTaskRow.Result), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Duration", nameof(DashboardTaskRow.Duration), DataGridLength.Auto),
            ("Finished", nameof(DashboardTaskRow.FinishedAt), DataGridLength.Auto));
        ConfigureDashboardGrid(_dashboardRecentTasks,
            ("Task", nameof(DashboardRecentTaskRow.Name), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Workflow", nameof(DashboardRecentTaskRow.Workflow), DataGridLength.Auto),
            ("Status", nameof(DashboardRecentTaskRow.Status), DataGridLength.Auto),
            ("Current step", nameof(DashboardRecentTaskRow.Process), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Result", nameof(DashboardRecentTaskRow.Result), new DataGridLength(2, DataGridLengthUnitType.Star)),
            ("Duration", nameof(DashboardRecentTaskRow.Duration), DataGridLength.Auto),
            ("Started", nameof(DashboardRecentTaskRow.StartedAt), DataGridLength.Auto));
        _dashboardWorkflowRuns.Height = 170;
        _dashboardWorkflowTasks.Height = 200;
        _dashboardRecentTasks.Height = 240;
        _dashboardWorkflowRuns.SelectionChanged += (_, _) => RefreshDashboardWorkflowDetails(DateTimeOffset.UtcNow);

        var metrics = new WrapPanel();
        metrics.Children.Add(MetricCard("Task runs", _metricTotalRuns, Color.FromRgb(30, 64, 175)));
        metrics.Children.Add(MetricCard("Total run time", _metricTotalUsage, Color.FromRgb(21, 128, 61)));
        metrics.Children.Add(MetricCard("Active runs", _metricActiveRuns, Color.FromRgb(194, 65, 12)));
        metrics.Children.Add(MetricCard("Succeeded / failed", _metricOutcome, Color.FromRgb(91, 33, 182)));

        var page = new StackPanel { Margin = new Thickness(16) };
        page.Children.Add(metrics);
        page.Children.Add(Buttons(
            Button("Pause/resume scheduling", TogglePause),
            Button("Safe scheduler recovery", RecoverScheduler),
            Button("Refresh", RefreshAll)));
        page.Children.Add(SectionTitle("Workflow runs"));
        page.Children.Add(_dashboardWorkflowRuns);
        page.Children.Add(Buttons(Button("Cancel workflow", CancelSelectedWorkflowRun)));
        page.Children.Add(_workflowProgressText);
        page.Children.Add(_workflowProgress);
        page.Children.Add(_dashboardWorkflowTasks);
        page.Children.Add(SectionTitle("Recent tasks"));
        page.Children.Add(_dashboardRecentTasks);
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void RefreshAll()
    {
        var nowUtc = DateTimeOffset.UtcNow;
        var selectedTaskId = Selected<TaskDefinition>(_tasks)?.Id;
        var selectedRunId = SelectedRun()?.Id;
        var tasks = _repository.ListTasks();
        var runs = _repository.ListRuns();
        var events = _repository.ListLatestTaskEvents();
        _tasks.ItemsSource = tasks;
        _tasks.SelectedItem = tasks.FirstOrDefault(item => item.Id == selectedTaskId);
        var selectedPlugin = Selected<PluginRecord>(_plugins);
        var plugins = _repository.ListPlugins();
        _plugins.ItemsSource = plugins;
        _plugins.SelectedItem = plugins.FirstOrDefault(item => item.Id == selectedPlugin?.Id && item.Version == selectedPlugin.Version);
        var selectedModuleId = (_vbaModules.SelectedItem as VbaModuleCatalogItem)?.Id;
        var modules = VbaModuleCatalog();
        _vbaModules.ItemsSource = modules;
        _vbaModules.SelectedItem = modules.FirstOrDefault(item => item.Id == selectedModuleId);
        var selectedWorkflowId = Selected<WorkflowDefinition>(_workflows)?.Id;
        var workflows = _repository.ListWorkflows();
        _workflows.ItemsSource = workflows;
        _workflows.SelectedItem = workflows.FirstOrDefault(item => item.Id == selectedWorkflowId);
        var selectedScheduleId = Selected<ScheduleDefinition>(_schedules)?.Id;
        var schedules = _repository.ListSchedules();
        _schedules.ItemsSource = schedules;
        _schedules.SelectedItem = schedules.FirstOrDefault(item => item.Id == selectedScheduleId);
        _engines.ItemsSource = _repository.ListEngineCapabilities();

        var actionsByRun = _repository.ListExternalActionsForRuns(runs.Select(run => run.Id).ToArray())
            .GroupBy(item => item.TaskRunId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<ExternalActionRecord>)group.ToArray());
        var runRows = runs.Select(run => new RunListRow
        {
            Run = run,
            TaskName = run.DisplayTaskName,
            Status = TaskStatusText(run.Status),
            ExternalAction = ExternalActionPresentation.Summarize(actionsByRun.GetValueOrDefault(run.Id) ?? []),
            Attempt = run.AttemptNumber.ToString(),
            Duration = TaskRunUsage.FormatHoursMinutes(TaskRunUsage.Duration(run, nowUtc)),
            CreatedAt = FormatTime(run.CreatedAtUtc),
            Result = TaskResult(run)
        }).ToArray();
        _runs.ItemsSource = runRows;
        _runs.SelectedItem = runRows.FirstOrDefault(row => row.Run.Id == selectedRunId);

        var snapshots = _repository.ListStabilityMetricsSnapshots();
        _stabilityMetricsSummary.Text = EvidencePresentation.Summary(snapshots.FirstOrDefault());
        _stabilityMetricSnapshots.ItemsSource = snapshots.Select(EvidencePresentation.Metrics).ToArray();
        _compatibilityAttestations.ItemsSource = _repository.ListCompatibilityAttestations().Select(EvidencePresentation.Attestation).ToArray();
        _compatibilityMatrixReports.ItemsSource = _repository.ListCompatibilityMatrixReports().Select(EvidencePresentation.Matrix).ToArray();

        RefreshDashboard(tasks, runs, events, _repository.ListWorkflowRuns(), _repository.GetTaskUsageSummary(nowUtc), nowUtc);
        RefreshSelectedRunDetails();
        RefreshLicenseSummary();
        RefreshRemoteWorkerSummary();
        _signedResultPage.Refresh();
    }

    private TaskRunRecord? SelectedRun() => (_runs.SelectedItem as RunListRow)?.Run;

    private static string TaskResult(TaskRunRecord run)
    {
        var failure = string.Join(": ", new[] { run.ErrorCode, run.ErrorMessage }.Where(item => !string.IsNullOrWhiteSpace(item)));
        if (failure.Length > 0) return Compact(SecretRedactor.Redact(failure), 110);
        return run.Status == TaskRunStatus.Succeeded ? "Completed"
            : TaskStateMachine.IsTerminal(run.Status) ? TaskStatusText(run.Status)
            : "—";
    }

    private void RefreshSelectedRunDetails()
    {
        var run = SelectedRun();
        _confirmReviewSucceeded.IsEnabled = run?.Status == TaskRunStatus.NeedsReview;
        _confirmReviewFailed.IsEnabled = run?.Status == TaskRunStatus.NeedsReview;
        if (run is null)
        {
            _events.ItemsSource = Array.Empty<TaskEventRecord>();
            ShowExternalActions(new ExternalActionViewModel());
            return;
        }

        _events.ItemsSource = _repository.ListEvents(run.Id, 500);
        var actions = _repository.ListExternalActions(run.Id);
        var attempt = _repository.GetLatestAttempt(run.Id);
        IReadOnlyList<ExternalActionAttemptRecord> attempts = attempt is null ? [] : _repository.ListExternalActionAttempts(run.Id, attempt.Id);
        AutomaticRetryDecision retry;
        try
        {
            retry = AutomaticRetrySafetyPolicy.Evaluate(_repository.GetSnapshot(run.Id));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or System.Text.Json.JsonException)
        {
            retry = new AutomaticRetryDecision(false, SecretRedactor.Redact(exception.Message));
        }
        ShowExternalActions(ExternalActionPresentation.Build(attempt?.AttemptNumber ?? run.AttemptNumber, actions, attempts, retry));
    }

    private void ShowExternalActions(ExternalActionViewModel view)
    {
        _externalActionSummary.Text = view.Summary;
        _externalActionSummary.Foreground = view.VisualState switch
        {
            ExternalActionVisualState.Success => Brushes.SeaGreen,
            ExternalActionVisualState.Warning => Brushes.DarkOrange,
            ExternalActionVisualState.Error => Brushes.Firebrick,
            ExternalActionVisualState.Active => Brushes.DodgerBlue,
            _ => Brushes.SlateGray
        };
        _externalActionGuidance.Text = view.Guidance;
        _externalActionGuidance.FontWeight = view.RequiresHumanReview ? FontWeights.SemiBold : FontWeights.Normal;
        _externalActions.ItemsSource = view.Rows;
        _externalActionTechnical.Text = view.TechnicalDetails;
    }

    private IReadOnlyList<VbaModuleCatalogItem> VbaModuleCatalog() => _repository.ListVbaModules(includeArchived: true)
        .Select(module => new VbaModuleCatalogItem(module, _repository.ListVbaModuleVersions(module.Id)))
        .ToArray();

    private void RefreshVbaVersions()
    {
        var selectedVersion = (_vbaVersions.SelectedItem as VbaModuleVersion)?.Version;
        var versions = (_vbaModules.SelectedItem as VbaModuleCatalogItem)?.Versions ?? Array.Empty<VbaModuleVersion>();
        _vbaVersions.ItemsSource = versions;
        _vbaVersions.SelectedItem = versions.FirstOrDefault(item => item.Version == selectedVersion);
    }
}
