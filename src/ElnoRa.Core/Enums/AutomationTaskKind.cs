namespace ElnoRa.Core;

/// <summary>What a task runs: an Office macro in a spreadsheet engine, or an executable plugin.</summary>
public enum AutomationTaskKind
{
    /// <summary>
    /// Zero is the default, so a task with no kind set takes the macro path.
    /// </summary>
    SpreadsheetAutomation = 0,
    ExecutablePlugin = 1
}
