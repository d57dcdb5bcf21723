/*
 * Holds a fixed catalog of known Office and VBA error-dialog patterns and fingerprints observed
 * dialog content. Each rule carries a category, an error code, a pattern id, a version, advice
 * text, and lowercase English and Chinese phrases. Find looks up a rule by pattern id and version,
 * and CatalogDigest hashes every rule field, so any change to the catalog changes the digest.
 * DrareriaUiEvidenceFingerprint hashes a dialog's title, text lines and button captions into a
 * stable hex string after trimming the text and normalizing the captions.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Core;

public sealed record DrareriaUiErrorRule
{
    public string Category { get; init; } = "";
    public string ErrorCode { get; init; } = "";
    public string PatternId { get; init; } = "";
    public int Version { get; init; } = 1;
    public string Summary { get; init; } = "";
    public string RecommendedAction { get; init; } = "";
    public IReadOnlyList<string> SemanticTokens { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to true; in the catalog, only the OfficeBusy rule sets it to false.
    /// </summary>
    public bool RequiresVbaContext { get; init; } = true;
}

public static class DrareriaUiErrorRuleCatalog
{
    /// <summary>
    /// Matching is ordinal on the pattern id. Returns null when nothing matches, and
    /// SingleOrDefault throws if two rules share both pattern id and version.
    /// </summary>
    public static DrareriaUiErrorRule? Find(string patternId, int version) =>
        Rules.SingleOrDefault(rule => string.Equals(rule.PatternId, patternId, StringComparison.Ordinal)
            && rule.Version == version);

    /// <summary>
    /// Every catalog rule gets Version 1 from here, so Find needs version 1 to match any of them.
    /// </summary>
    private static DrareriaUiErrorRule Rule(string category, string errorCode, string patternId,
        string summary, string recommendedAction, IReadOnlyList<string> semanticTokens,
        bool requiresVbaContext = true) => new()
    {
        Category = category, ErrorCode = errorCode, PatternId = patternId, Version = 1,
        Summary = summary, RecommendedAction = recommendedAction,
        SemanticTokens = semanticTokens, RequiresVbaContext = requiresVbaContext
    };

    /// <summary>
    /// Static initializers run in textual order, so this list must stay above CatalogDigest, which
    /// reads it.
    /// </summary>
    public static IReadOnlyList<DrareriaUiErrorRule> Rules { get; } =
    [
        Rule("VbaCompileError", "DRARERIA_UI_VBA_COMPILE_ERROR", "office.vba.compile-error",
            "A VBA compile or syntax error stopped the macro from continuing.",
            "Fix the corresponding VBA implementation and republish it; retrying the same code directly is not advised.",
            ["compile error", "compilation error", "syntax error", "编译错误", "编译出错", "语法错误"]),
        Rule("VbaRuntimeError", "DRARERIA_UI_VBA_RUNTIME_ERROR", "office.vba.runtime-error",
            "A VBA run-time error interrupted the current macro.",
            "Check the error number, the current input file and the macro implementation; isolate the current file and decide manually whether to retry.",
            ["run-time error", "runtime error", "运行时错误", "运行错误"]),
        Rule("VbaExecutionInterrupted", "DRARERIA_UI_VBA_BREAK_MODE", "office.vba.execution-interrupted",
            "VBA code execution has been interrupted or has entered break mode.",
            "Clean up the current dedicated Office instance and hand over to manual recovery; do not enter debug mode.",
            ["code execution has been interrupted", "execution has been interrupted", "break mode", "代码执行已中断", "执行被中断", "中断模式"]),
        Rule("VbaProjectAccessBlocked", "DRARERIA_UI_VBA_SECURITY_BLOCKED", "office.vba.project-access-blocked",
            "An Office security policy blocked access to the VBA project or object model.",
            "Check the Trust Center policy for VBA project object model access and your enterprise security policy.",
            ["programmatic access to visual basic project is not trusted",
             "trust access to the vba project object model",
             "vba project object model",
             "不信任对 visual basic 项目的编程访问",
             "vba 工程对象模型",
             "vba 项目对象模型"]),
        Rule("OfficeBusy", "DRARERIA_UI_OFFICE_BUSY", "office.automation.busy",
            "Office is waiting for another program or automation call to finish, so the current macro cannot continue.",
            "Clean up the current dedicated Office instance and check the external OLE/COM dependencies.",
            ["waiting for another application to complete an ole action", "server busy",
             "other program is busy", "正在等待其他应用程序完成 ole 操作", "服务器忙", "另一个程序正忙"],
            requiresVbaContext: false)
    ];

    /// <summary>
    /// Fields are joined with ":", tokens with "," and rules with "|". Booleans render as True or
    /// False, and the UTF-8 bytes are hashed to upper-case hex, so reordering rules or tokens
    /// changes the digest.
    /// </summary>
    public static string CatalogDigest { get; } = Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(string.Join("|", Rules.Select(rule =>
            string.Join(":", rule.Category, rule.ErrorCode, rule.PatternId, rule.Version, rule.Summary,
                rule.RecommendedAction, rule.RequiresVbaContext,
                string.Join(",", rule.SemanticTokens)))))));
}

public static class DrareriaUiEvidenceFingerprint
{
    public static string Compute(string title, IReadOnlyList<string> texts, IReadOnlyList<string> buttons)
    {
        // A null title or list counts as empty. The title comes first, then the texts in order,
        // then the buttons, so changing the order changes the fingerprint. Example: title "Error",
        // text " Stop " and button "&OK" give the material "Error|Stop|ok".
        var material = string.Join("|", new[] { (title ?? "").Trim() }
            .Concat((texts ?? []).Select(item => item.Trim()))
            .Concat((buttons ?? []).Select(NormalizeButton)));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    private static string NormalizeButton(string value)
    {
        // Strips access-key markers and lowercases, so "&Yes" and "_Yes" both become "yes".
        var normalized = (value ?? "").Replace("&", "", StringComparison.Ordinal)
            .Replace("_", "", StringComparison.Ordinal).Trim().ToLowerInvariant();
        // A trailing one-letter accelerator in parentheses is dropped along with the space before
        // it: "Cancel (&C)" becomes "cancel (c)" and then "cancel".
        if (normalized.Length >= 3 && normalized[^3] == '(' && char.IsLetter(normalized[^2])
            && normalized[^1] == ')')
            normalized = normalized[..^3].TrimEnd();
        return normalized;
    }
}
