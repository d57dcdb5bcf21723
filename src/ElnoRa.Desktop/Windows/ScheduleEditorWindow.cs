/*
 * Edits a schedule that starts either one task or one workflow, both offered in one combined list.
 * The constructor fills the controls from the given schedule or a new default one. UpdateModeUi
 * enables only the day-of-week, day-of-month or interval field that the chosen repeat kind uses.
 * Save validates the whole form and reports every problem at once. When the form is valid, Save
 * writes an edited copy of the original into Value and closes with a true dialog result. On error,
 * Value is left unchanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ElnoRa.Core;

namespace ElnoRa.Desktop;

/// <summary>Creates or edits a schedule that starts one task or one workflow (the Schedules page).</summary>
internal sealed class ScheduleEditorWindow : Window
{
    private readonly ScheduleDefinition _original;
    private readonly TextBox _name;
    private readonly ComboBox _target;
    private readonly ComboBox _kind = new() { ItemsSource = Enum.GetValues<ScheduleKind>() };
    private readonly DatePicker _startDate = new();
    private readonly TextBox _startTime = new();
    private readonly ComboBox _weeklyDay = new() { ItemsSource = Enum.GetValues<DayOfWeek>() };
    private readonly TextBox _monthlyDay = new();
    private readonly TextBox _interval = new();
    private readonly ComboBox _missedPolicy = new() { ItemsSource = Enum.GetValues<MissedFirePolicy>() };
    private readonly CheckBox _enabled = new() { Content = "Enabled", Margin = new Thickness(0, 10, 0, 0) };

    public ScheduleEditorWindow(IReadOnlyList<TaskDefinition> tasks, IReadOnlyList<WorkflowDefinition> workflows, ScheduleDefinition? schedule)
    {
        _original = schedule ?? new ScheduleDefinition();
        Value = _original;
        Title = schedule is null ? "New schedule" : $"Edit schedule: {schedule.Name}";
        Width = 560;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Tasks come first, then workflows. Both are wrapped as WorkflowEditorItem entries, so one
        // ComboBox can hold them.
        var targets = tasks.Select(WorkflowEditorItem.ForTask).Concat(workflows.Select(WorkflowEditorItem.ForWorkflow)).ToArray();
        _name = new TextBox { Text = _original.Name };
        _target = new ComboBox
        {
            ItemsSource = targets,
            DisplayMemberPath = nameof(WorkflowEditorItem.DisplayName),
            SelectedItem = targets.FirstOrDefault(item => _original.WorkflowDefinitionId is { } workflowId
                ? item.WorkflowDefinitionId == workflowId
                : item.TaskDefinitionId == _original.TaskDefinitionId && item.WorkflowDefinitionId is null)
        };
        _kind.SelectedItem = _original.Kind;
        _startDate.SelectedDate = _original.LocalStart.Date;
        _startTime.Text = _original.LocalStart.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Weekly and monthly fields fall back to the start date's own day. Example: a start on a
        // Tuesday the 14th preselects Tuesday and 14.
        _weeklyDay.SelectedItem = _original.WeeklyDay ?? _original.LocalStart.DayOfWeek;
        _monthlyDay.Text = (_original.MonthlyDay ?? _original.LocalStart.Day).ToString(CultureInfo.InvariantCulture);
        _interval.Text = _original.IntervalMinutes.ToString(CultureInfo.InvariantCulture);
        _missedPolicy.SelectedItem = _original.MissedPolicy;
        _enabled.IsChecked = _original.Enabled;
        // The handler is attached after the kind is set, which is why UpdateModeUi is called
        // explicitly at the end of the constructor.
        _kind.SelectionChanged += (_, _) => UpdateModeUi();

        var panel = new StackPanel { Margin = new Thickness(16) };
        Add(panel, "Schedule name", _name);
        Add(panel, "Task or workflow", _target);
        Add(panel, "Repeat", _kind);
        Add(panel, "Start date", _startDate);
        Add(panel, "Start time (HH:mm, local)", _startTime);
        Add(panel, "Day of week (weekly)", _weeklyDay);
        Add(panel, "Day of month (monthly)", _monthlyDay);
        Add(panel, "Interval in minutes (fixed interval)", _interval);
        Add(panel, "Missed run policy", _missedPolicy);
        panel.Children.Add(_enabled);
        var save = new Button { Content = "Save", Width = 110, Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, IsDefault = true };
        save.Click += (_, _) => Save();
        panel.Children.Add(save);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        UpdateModeUi();
    }

    public ScheduleDefinition Value { get; private set; }

    private void UpdateModeUi()
    {
        // No selected kind is treated as Once, which disables all three mode-specific fields.
        var kind = (ScheduleKind?)_kind.SelectedItem ?? ScheduleKind.Once;
        _weeklyDay.IsEnabled = kind == ScheduleKind.Weekly;
        _monthlyDay.IsEnabled = kind == ScheduleKind.Monthly;
        _interval.IsEnabled = kind == ScheduleKind.FixedInterval;
    }

    private void Save()
    {
        var kind = (ScheduleKind?)_kind.SelectedItem ?? ScheduleKind.Once;
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(_name.Text)) errors.Add("Enter a schedule name.");
        // target is assigned null! only to satisfy definite assignment. It is read only after the
        // error check has returned, which means a selection exists.
        if (_target.SelectedItem is not WorkflowEditorItem target) { errors.Add("Select the task or workflow to start."); target = null!; }
        // The text is trimmed, then parsed as hh:mm in the invariant culture. Example: '07:30'
        // becomes 7 h 30 min.
        if (!TimeSpan.TryParseExact(_startTime.Text.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var time)) errors.Add("The start time must use HH:mm.");
        // Unparseable text becomes 0. That fails the 1 to 31 check only for monthly schedules,
        // because other kinds ignore the field.
        var monthlyDay = int.TryParse(_monthlyDay.Text, out var day) ? day : 0;
        if (kind == ScheduleKind.Monthly && monthlyDay is < 1 or > 31) errors.Add("The day of month must be between 1 and 31.");
        // The same pattern applies here: an empty or non-numeric interval becomes 0 and is
        // rejected only for fixed-interval schedules.
        var interval = int.TryParse(_interval.Text, out var minutes) ? minutes : 0;
        if (kind == ScheduleKind.FixedInterval && interval < 1) errors.Add("The interval must be at least one minute.");
        if (errors.Count > 0)
        {
            MessageBox.Show(string.Join(Environment.NewLine, errors), "Invalid schedule", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The with-expression copies the original, so every property not listed here keeps its
        // stored value.
        Value = _original with
        {
            Name = _name.Text.Trim(),
            TaskDefinitionId = target.WorkflowDefinitionId is null ? target.TaskDefinitionId : null,
            WorkflowDefinitionId = target.WorkflowDefinitionId,
            Kind = kind,
            LocalStart = (_startDate.SelectedDate ?? DateTime.Today).Date + time,
            WeeklyDay = kind == ScheduleKind.Weekly ? (DayOfWeek?)_weeklyDay.SelectedItem ?? DayOfWeek.Monday : null,
            MonthlyDay = kind == ScheduleKind.Monthly ? monthlyDay : null,
            IntervalMinutes = kind == ScheduleKind.FixedInterval ? interval : _original.IntervalMinutes,
            TimeZoneId = TimeZoneInfo.Local.Id,
            MissedPolicy = (MissedFirePolicy?)_missedPolicy.SelectedItem ?? _original.MissedPolicy,
            Enabled = _enabled.IsChecked == true
        };
        // Setting DialogResult closes a window opened with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    private static void Add(Panel panel, string label, UIElement field)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 2) });
        panel.Children.Add(field);
    }
}
