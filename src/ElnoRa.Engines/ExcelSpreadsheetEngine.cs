/*
 * Excel-specific spreadsheet engine that passes "Excel" to the late-bound base and lists
 * automation ProgIDs from the highest version number down to the unversioned name.
 */
using ElnoRa.Core;

namespace ElnoRa.Engines;

public sealed class ExcelSpreadsheetEngine : LateBoundSpreadsheetEngine
{
    public ExcelSpreadsheetEngine() : base("Excel")
    {
    }

    public static IReadOnlyList<string> AutomationProgIds { get; } =
    [
        "Excel.Application.16",
        "Excel.Application.15",
        "Excel.Application.14",
        "Excel.Application.12",
        "Excel.Application"
    ];
}
