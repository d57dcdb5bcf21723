using System.Windows.Controls;
using System.Windows.Media;

namespace ElnoRa.Desktop;

/// <summary>A docked page: the panel to show and the toolbar its builder fills.</summary>
internal sealed record DockResult(DockPanel Panel, StackPanel Toolbar);

/// <summary>One row of the Dashboard's recent-task grid.</summary>
internal sealed record DashboardRecentTaskRow
{
    public string Name { get; init; } = "";
    public string Workflow { get; init; } = "";
    public string Status { get; init; } = "";
    public string Process { get; init; } = "";
    public string Result { get; init; } = "";
    public string Duration { get; init; } = "";
    public string StartedAt { get; init; } = "";
    public Brush StatusBrush { get; init; } = Brushes.SlateGray;
}

/// <summary>A drop-down entry for an enum value with its label and tooltip description.</summary>
internal sealed record EnumDisplayItem<T>(T Value, string Label, string Description) where T : struct, Enum;

/// <summary>Display state of the external-action panel on the Runs page.</summary>
public enum ExternalActionVisualState
{
    Idle = 0,
    Active = 1,
    Success = 2,
    Warning = 3,
    Error = 4
}

/// <summary>One external action of the selected run, as shown in the Runs page grid.</summary>
public sealed record ExternalActionViewRow
{
    public string Action { get; init; } = "";
    public string Target { get; init; } = "";
    public string Status { get; init; } = "";
    public string Attempt { get; init; } = "";
    public string Result { get; init; } = "";
}

/// <summary>The external-action panel of the selected run.</summary>
public sealed record ExternalActionViewModel
{
    public string Summary { get; init; } = "○ this run has no external actions";
    public string Guidance { get; init; } = "No external system is called by this run.";
    public ExternalActionVisualState VisualState { get; init; } = ExternalActionVisualState.Idle;
    public bool RequiresHumanReview { get; init; }
    public IReadOnlyList<ExternalActionViewRow> Rows { get; init; } = [];
    public string TechnicalDetails { get; init; } = "";
}
