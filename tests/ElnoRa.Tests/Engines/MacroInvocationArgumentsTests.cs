/*
 * Checks that MacroInvocationArguments.Build returns the macro name followed by the arguments each
 * invocation mode needs. ConfiguredArguments must be refused with OF-CONFIG-001.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Engines;

namespace ElnoRa.Tests.Engines;

public sealed class MacroInvocationArgumentsTests
{
    /// <summary>
    /// A fixed run id so the expected "D" string is known in advance.
    /// </summary>
    private static readonly Guid RunId = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");

    private static RuntimeContext Context(MacroInvocationMode mode) => new()
    {
        TaskRunId = RunId,
        MacroInvocationMode = mode,
        OutputPath = "/out",
        RuntimeDirectory = "/runtime"
    };

    [Fact]
    public void Build_PassesEachInvocationModeItsArguments()
    {
        // The direct modes add the input path and then OutputPath one after another; none of them
        // passes the password.
        Assert.Equal(["Main"], MacroInvocationArguments.Build(Context(MacroInvocationMode.DirectNoArguments), "Main", "/in/a.xlsx", "pw"));
        Assert.Equal(["Main", "/in/a.xlsx"], MacroInvocationArguments.Build(Context(MacroInvocationMode.DirectWithInputPath), "Main", "/in/a.xlsx", "pw"));
        Assert.Equal(["Main", "/in/a.xlsx", "/out"], MacroInvocationArguments.Build(Context(MacroInvocationMode.DirectWithInputAndOutputPath), "Main", "/in/a.xlsx", "pw"));
        // ElnoRaProtocol ignores the input path. It passes the run id in "D" format, context.json
        // in the runtime directory, the password and a literal true.
        Assert.Equal(
            ["Main", RunId.ToString("D"), Path.Combine("/runtime", "context.json"), "pw", true],
            MacroInvocationArguments.Build(Context(MacroInvocationMode.ElnoRaProtocol), "Main", "/in/a.xlsx", "pw"));
    }

    [Fact]
    public void Build_RefusesConfiguredArguments()
    {
        // Empty input and password show the refusal depends only on the mode.
        var exception = Assert.Throws<ElnoRaEngineException>(() =>
            MacroInvocationArguments.Build(Context(MacroInvocationMode.ConfiguredArguments), "Main", "", ""));
        Assert.Equal("OF-CONFIG-001", exception.Code);
    }
}
