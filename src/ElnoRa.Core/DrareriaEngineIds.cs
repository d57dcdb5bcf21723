/*
 * Holds the two engine identifiers and normalizes engine strings to trimmed lower case.
 */
namespace ElnoRa.Core;

public static class DrareriaEngineIds
{
    public const string ExcelVba = "excel_vba";
    public const string Executable = "exe";

    public static string Normalize(string? value) => (value ?? "")
        .Trim()
        .ToLowerInvariant();
}
