/*
 * Checks a macro library's declared target platform, engine support and minimum host version, both
 * when its metadata is recorded and when a task is about to use it. ValidateMetadata and
 * IsHostVersionAtLeast share one numeric version format of one to eight dot-separated digit
 * groups, through two generated regular expressions. The anchored one accepts only a bare version
 * for stored metadata, while the unanchored one pulls the first version-like run out of a host's
 * version text.
 */
using System.Text.RegularExpressions;

namespace ElnoRa.Core;

public static partial class MacroLibraryCompatibility
{
    public static void ValidateMetadata(
        MacroLibraryPlatform platform,
        MacroLibraryEngineSupport engines,
        string minimumHostVersion)
    {
        if (!Enum.IsDefined(platform))
            throw new InvalidDataException("The macro library target platform is invalid.");

        // Engine support must equal Excel exactly; any other value is reported as a capability
        // outside this edition rather than as bad data.
        if (engines != MacroLibraryEngineSupport.Excel)
            throw new EnglishEditionCapabilityException();

        // A null minimum is treated as empty, which means no restriction. Text longer than 64
        // characters is refused before the pattern runs.
        var minimum = (minimumHostVersion ?? "").Trim();
        if (minimum.Length > 64 || minimum.Length > 0 && !VersionTextPattern().IsMatch(minimum))
            throw new InvalidDataException("The minimum host version may contain only digits and dots, for example 12.1.0; leave it empty for no restriction.");
    }

    public static void EnsureTaskCompatible(
        MacroLibraryPlatform platform,
        MacroLibraryEngineSupport engines,
        SpreadsheetEngineKind taskEngine,
        string capabilityName)
    {
        if (platform != MacroLibraryPlatform.Windows)
        {
            throw new InvalidOperationException(
                $"{capabilityName} is marked as a macOS version, and this Windows build of ElnoRa refuses the mismatched call.");
        }

        // Both the resolved task engine and the library's declared support must be Excel. The task
        // engine passes through EnglishEditionPolicy.ResolveEngine first, but the message names
        // the original taskEngine.
        if (EnglishEditionPolicy.ResolveEngine(taskEngine) != SpreadsheetEngineKind.Excel
            || engines != MacroLibraryEngineSupport.Excel)
        {
            throw new InvalidOperationException(
                $"{capabilityName} does not declare compatibility with the current task host {taskEngine}.");
        }
    }

    public static bool IsHostVersionAtLeast(string actualVersion, string minimumVersion)
    {
        var minimum = (minimumVersion ?? "").Trim();
        // An empty or null minimum always passes. An actual or minimum version that cannot be
        // parsed fails, so a host whose version cannot be read is treated as too old.
        if (minimum.Length == 0) return true;
        if (!TryParseNumericVersion(actualVersion, out var actual)
            || !TryParseNumericVersion(minimum, out var required))
        {
            return false;
        }

        // Missing components count as zero, so 12.1 against 12.1.0 compares 12=12, 1=1, 0=0 and
        // passes. Components compare as integers, not text, so 12.10 against 12.9 stops at 10>9
        // and passes.
        var count = Math.Max(actual.Length, required.Length);
        for (var index = 0; index < count; index++)
        {
            var left = index < actual.Length ? actual[index] : 0;
            var right = index < required.Length ? required[index] : 0;
            if (left != right) return left > right;
        }
        return true;
    }

    private static bool TryParseNumericVersion(string value, out int[] parts)
    {
        // The unanchored pattern takes the first run of digits and dots anywhere in the text, so
        // "Version 16.0.1 (build 5)" yields 16.0.1. A component too large for int makes the whole
        // parse fail.
        var match = VersionPrefixPattern().Match((value ?? "").Trim());
        if (!match.Success)
        {
            parts = [];
            return false;
        }

        var text = match.Groups["version"].Value.Split('.');
        parts = new int[text.Length];
        for (var index = 0; index < text.Length; index++)
        {
            if (!int.TryParse(text[index], out parts[index]))
            {
                parts = [];
                return false;
            }
        }
        return true;
    }

    [GeneratedRegex(@"^\d+(?:\.\d+){0,7}$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionTextPattern();

    [GeneratedRegex(@"(?<version>\d+(?:\.\d+){0,7})", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPrefixPattern();
}
