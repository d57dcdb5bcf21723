namespace ElnoRa.Engines;

/// <summary>Categories of the DRARERIA Office UI error rule catalog (<c>DrareriaUiErrorRule.Category</c>).</summary>
public enum OfficeUiErrorCategory
{
    VbaCompileError = 0,
    VbaRuntimeError = 1,
    VbaExecutionInterrupted = 2,
    VbaProjectAccessBlocked = 3,
    OfficeBusy = 4
}
