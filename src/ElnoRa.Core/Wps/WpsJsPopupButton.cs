/*
 * Enums for WPS JS popup buttons, save modes, argument types and unknown-popup handling. Their
 * zero values are Ok, MacroControlled, String and FailFileAndContinue.
 */
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public enum WpsJsPopupButton
{
    Ok = 0,
    Yes = 1,
    No = 2,
    Continue = 3,
    Retry = 4,
    Cancel = 5
}

public enum WpsJsSaveMode
{
    MacroControlled = 0,
    Save = 1,
    SaveAs = 2,
    DoNotSave = 3
}

public enum WpsJsArgumentType
{
    String = 0,
    Integer = 1,
    Double = 2,
    Boolean = 3,
    DateTime = 4,
    Null = 5
}

public enum WpsJsUnknownPopupPolicy
{
    FailFileAndContinue = 0,
    StopTask = 1,
    Ignore = 2
}
