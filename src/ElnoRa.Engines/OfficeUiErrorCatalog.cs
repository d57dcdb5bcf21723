/*
 * Recognizes Office error dialogs raised while a macro runs and turns a match into a diagnostic
 * record. Match rejects evidence that is not a visible modal window of the expected process, or
 * did not appear after the macro started, or has an editable value, tree or list. Match then tries
 * the rule catalog in order and returns the first rule whose semantic token appears in the title
 * or texts. ToDiagnostic merges the result with the window evidence and caps each list at 16
 * entries.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Engines;

/// <summary>
/// Result of one successful match: the rule's identity and texts plus the fingerprint and signals
/// computed for that dialog.
/// </summary>
public sealed record OfficeUiErrorMatch
{
    public OfficeUiErrorCategory Category { get; init; }
    public string ErrorCode { get; init; } = "";
    public string Summary { get; init; } = "";
    public string PatternId { get; init; } = "";
    public int PatternVersion { get; init; }
    public string Confidence { get; init; } = Core.DrareriaUiErrorConfidence.Confirmed;
    public string Fingerprint { get; init; } = "";
    public IReadOnlyList<string> MatchedSignals { get; init; } = [];
    public string RecommendedAction { get; init; } = "";

    /// <summary>
    /// Category is stored as the enum member name; window fields come from the evidence, not from
    /// the match.
    /// </summary>
    public FailureDiagnosticDocument ToDiagnostic(OfficeConfirmationDialogEvidence evidence, string currentFile)
        => new()
        {
            Category = Category.ToString(),
            ErrorCode = ErrorCode,
            Summary = Summary,
            PatternId = PatternId,
            PatternVersion = PatternVersion,
            Confidence = Confidence,
            Fingerprint = Fingerprint,
            OfficePid = evidence.ProcessId,
            WindowTitle = evidence.Title,
            WindowClass = evidence.ClassName,
            AvailableButtons = evidence.ButtonNames.Take(16)
                .ToArray(),
            ObservedTexts = evidence.Texts.Take(16).ToArray(),
            CurrentFile = currentFile,
            MatchedSignals = MatchedSignals
                .Take(16)
                .ToArray(),
            RecommendedAction = RecommendedAction
        };
}

public static class OfficeUiErrorCatalog
{
    /// <summary>
    /// Compared case-insensitively with title, texts and button names; list order decides which
    /// token is reported as the context signal, so longer phrases are listed before "visual basic"
    /// and "vba".
    /// </summary>
    static readonly string[] VbaContextTokens = ["visual basic for applications", "microsoft visual basic",
        "visual basic", "visual basic 编辑器", "vba", "宏", "宏代码"];

    public static OfficeUiErrorMatch? Match(OfficeConfirmationDialogEvidence evidence, int expectedProcessId)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // A dialog from another process, a zero handle or any disqualifying flag yields null
        // before any text is examined.
        if (evidence.ProcessId != expectedProcessId || evidence.Handle == 0 || !evidence.IsVisible
            || !evidence.IsModal || !evidence.AppearedAfterMacroStart || evidence.HasEditableValue
            || evidence.HasTree || evidence.HasList)
        {
            return null;
        }

        // Semantic tokens are searched only in the title and texts, while VBA context also looks
        // at button captions.
        var semanticText = string.Join(" ", new[] { evidence.Title }.Concat(evidence.Texts));
        var fullText = string.Join(" ", new[] { semanticText }.Concat(evidence.ButtonNames));
        var normalizedButtons = evidence.ButtonNames.Select(NormalizeButton).ToArray();
        // Debug and End buttons (English or Chinese captions) count as VBA context by themselves,
        // with no context token needed in the text.
        var hasDebugAndEnd = normalizedButtons.Any(button => button is "debug" or "调试")
            && normalizedButtons.Any(button => button is "end" or "结束");
        var hasVbaContext = hasDebugAndEnd || VbaContextTokens.Any(
            token => fullText.Contains(token, StringComparison.OrdinalIgnoreCase));

        foreach (var rule in DrareriaUiErrorRuleCatalog.Rules)
        {
            // Only the rule's first matching token is recorded; a rule that requires VBA context
            // is skipped when none was found, and the loop tries the next rule.
            var token = rule.SemanticTokens.FirstOrDefault(
                value => semanticText.Contains(value, StringComparison.OrdinalIgnoreCase));
            if (token is null || (rule.RequiresVbaContext && !hasVbaContext))
            {
                continue;
            }

            // Example: Debug and End buttons plus a token hit give semantic:<token>,
            // structure:vba-debug-end-buttons and button:debug; a context word with no buttons
            // gives semantic:<token> and context:<word>.
            var signals = new List<string> { "semantic:" + token };
            if (hasDebugAndEnd)
            {
                signals.Add("structure:vba-debug-end-buttons");
            }
            else if (hasVbaContext)
            {
                // First cannot throw here: without Debug and End buttons, hasVbaContext is true
                // only through a token hit in fullText.
                var context = VbaContextTokens.First(
                    value => fullText.Contains(value, StringComparison.OrdinalIgnoreCase));
                signals.Add("context:" + context);
            }

            if (normalizedButtons.Any(button => button is "debug" or "调试"))
            {
                signals.Add("button:debug");
            }

            // Enum.Parse throws when the rule's category string names no OfficeUiErrorCategory
            // member; Confidence keeps its Confirmed default.
            return new OfficeUiErrorMatch
            {
                Category = Enum.Parse<OfficeUiErrorCategory>(rule.Category),
                ErrorCode = rule.ErrorCode,
                Summary = rule.Summary,
                PatternId = rule.PatternId,
                PatternVersion = rule.Version,
                Fingerprint = OfficeConfirmationDialogClassifier.Fingerprint(evidence),
                MatchedSignals = signals,
                RecommendedAction = rule.RecommendedAction
            };
        }

        return null;
    }

    /// <summary>
    /// Captions are lower-cased with the invariant culture after normalization, so the checks above
    /// compare against lower-case English names and the Chinese captions.
    /// </summary>
    static string NormalizeButton(string value) => FolderQueueWindowClassifier.NormalizeButtonName(value)
        .ToLowerInvariant();
}
