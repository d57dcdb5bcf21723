/*
 * Holds the read-only findings of an Excel COM registration check and turns them into a plain-text
 * report that opens with a one-line verdict. A separate repair-result record pairs an outcome code
 * and detail with the diagnosis it was based on. The init-only properties are filled by whoever
 * performs the check. ToDisplayText then reads them, using Conclusion for the first line and
 * ValueOrUnknown for each optional field. ExcelInstalled and CanRepair depend only on the
 * executable path and the process list, so CanRepair is false whenever any Office process is
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElnoRa.Core;

namespace ElnoRa.Engines;

/// <summary>A no-write COM registration report with concrete, user-friendly guidance.</summary>
public sealed record ExcelRegistrationDiagnosis
{
    public string ExcelExecutable { get; init; } = "";
    public string ExcelVersion { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string ActiveProgId { get; init; } = "";
    public string ActiveComServer { get; init; } = "";
    public string GenericComServer { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so the Count checks in CanRepair, ToDisplayText and Conclusion
    /// work when the initializer leaves this unset.
    /// </summary>
    public IReadOnlyList<OfficeHostProcessInfo> RunningOfficeProcesses { get; init; } = Array.Empty<OfficeHostProcessInfo>();
    /// <summary>
    /// The four flags are set independently and may all be true at once; Conclusion resolves
    /// overlaps by checking the third-party flags before the Excel ones.
    /// </summary>
    public bool ActiveRegistrationPointsToExcel { get; init; }
    public bool ActiveRegistrationPointsToUnsupportedThirdParty { get; init; }
    public bool GenericRegistrationPointsToExcel { get; init; }
    public bool GenericRegistrationPointsToUnsupportedThirdParty { get; init; }

    /// <summary>True when desktop Excel is installed on this computer.</summary>
    public bool ExcelInstalled => ExcelExecutable.Length > 0;
    /// <summary>True only when the repair can safely run.</summary>
    public bool CanRepair => ExcelInstalled && RunningOfficeProcesses.Count == 0;

    /// <summary>A plain-text report of the diagnosis.</summary>
    public string ToDisplayText()
    {
        System.Text.StringBuilder text = new();
        text.AppendLine(Conclusion());
        text.AppendLine();
        text.AppendLine($"Microsoft Excel: {(ExcelInstalled ? ExcelExecutable : "not found")}");
        text.AppendLine($"Version/architecture: {ValueOrUnknown(ExcelVersion)} / {ValueOrUnknown(Architecture)}");
        text.AppendLine($"Preferred automation interface: {ValueOrUnknown(ActiveProgId)}");
        text.AppendLine($"Preferred interface server: {ValueOrUnknown(ActiveComServer)}");
        text.AppendLine($"Generic Excel.Application: {ValueOrUnknown(GenericComServer)}");
        // The process line appears only when at least one process is recorded; a process named
        // EXCEL with ID 1234 renders as "EXCEL.exe (PID 1234)".
        if (RunningOfficeProcesses.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Running Office processes: " + string.Join(", ", RunningOfficeProcesses.Select(item => $"{item.ProcessName}.exe (PID {item.ProcessId})")));
        }
        text.AppendLine();
        text.AppendLine("Safety notes:");
        text.AppendLine("1. Before repairing, save your files and exit all Office applications completely.");
        text.AppendLine("2. If unsupported third-party software replaced Excel.Application, remove that registration conflict first.");
        text.AppendLine("3. The repair assistant only invokes the real EXCEL.EXE /regserver; it never force-terminates any process.");
        // TrimEnd drops the newline left by the last AppendLine, so the report ends on the third
        // note.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// The first matching case wins. Missing Excel outranks running processes, which outrank
    /// third-party conflicts. For example, with Excel installed, no processes, the active
    /// registration pointing to Excel and the generic one to third-party software, the generic
    /// message is returned. Only one of the two pointing to Excel falls through to the final line.
    /// </summary>
    private string Conclusion()
    {
        if (!ExcelInstalled)
        {
            return "Conclusion: desktop Microsoft Excel was not found, so the Excel automation registration cannot be repaired.";
        }
        if (RunningOfficeProcesses.Count > 0)
        {
            return "Conclusion: running Office processes were detected. Repair is locked to protect open documents.";
        }
        if (ActiveRegistrationPointsToUnsupportedThirdParty)
        {
            return "Conclusion: the preferred Excel automation interface points to unsupported third-party software and needs repair.";
        }
        if (GenericRegistrationPointsToUnsupportedThirdParty)
        {
            return "Conclusion: the generic Excel.Application points to unsupported third-party software and needs repair.";
        }
        if (ActiveRegistrationPointsToExcel && GenericRegistrationPointsToExcel)
        {
            return "Conclusion: the Excel automation registration looks correct; a verification repair can be run.";
        }
        return "Conclusion: the Excel automation registration is missing or cannot be confirmed, and needs repair.";
    }

    /// <summary>
    /// Null, empty or whitespace-only values print as "not detected".
    /// </summary>
    private static string ValueOrUnknown(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }
        return "not detected";
    }
}

/// <summary>The outcome of an Excel registration repair attempt.</summary>
public sealed record ExcelRegistrationRepairResult(bool Succeeded, string Code, string Detail, ExcelRegistrationDiagnosis Diagnosis);
