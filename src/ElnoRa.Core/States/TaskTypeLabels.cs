/*
 * Picks a type label for a task and puts it in square brackets before the task's trimmed name.
 * Each DisplayName overload takes the label from a different source: the whole task, an engine
 * value, an explicit label, or an engine name as text. All of them go through Prefix, which
 * returns the name unchanged when it already begins with one of the known bracketed prefixes.
 */
using System;
using System.Linq;

namespace ElnoRa.Core;

/// <summary>
/// Stable task classification labels used by ElnoRa.
/// Prefixes are added to task names at display time so existing tasks gain clear type information without duplicating prefixes.
/// </summary>
public static class TaskTypeLabels
{
    /// <summary>
    /// Only these six forms keep Prefix from adding a label; the match is case-insensitive and only
    /// at the start of the trimmed name.
    /// </summary>
    private static readonly string[] KnownPrefixes = new[]
    {
        "[WPS-JS macro]",
        "[EXE plugin]",
        "[WPS-VBA macro]",
        "[Excel-VBA macro]",
        "[Office-VBA macro]",
        "[WPS macro]"
    };

    public static string Label(TaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The executable-plugin kind is checked first, so it takes precedence over any macro
        // runtime or engine set on the task.
        if (task.TaskKind == AutomationTaskKind.ExecutablePlugin)
        {
            return "EXE plugin";
        }

        // A WpsJs runtime gets the legacy label whatever the engine is, even when Engine is Excel.
        if (task.MacroRuntime == MacroRuntimeType.WpsJs)
        {
            return "Unsupported legacy task";
        }

        return task.Engine switch
        {
            SpreadsheetEngineKind.Wps => "Unsupported legacy task",
            SpreadsheetEngineKind.Excel => "Excel-VBA macro",
            _ => "Office-VBA macro"
        };
    }

    public static string DisplayName(TaskDefinition task) => Prefix(task.Name, Label(task));

    public static string DisplayName(string name, SpreadsheetEngineKind engine) =>
        Prefix(name, engine switch
        {
            SpreadsheetEngineKind.Executable => "EXE plugin",
            SpreadsheetEngineKind.Wps => "Unsupported legacy task",
            SpreadsheetEngineKind.Excel => "Excel-VBA macro",
            _ => "Office-VBA macro"
        });

    /// <summary>
    /// Uses an explicit stored or application-derived label before falling back to the neutral engine default.
    /// </summary>
    public static string DisplayName(string name, string? label, SpreadsheetEngineKind fallbackEngine) =>
        Prefix(name, string.IsNullOrWhiteSpace(label)
            ? fallbackEngine switch
            {
                SpreadsheetEngineKind.Executable => "EXE plugin",
                SpreadsheetEngineKind.Wps => "Unsupported legacy task",
                SpreadsheetEngineKind.Excel => "Excel-VBA macro",
                _ => "Office-VBA macro"
            }
            : label.Trim());

    public static string DisplayName(string name, string? engine)
    {
        // The TryParse result is ignored. For null, empty or unrecognised text, parsed keeps
        // default(SpreadsheetEngineKind), and the switch maps that value like any other.
        Enum.TryParse(engine, true, out SpreadsheetEngineKind parsed);
        return DisplayName(name, parsed);
    }

    private static string Prefix(string? name, string label)
    {
        // For example, name "  Report " with label "Excel-VBA macro" gives "[Excel-VBA macro]
        // Report", and a null or blank name gives "[label] Unnamed task".
        var value = string.IsNullOrWhiteSpace(name) ? "Unnamed task" : name.Trim();
        return KnownPrefixes.Any(prefix => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ? value
            : "[" + label + "] " + value;
    }
}
