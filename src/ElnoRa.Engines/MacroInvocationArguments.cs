/*
 * Builds the positional argument array for a macro call, chosen by the context's invocation mode.
 * The macro entry is always first, followed by zero to four values that depend on the mode.
 */
using ElnoRa.Core;
using ElnoRa.Contracts;

namespace ElnoRa.Engines;

public static class MacroInvocationArguments
{
    /// <summary>
    /// A null OutputPath becomes an empty string. Protocol mode adds the run id in hyphenated "D"
    /// format, context.json under the runtime directory, the password and the literal true. Any
    /// other enum value throws OF-CONFIG-001.
    /// </summary>
    public static object[] Build(
        RuntimeContext context,
        string invokedMacroEntry,
        string currentInput,
        string macroPassword)
        => context.MacroInvocationMode switch
        {
            MacroInvocationMode.DirectNoArguments => [invokedMacroEntry],
            MacroInvocationMode.DirectWithInputPath => [invokedMacroEntry, currentInput],
            MacroInvocationMode.DirectWithInputAndOutputPath =>
                [invokedMacroEntry, currentInput, context.OutputPath ?? ""],
            MacroInvocationMode.ElnoRaProtocol => [
                invokedMacroEntry,
                context.TaskRunId.ToString("D"),
                Path.Combine(context.RuntimeDirectory, "context.json"),
                macroPassword,
                true],
            var mode => throw new ElnoRaEngineException(
                "OF-CONFIG-001",
                $"Unsupported macro invocation mode: {mode}",
                null)
        };
}
