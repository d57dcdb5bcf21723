/*
 * Turns a macro's return value into a ParsedMacroResult by matching its trimmed invariant-culture
 * text against SUCCESS, CANCELLED or a FAILED| prefix, ignoring case; any other text, including
 * null, becomes OF-MACRO-002.
 */
using System.Globalization;

namespace ElnoRa.Core;

public sealed record ParsedMacroResult(
    bool Succeeded,
    bool Cancelled,
    string Code,
    string Message);

public static class MacroResultParser
{
    public static ParsedMacroResult Parse(object? value)
    {
        var text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
        if (text.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
        {
            return new ParsedMacroResult(true, false, "SUCCESS", "");
        }

        if (text.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase))
        {
            return new ParsedMacroResult(false, true, "CANCELLED", "");
        }

        if (text.StartsWith("FAILED|", StringComparison.OrdinalIgnoreCase))
        {
            // Splitting into at most three parts keeps later pipes in the message:
            // "FAILED|E7|Disk|full" gives code "E7" and message "Disk|full", while "FAILED|E7"
            // gives an empty message.
            var parts = text.Split('|', 3);
            return new ParsedMacroResult(
                false,
                false,
                parts.ElementAtOrDefault(1) ?? "OF-MACRO-002",
                parts.ElementAtOrDefault(2) ?? "");
        }

        return new ParsedMacroResult(
            false,
            false,
            "OF-MACRO-002",
            "The macro return value is invalid: " + text);
    }
}
