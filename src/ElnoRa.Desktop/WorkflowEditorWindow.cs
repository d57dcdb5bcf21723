/*
 * A WPF dialog that edits one workflow definition as a single ordered group of task or
 * sub-workflow targets, and writes the edited copy to Value on save. The targets not in the group
 * fill the left list, and the group fills the right list. Buttons and drag-and-drop both route
 * through MoveToWorkflow, MoveToAvailable and MoveSelected, which keep the two observable
 * collections disjoint by Key. Save turns the right-hand order into steps that are either all
 * independent or each chained to its predecessor, and it rejects result bindings that no longer
 * point at the immediately preceding step. CanSafelyEdit screens out workflows whose step graph
 * this one-level layout cannot reproduce.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ElnoRa.Core;

namespace ElnoRa.Desktop;

// One-level workflow editor: choose a target on the left and add it to the ordered workflow group on the right,
// either with the buttons or by dragging and dropping between the two lists.
internal sealed partial class WorkflowEditorWindow : Window
{
    /// <summary>
    /// Kept so Save can copy the definition with `with`, preserving every property this window does
    /// not edit.
    /// </summary>
    private readonly WorkflowDefinition _original;
    /// <summary>
    /// The full candidate set; the left list is always rebuilt from it, minus whatever Key is
    /// already grouped.
    /// </summary>
    private readonly IReadOnlyList<WorkflowEditorItem> _allTargets;
    private readonly TextBox _name;
    private readonly TextBox _concurrency;
    private readonly ObservableCollection<WorkflowEditorItem> _availableTargets;
    private readonly ObservableCollection<WorkflowEditorItem> _workflowTargets;
    private readonly ListBox _availableList;
    private readonly ListBox _workflowList;
    private readonly CheckBox _parallel;
    /// <summary>
    /// Drag state set on mouse-down; _dragTarget and _dragSource stay null unless the press landed
    /// on a list item.
    /// </summary>
    private Point _dragStart;
    private WorkflowEditorItem? _dragTarget;
    private ListBox? _dragSource;

    /// <summary>
    /// Assigned only by a successful Save, which also sets DialogResult to true.
    /// </summary>
    public WorkflowDefinition Value { get; private set; }

    /// <summary>Reports whether this editor can represent the workflow's steps (no duplicate targets, fully parallel or strictly sequential).</summary>
    public static bool CanSafelyEdit(WorkflowDefinition workflow)
    {
        // Steps are ordered by Order first, so "sequential" below means each step depends on the
        // one just before it in that order.
        WorkflowStep[] steps = workflow.Steps.OrderBy(item => item.Order).ToArray();
        // A target is keyed by its sub-workflow id if present, otherwise its task id; the same
        // target appearing twice cannot be shown once per list, so the workflow is refused.
        if (steps.GroupBy(step => step.WorkflowDefinitionId.HasValue ? $"workflow:{step.WorkflowDefinitionId.Value:D}" : $"task:{step.TaskDefinitionId:D}").Any(group => group.Count() > 1)) return false;
        // A single step, or an empty step list, passes both checks and is accepted.
        bool isParallel = steps.All(step => step.DependsOnStepIds.Count == 0);
        // Sequential means the first step has no dependency and every later step has exactly one,
        // on its predecessor, with OnSuccess; any other condition or fan-in fails.
        bool isSequential = steps.Select((step, index) => (step, index)).All(item => item.index == 0
            ? item.step.DependsOnStepIds.Count == 0
            : item.step.DependsOnStepIds.Count == 1 && item.step.DependsOnStepIds[0] == steps[item.index - 1].Id && item.step.DependencyCondition == DependencyCondition.OnSuccess);
        return isParallel || isSequential;
    }

    private static bool ReferencesWorkflow(WorkflowDefinition candidate, Guid targetId, IReadOnlyDictionary<Guid, WorkflowDefinition> workflows, HashSet<Guid> visited)
    {
        // The visited set stops recursion on cyclic or shared sub-workflows; a workflow already
        // checked contributes false.
        if (!visited.Add(candidate.Id)) return false;
        foreach (Guid workflowId in candidate.Steps.Select(step => step.WorkflowDefinitionId).OfType<Guid>())
        {
            if (workflowId == targetId) return true;
            // Descends into nested workflows that are known in the dictionary; ids missing from it
            // are only compared directly against targetId.
            if (workflows.TryGetValue(workflowId, out WorkflowDefinition? nested) && ReferencesWorkflow(nested, targetId, workflows, visited)) return true;
        }
        return false;
    }

    private Grid BuildTaskGroupGrid()
    {
        Grid grid = new();
        // Three columns: two flexible list panels sharing space equally around a fixed 116-unit
        // button column.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(116) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        Border unrelated = ListGroup("Ungrouped Tasks", "These tasks are unrelated to the current workflow and are not shown in the group.", _availableList);
        Grid.SetColumn(unrelated, 0);
        grid.Children.Add(unrelated);

        StackPanel buttons = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 10, 0) };
        // Add appends at the end of the group, since the requested index equals the current count.
        buttons.Children.Add(ActionButton("Add →", () => { if (_availableList.SelectedItem is WorkflowEditorItem item) MoveToWorkflow(item, _workflowTargets.Count); }));
        buttons.Children.Add(ActionButton("← Remove", () => { if (_workflowList.SelectedItem is WorkflowEditorItem item) MoveToAvailable(item); }));
        buttons.Children.Add(ActionButton("Move Up", () => MoveSelected(-1)));
        buttons.Children.Add(ActionButton("Move Down", () => MoveSelected(1)));
        buttons.Children.Add(ActionButton("Result Binding", EditArtifactBindings));
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        Border workflow = ListGroup("Current Workflow Group", "Only the sub-tasks already added are shown here; the list order is the execution order.", _workflowList);
        Grid.SetColumn(workflow, 2);
        grid.Children.Add(workflow);
        return grid;
    }

    private static Border ListGroup(string title, string hint, ListBox list)
    {
        // The header is docked on top; the list, added last, fills the remaining space of the
        // DockPanel.
        DockPanel panel = new();
        StackPanel header = new() { Margin = new(10, 8, 10, 7) };
        header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14 });
        header.Children.Add(new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new(0, 2, 0, 0) });
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        panel.Children.Add(list);
        return new Border { BorderBrush = Brushes.LightSlateGray, BorderThickness = new(1), CornerRadius = new(4), Child = panel };
    }

    private static Button ActionButton(string text, Action action)
    {
        Button button = new() { Content = text, Margin = new(0, 4, 0, 4), Padding = new(8, 5, 8, 5) };
        button.Click += (_, _) => action();
        return button;
    }

    // An item dropped on the right joins the workflow before or after the item under the pointer (or at the end),
    // and an item dropped on the left becomes ungrouped.
    private void ConfigureDragDrop(ListBox list)
    {
        list.PreviewMouseLeftButtonDown += (_, args) =>
        {
            _dragStart = args.GetPosition(list); _dragTarget = ItemFromSource(args.OriginalSource as DependencyObject); _dragSource = _dragTarget is null ? null : list;
        };
        list.PreviewMouseMove += (_, args) =>
        {
            if (args.LeftButton != MouseButtonState.Pressed || _dragTarget is null || _dragSource is null) return;
            Point point = args.GetPosition(list);
            // A drag starts only once the pointer has moved at least the system drag distance on
            // either axis; tiny moves keep normal click selection.
            if (Math.Abs(point.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(point.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The state is cleared before DoDragDrop so one press starts at most one drag, even if
            // further move events arrive.
            WorkflowEditorItem dragged = _dragTarget; ListBox source = _dragSource; _dragTarget = null; _dragSource = null;
            _ = DragDrop.DoDragDrop(source, dragged, DragDropEffects.Move);
        };
        // Only WorkflowEditorItem payloads are accepted; other data shows the no-drop cursor.
        list.DragOver += (_, args) => { args.Effects = args.Data.GetDataPresent(typeof(WorkflowEditorItem)) ? DragDropEffects.Move : DragDropEffects.None; args.Handled = true; };
        list.Drop += (_, args) =>
        {
            if (args.Data.GetData(typeof(WorkflowEditorItem)) is not WorkflowEditorItem target) return;
            // Dropping on the right inserts at the computed position, which also reorders an item
            // dragged within the right list.
            if (list == _workflowList) MoveToWorkflow(target, DropIndex(_workflowList, args));
            else MoveToAvailable(target);
            args.Handled = true;
        };
    }

    private static WorkflowEditorItem? ItemFromSource(DependencyObject? source)
    {
        DependencyObject? current = source;
        while (current is not null && current is not ListBoxItem) current = VisualTreeHelper.GetParent(current);
        return (current as ListBoxItem)?.DataContext as WorkflowEditorItem;
    }

    private static int DropIndex(ListBox list, DragEventArgs args)
    {
        DependencyObject? current = args.OriginalSource as DependencyObject;
        while (current is not null && current is not ListBoxItem) current = VisualTreeHelper.GetParent(current);
        // A drop below the last item or on empty space appends.
        if (current is not ListBoxItem item || item.DataContext is not WorkflowEditorItem target) return list.Items.Count;
        int index = list.Items.IndexOf(target);
        // The pointer's half of the item decides the side: with a 20-unit-high item at index 2, Y
        // = 12 gives 3 (after) and Y = 8 gives 2 (before).
        return args.GetPosition(item).Y > item.ActualHeight / 2 ? index + 1 : index;
    }

    private void MoveToWorkflow(WorkflowEditorItem target, int requestedIndex)
    {
        WorkflowEditorItem? existingWorkflowItem = _workflowTargets.FirstOrDefault(item => item.Key == target.Key);
        int oldWorkflowIndex = existingWorkflowItem is null ? -1 : _workflowTargets.IndexOf(existingWorkflowItem);
        if (oldWorkflowIndex >= 0)
        {
            _workflowTargets.RemoveAt(oldWorkflowIndex);
            // Removing the item first shifts later positions down by one; moving B in [A,B,C,D,E]
            // to index 4 becomes index 3 in [A,C,D,E], giving [A,C,D,B,E].
            if (oldWorkflowIndex < requestedIndex) requestedIndex--;
        }
        WorkflowEditorItem? availableItem = _availableTargets.FirstOrDefault(item => item.Key == target.Key);
        if (availableItem is not null) _availableTargets.Remove(availableItem);
        // A newly grouped item gets a step record so it carries one step, and its Id, from then
        // on; binding editing and Save both read that Id.
        if (target.OriginalStep is null) target = target with { OriginalStep = new WorkflowStep() };
        // Clamping keeps out-of-range drop indexes inside the list.
        int insertIndex = Math.Clamp(requestedIndex, 0, _workflowTargets.Count);
        _workflowTargets.Insert(insertIndex, target);
        _workflowList.SelectedItem = target;
    }

    private void MoveToAvailable(WorkflowEditorItem target)
    {
        WorkflowEditorItem? existing = _workflowTargets.FirstOrDefault(item => item.Key == target.Key);
        if (existing is not null) _workflowTargets.Remove(existing);
        // The left list is rebuilt rather than appended to, so it stays sorted and only ever holds
        // instances from _allTargets.
        RefreshAvailableTargets();
        // Selection is found by Key because the rebuilt list holds the _allTargets instance, not
        // the possibly edited one that was removed.
        _availableList.SelectedItem = _availableTargets.FirstOrDefault(item => item.Key == target.Key);
    }

    private void MoveSelected(int offset)
    {
        if (_workflowList.SelectedItem is not WorkflowEditorItem item) return;
        // At either end the clamp returns the same index, so Move Up on the first item or Move
        // Down on the last does nothing.
        int oldIndex = _workflowTargets.IndexOf(item), newIndex = Math.Clamp(oldIndex + offset, 0, _workflowTargets.Count - 1);
        if (newIndex == oldIndex) return;
        _workflowTargets.Move(oldIndex, newIndex);
        _workflowList.SelectedItem = item;
    }

    private void EditArtifactBindings()
    {
        // Result binding applies only to executable plugin tasks.
        if (_workflowList.SelectedItem is not WorkflowEditorItem target || target.Task?.TaskKind != AutomationTaskKind.ExecutablePlugin)
        {
            MessageBox.Show("Select an executable plugin task on the right first.", "ElnoRa Result Binding", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        int index = _workflowTargets.IndexOf(target);
        // A binding reads the previous step's result, so the first item and any parallel workflow
        // have no valid source.
        if (_parallel.IsChecked == true || index <= 0)
        {
            MessageBox.Show("Result binding requires a sequential workflow and reads the result from the step immediately before the current one.", "ElnoRa Result Binding", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        WorkflowEditorItem source = _workflowTargets[index - 1];
        WorkflowStep current = target.OriginalStep ?? new(), previous = source.OriginalStep ?? new();
        WorkflowArtifactBindingEditorWindow dialog = new(target.Task, source.DisplayName, previous.Id, current.ArtifactBindings) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The item is a record, so the edited bindings produce a new instance that replaces the
        // old one in the collection, which notifies the list.
        WorkflowEditorItem replacement = target with { OriginalStep = current with { ArtifactBindings = dialog.Value } };
        _workflowTargets[index] = replacement;
        _workflowList.SelectedItem = replacement;
    }

    private void RefreshAvailableTargets()
    {
        HashSet<string> grouped = _workflowTargets.Select(item => item.Key).ToHashSet();
        _availableTargets.Clear();
        // Sorted by display name, case-insensitively in the current culture.
        foreach (WorkflowEditorItem item in _allTargets.Where(item => !grouped.Contains(item.Key)).OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            _availableTargets.Add(item);
    }

    private void Save()
    {
        // A workflow with no name or no steps is refused and the dialog stays open.
        if (string.IsNullOrWhiteSpace(_name.Text) || _workflowTargets.Count == 0)
        {
            MessageBox.Show("Enter a name and add at least one task to the workflow group.", "ElnoRa"); return;
        }
        List<WorkflowStep> steps = new(_workflowTargets.Count);
        Guid? previousStepId = null;
        for (int index = 0; index < _workflowTargets.Count; index++)
        {
            WorkflowEditorItem target = _workflowTargets[index];
            WorkflowStep original = target.OriginalStep ?? new();
            // The step a binding must name is the previous item's step as it is now ordered, so
            // moves or removals can invalidate earlier bindings.
            Guid? expectedDependency = index == 0 ? null : _workflowTargets[index - 1].OriginalStep?.Id;
            // Any binding fails when parallel is on, when the item is first, or when a binding's
            // source is not exactly the previous step.
            if (original.ArtifactBindings.Count > 0 && (_parallel.IsChecked == true || expectedDependency is not { } dependencyId || original.ArtifactBindings.Any(binding => binding.SourceStepId != dependencyId)))
            {
                MessageBox.Show($"The result binding source of \"{target.DisplayName}\" is no longer valid because of the parallel setting or a step move; restore the order or edit the result binding again.", "ElnoRa Result Binding", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Copying the original step keeps its Id and bindings; order, dependencies and the
            // parallel flag come from the current list and checkbox.
            WorkflowStep step = original with
            {
                TaskDefinitionId = target.TaskDefinitionId ?? Guid.Empty,
                WorkflowDefinitionId = target.WorkflowDefinitionId,
                Order = index,
                DependsOnStepIds = _parallel.IsChecked == true || previousStepId is not { } stepId
                    ? Array.Empty<Guid>()
                    : new[] { stepId },
                DependencyCondition = target.OriginalStep?.DependencyCondition ?? DependencyCondition.OnSuccess,
                AllowParallel = _parallel.IsChecked == true
            };
            steps.Add(step);
            // The next step depends on this step's Id, chaining each step to its predecessor
            // unless parallel is on.
            previousStepId = step.Id;
        }
        // Non-numeric, zero or negative input falls back to a concurrency of 1.
        int maxConcurrency = int.TryParse(_concurrency.Text, out int value) && value > 0 ? value : 1;
        // The name is trimmed and the steps replace the originals wholesale; all other definition
        // properties come from _original.
        Value = _original with { Name = _name.Text.Trim(), MaxConcurrency = maxConcurrency, Steps = steps };
        DialogResult = true;
    }
}
