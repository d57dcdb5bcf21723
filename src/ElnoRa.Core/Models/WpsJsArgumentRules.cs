/*
 * Checks macro names and turns stored positional macro arguments into runtime values. Each
 * argument is a JsonElement tagged with a type. TryConvert caps the count, sorts the arguments by
 * Position and requires the positions to run 1..n. It then converts each value through
 * TryConvertValue, and string values get their ${...} placeholders filled from
 * WpsJsRuntimeVariables. ParseEditorValue and EditorText convert between editor text and the
 * stored JSON in the two directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

/// <summary>
/// Values that ReplaceRuntimeVariables puts into string arguments; the defaults are an empty path,
/// batch 1 of 1 and the default Guid.
/// </summary>
public sealed record WpsJsRuntimeVariables
{
    public string FilePath { get; init; } = "";
    public int BatchIndex { get; init; } = 1;
    public int BatchTotal { get; init; } = 1;
    public Guid TaskId { get; init; }
}

/// <summary>WPS JS 正式参数规则。</summary>
public static class WpsJsArgumentRules
{
    public const int MaximumMacroNameLength = 256;
    public const int MaximumArgumentCount = 30;

    /// <summary>
    /// The name is trimmed before the checks, so "  Main  " becomes "Main" and the length limit
    /// counts only trimmed characters; tabs or newlines inside the name still fail.
    /// </summary>
    public static bool TryValidateMacroName(string? value, out string normalized, out string error)
    {
        normalized = (value ?? "").Trim();
        error = "";
        if (normalized.Length == 0) { error = "JS 宏名称不能为空。"; return false; }
        if (normalized.Length > MaximumMacroNameLength) { error = $"JS 宏名称不能超过 {MaximumMacroNameLength} 个字符。"; return false; }
        if (normalized.Any(char.IsControl)) { error = "JS 宏名称不能包含换行符或控制字符。"; return false; }
        return true;
    }

    /// <summary>
    /// Without runtime variables, placeholders in string arguments are passed through unchanged.
    /// </summary>
    public static bool TryConvert(IReadOnlyList<WpsJsMacroArgument> arguments, out object?[] converted, out string code, out string error)
    {
        return TryConvert(arguments, null, out converted, out code, out error);
    }

    public static bool TryConvert(IReadOnlyList<WpsJsMacroArgument> arguments, WpsJsRuntimeVariables? runtimeVariables, out object?[] converted, out string code, out string error)
    {
        // The outputs are set first, so every failure path returns an empty array and a filled
        // code.
        converted = [];
        code = "";
        error = "";
        if (arguments.Count > MaximumArgumentCount)
        {
            code = "WPS_JS_011"; error = $"JS 宏位置参数不能超过 {MaximumArgumentCount} 个。";
            return false;
        }
        // Sorting makes the input order irrelevant; the positions {2,1,4} sort to 1,2,4 and fail
        // at index 2, which expects 3, and duplicates such as {1,1} fail at index 1.
        var ordered = arguments.OrderBy(argument => argument.Position).ToArray();
        var values = new object?[ordered.Length];
        for (var index = 0; index < ordered.Length; index += 1)
        {
            var argument = ordered[index];
            if (argument.Position != index + 1)
            {
                code = "WPS_JS_012"; error = "JS 宏参数位置必须从 1 开始且连续，不能重复或跳号。";
                return false;
            }
            // Converts straight into the result slot and stops at the first argument that fails.
            if (!TryConvertValue(argument, runtimeVariables, out values[index]))
            {
                // Position errors and conversion errors share code WPS_JS_012; only the message
                // tells them apart.
                code = "WPS_JS_012"; error = $"位置 {argument.Position} 的参数无法转换为 {argument.Type}。";
                return false;
            }
        }
        converted = values;
        return true;
    }

    /// <summary>
    /// Parses editor text into the JSON stored for the type and throws FormatException when parsing
    /// fails. Integer and Double use invariant culture, Double rejects NaN and infinity, and
    /// DateTime is re-stored as a round-trip "O" string.
    /// </summary>
    public static JsonElement ParseEditorValue(WpsJsArgumentType type, string text)
    {
        return type switch
        {
            WpsJsArgumentType.String => JsonSerializer.SerializeToElement(text),
            WpsJsArgumentType.Integer when int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) => JsonSerializer.SerializeToElement(value),
            WpsJsArgumentType.Double when double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) => JsonSerializer.SerializeToElement(value),
            WpsJsArgumentType.Boolean when bool.TryParse(text, out var value) => JsonSerializer.SerializeToElement(value),
            WpsJsArgumentType.DateTime when DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var value) => JsonSerializer.SerializeToElement(value.ToString("O")),
            WpsJsArgumentType.Null => JsonSerializer.SerializeToElement<object?>(null),
            _ => throw new FormatException($"参数值无法转换为 {type}。")
        };
    }

    /// <summary>
    /// The reverse of ParseEditorValue: String and DateTime values held as JSON strings are shown
    /// unquoted, Null shows empty, and anything else shows its raw JSON.
    /// </summary>
    public static string EditorText(WpsJsMacroArgument argument)
    {
        return argument.Type switch
        {
            WpsJsArgumentType.String or WpsJsArgumentType.DateTime when argument.Value.ValueKind == JsonValueKind.String => argument.Value.GetString() ?? "",
            WpsJsArgumentType.Null => "",
            _ => argument.Value.GetRawText()
        };
    }

    /// <summary>
    /// FileName and FolderPath are derived from the full path; a blank FilePath makes all three
    /// empty. Matching is ordinal, so "${filepath}" stays as written.
    /// </summary>
    public static string ReplaceRuntimeVariables(string value, WpsJsRuntimeVariables variables)
    {
        var path = string.IsNullOrWhiteSpace(variables.FilePath) ? "" : Path.GetFullPath(variables.FilePath);
        return value
            .Replace("${FilePath}", path, StringComparison.Ordinal)
            .Replace("${FileName}", Path.GetFileName(path), StringComparison.Ordinal)
            .Replace("${FolderPath}", Path.GetDirectoryName(path) ?? "", StringComparison.Ordinal)
            .Replace("${BatchIndex}", variables.BatchIndex.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("${BatchTotal}", variables.BatchTotal.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("${TaskId}", variables.TaskId.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Each case accepts only the matching JSON kind. Integer rejects 1.5 or 3000000000 through
    /// TryGetInt32, Double rejects non-finite numbers, and Null ignores the stored value. A type
    /// and kind mismatch falls to default and returns false.
    /// </summary>
    private static bool TryConvertValue(WpsJsMacroArgument argument, WpsJsRuntimeVariables? runtimeVariables, out object? value)
    {
        var source = argument.Value;
        value = null;
        switch (argument.Type)
        {
            case WpsJsArgumentType.String when source.ValueKind == JsonValueKind.String:
                var text = source.GetString() ?? "";
                // Only String arguments get placeholder substitution.
                value = runtimeVariables is null ? text : ReplaceRuntimeVariables(text, runtimeVariables);
                return true;
            case WpsJsArgumentType.Integer when source.ValueKind == JsonValueKind.Number && source.TryGetInt32(out var number):
                value = number; return true;
            case WpsJsArgumentType.Double when source.ValueKind == JsonValueKind.Number && source.TryGetDouble(out var number) && double.IsFinite(number):
                value = number; return true;
            case WpsJsArgumentType.Boolean when source.ValueKind is JsonValueKind.True or JsonValueKind.False:
                value = source.GetBoolean(); return true;
            case WpsJsArgumentType.DateTime when source.ValueKind == JsonValueKind.String && DateTime.TryParse(source.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var date):
                value = date; return true;
            case WpsJsArgumentType.Null:
                return true;
            default:
                return false;
        }
    }
}
