/*
 * Pins the macro return-value protocol: MacroResultParser maps a string to success, cancellation
 * or a failure code and message, and MacroCompletionPolicy reads the value only in protocol mode.
 */
using ElnoRa.Core;

namespace ElnoRa.Tests.Core;

public sealed class MacroResultParserTests
{
    /// <summary>
    /// The cases show that SUCCESS is trimmed and case-folded, that a FAILED message keeps
    /// everything after the second bar, and that any other value, null included, becomes
    /// OF-MACRO-002 with the raw text appended.
    /// </summary>
    [Theory]
    [InlineData("SUCCESS", true, false, "SUCCESS", "")]
    [InlineData(" success ", true, false, "SUCCESS", "")]
    [InlineData("CANCELLED", false, true, "CANCELLED", "")]
    [InlineData("FAILED|OF-DATA-004|Sheet missing|extra", false, false, "OF-DATA-004", "Sheet missing|extra")]
    [InlineData("FAILED|", false, false, "", "")]
    [InlineData("done", false, false, "OF-MACRO-002", "The macro return value is invalid: done")]
    [InlineData(null, false, false, "OF-MACRO-002", "The macro return value is invalid: ")]
    public void Protocol_return_values_are_parsed(string? value, bool succeeded, bool cancelled, string code, string message)
        => Assert.Equal(new ParsedMacroResult(succeeded, cancelled, code, message), MacroResultParser.Parse(value));

    [Fact]
    public void Only_the_protocol_invocation_reads_the_return_value()
    {
        // Direct invocation counts even an unparseable return value as success.
        Assert.True(MacroCompletionPolicy.Parse(MacroInvocationMode.DirectNoArguments, "garbage").Succeeded);
        Assert.False(MacroCompletionPolicy.Parse(MacroInvocationMode.ElnoRaProtocol, "garbage").Succeeded);
    }
}
