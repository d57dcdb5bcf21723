/*
 * Every invocation mode except ElnoRaProtocol counts as direct and is reported as success without
 * reading the return value; protocol mode passes that value to MacroResultParser.
 */
namespace ElnoRa.Core;

public static class MacroCompletionPolicy
{
    public static bool IsDirect(MacroInvocationMode invocationMode) =>
        invocationMode != MacroInvocationMode.ElnoRaProtocol;

    public static ParsedMacroResult Parse(
        MacroInvocationMode invocationMode,
        object? macroReturn)
    {
        return IsDirect(invocationMode)
            ? new ParsedMacroResult(
                Succeeded: true,
                Cancelled: false,
                Code: "SUCCESS",
                Message: "The plain macro returned normally.")
            : MacroResultParser.Parse(macroReturn);
    }
}
