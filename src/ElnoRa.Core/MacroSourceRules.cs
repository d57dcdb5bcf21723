namespace ElnoRa.Core;

/// <summary>Which macro sources run inside a host workbook (as opposed to dynamic VBA injected into a workspace copy).</summary>
public static class MacroSourceRules
{
    /// <summary>
    /// Every other source kind returns false.
    /// </summary>
    public static bool UsesWorkbookHost(MacroSourceKind source) =>
        source is MacroSourceKind.Workbook or MacroSourceKind.WpsJsLibrary;
}
