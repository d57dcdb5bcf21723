/*
 * Runs TaskValidator.Validate on a minimal workbook macro task and on variants that each change
 * one setting. Valid tasks must produce no issues. Each refusal must produce an issue naming both
 * the field and its error code. requirePaths is false in every call.
 */
using ElnoRa.Core;

namespace ElnoRa.Tests.Core;

public sealed class TaskValidationTests
{
    private static readonly TaskDefinition WorkbookMacro = new()
    {
        Name = "Monthly report",
        WorkbookPath = "report.xlsm",
        MacroEntry = "ElnoRaExecute"
    };

    [Fact]
    public void A_workbook_macro_task_passes()
        => Assert.Empty(TaskValidator.Validate(WorkbookMacro, requirePaths: false));

    /// <summary>
    /// Inline VBA is allowed once its risk is accepted, and code containing On Error GoTo -1 still
    /// yields no issues.
    /// </summary>
    [Fact]
    public void Inline_vba_that_resets_its_error_handler_passes()
        => Assert.Empty(TaskValidator.Validate(WorkbookMacro with
        {
            MacroSource = MacroSourceKind.InlineVba,
            InlineVbaRiskAccepted = true,
            InlineVbaCode = "Public Sub ElnoRaExecute()\nOn Error GoTo -1\nEnd Sub"
        }, requirePaths: false));

    /// <summary>
    /// Holds case, field and code. Three refusals share OF-CONFIG-001, so only the field tells them
    /// apart.
    /// </summary>
    public static TheoryData<string, string, string> Refusals => new()
    {
        { "no-name", "name", "OF-CONFIG-001" },
        { "wps-engine", "engine", "OF-EDITION-001" },
        { "not-macro-workbook", "workbookPath", "OF-CONFIG-001" },
        { "empty-inline-vba", "inlineVbaCode", "OF-VBA-002" },
        { "plugin-without-plugin", "pluginId", "OF-PLUGIN-002" },
        { "output-path-missing", "outputPath", "OF-FILE-003" },
        { "runtime-out-of-range", "maxRuntimeMinutes", "OF-CONFIG-001" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void Invalid_tasks_are_refused_with_their_field_and_code(string caseName, string field, string code)
    {
        var task = caseName switch
        {
            "no-name" => WorkbookMacro with { Name = " " },
            "wps-engine" => WorkbookMacro with { Engine = SpreadsheetEngineKind.Wps },
            "not-macro-workbook" => WorkbookMacro with { WorkbookPath = "report.xlsx" },
            "empty-inline-vba" => WorkbookMacro with { MacroSource = MacroSourceKind.InlineVba, InlineVbaRiskAccepted = true },
            "plugin-without-plugin" => WorkbookMacro with { TaskKind = AutomationTaskKind.ExecutablePlugin, Engine = SpreadsheetEngineKind.Executable },
            "output-path-missing" => WorkbookMacro with { MacroInvocationMode = MacroInvocationMode.DirectWithInputAndOutputPath, InputPaths = ["in.xlsx"] },
            _ => WorkbookMacro with { MaxRuntimeMinutes = 0 }
        };

        var issues = TaskValidator.Validate(task, requirePaths: false);

        // Contains rather than a full comparison, so a variant may raise other issues alongside
        // the expected one.
        Assert.Contains(issues, issue => issue.Field == field && issue.Code == code);
    }
}
