/*
 * Checks imported JS macro source, builds a catalog of its callable top-level functions, and ties
 * a library to a macro workbook through a SHA-256 digest. Parse normalizes line endings first. It
 * then rejects empty, oversized or control-character text, too many functions, and names that
 * clash ignoring case, and returns the normalized text with the functions WpsJsSourceCatalog
 * found. The workbook checks resolve the full path, require a macro-workbook extension and an
 * existing file, then hash it. VerifyMacroWorkbook compares that hash with a stored digest.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElnoRa.Core;

public sealed record WpsJsCallableParameter
{
    public int Position { get; init; }
    public string Name { get; init; } = "";
    public WpsJsArgumentType? SuggestedType { get; init; }
    public bool IsOptional { get; init; }
    public string DefaultExpression { get; init; } = "";
    public string Description { get; init; } = "";

    /// <summary>
    /// Example: with no SuggestedType, a required parameter at position 1 named x gives "1. x，必填".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayLabel =>
        $"{Position}. {Name}{(SuggestedType.HasValue ? $" ({SuggestedType.Value})" : "")}{(IsOptional ? "，可选" : "，必填")}";
}

public sealed record WpsJsCallableFunction
{
    public string Name { get; init; } = "";
    public int LineNumber { get; init; }
    public string Description { get; init; } = "";
    public IReadOnlyList<WpsJsCallableParameter> Parameters { get; init; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    public string Signature => $"{Name}({string.Join(", ", Parameters.Select(item => item.Name))})";

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayLabel => Parameters.Count == 0 ? $"{Name}()" : Signature;

    [System.Text.Json.Serialization.JsonIgnore]
    public int RequiredParameterCount => Parameters.Count(item => !item.IsOptional);

    /// <summary>
    /// For a function Sum with parameters a and b this yields Application.Run("Sum", a, b). The
    /// parameter names go in as bare identifiers, and optional ones are listed too.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string CallGuide => Parameters.Count == 0
        ? $"Application.Run(\"{Name}\")"
        : $"Application.Run(\"{Name}\", {string.Join(", ", Parameters.Select(item => item.Name))})";
}

public sealed record WpsJsLibraryImportResult
{
    public string SourceCode { get; init; } = "";
    public IReadOnlyList<WpsJsCallableFunction> CallableFunctions { get; init; } = [];
}

public static class WpsJsLibraryRules
{
    /// <summary>
    /// The limit is in UTF-8 bytes, not chars, so a CJK character counts as three bytes.
    /// </summary>
    public const int MaximumSourceUtf8Bytes = 1024 * 1024;
    public const int MaximumCallableFunctions = 256;
    private static readonly string[] MacroWorkbookExtensions = [".xlsm", ".xlam", ".xltm"];

    public static WpsJsLibraryImportResult Parse(string source)
    {
        // Normalizing first means the size and character checks see exactly the text that is
        // stored in the result.
        var normalized = NormalizeSource(source);
        if (string.IsNullOrWhiteSpace(normalized)) throw new InvalidDataException("JS 宏源码不能为空。");
        if (Encoding.UTF8.GetByteCount(normalized) > MaximumSourceUtf8Bytes)
            throw new InvalidDataException("单个 JS 宏模板源码不能超过 1 MiB UTF-8。");
        // NUL is exempt from the control-character rule, as are tab and the line breaks.
        if (normalized.Any(character =>
                character != '\0' && char.IsControl(character) && character is not ('\t' or '\n' or '\r')))
            throw new InvalidDataException("JS 宏源码包含不允许的控制字符。");

        var functions = WpsJsSourceCatalog.FindTopLevelFunctions(normalized);
        if (functions.Count == 0)
            throw new InvalidDataException("JS 宏源码中没有找到可调用的顶层命名 function。");
        if (functions.Count > MaximumCallableFunctions)
            throw new InvalidDataException($"JS 宏源码最多公开 {MaximumCallableFunctions} 个可调用 function。");
        // Names are compared ignoring case, so foo and Foo clash. Only the first clashing name is
        // reported.
        var duplicate = functions
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (!string.IsNullOrWhiteSpace(duplicate))
            throw new InvalidDataException($"JS 宏入口名称重复：{duplicate}。");

        return new WpsJsLibraryImportResult { SourceCode = normalized, CallableFunctions = functions };
    }

    public static string NormalizeSource(string? source)
    {
        var normalized = (source ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        return normalized.Length == 0 || normalized.EndsWith('\n') ? normalized : normalized + '\n';
    }

    public static bool IsSupportedMacroWorkbook(string path) =>
        MacroWorkbookExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static string ValidateAndHashMacroWorkbook(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException("JS 宏库版本必须绑定一个可运行的宏工作簿。");
        var fullPath = Path.GetFullPath(path);
        // The extension is checked on the resolved full path, with case ignored, so "Book.XLSM"
        // passes.
        if (!IsSupportedMacroWorkbook(fullPath))
            throw new InvalidDataException("JS 宏库宿主必须是 .xlsm、.xlam 或 .xltm 文件。");
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("JS 宏库绑定的宏工作簿不存在。", fullPath);
        return HashFile(fullPath);
    }

    public static string HashFile(string path)
    {
        // FileShare.Read lets other readers open the file but keeps writers out while it is
        // hashed.
        using var stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        // Convert.ToHexString returns 64 uppercase hex characters for a SHA-256 digest.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static void VerifyMacroWorkbook(string path, string expectedSha256)
    {
        var actual = ValidateAndHashMacroWorkbook(path);
        // A blank stored digest always fails. Case is ignored, so a lowercase stored digest
        // matches the uppercase result.
        if (string.IsNullOrWhiteSpace(expectedSha256) ||
            !actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("JS 宏库宿主工作簿摘要不匹配；文件可能在库版本创建后被替换或修改。");
    }
}
