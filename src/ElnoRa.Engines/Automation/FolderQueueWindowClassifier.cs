namespace ElnoRa.Engines;

/// <summary>
/// Classifies a window seen during a folder queue as a folder picker, a continue prompt, a
/// dangerous yes/no prompt or a plugin save dialog. Every check first needs the expected process, a
/// nonzero handle, visibility, appearance after macro start and the matching queue state.
/// </summary>
public static class FolderQueueWindowClassifier
{
    private static readonly string[] FolderWords = ["文件夹", "目录", "folder", "directory"];
    private static readonly string[] ContinueWords = ["继续", "还有", "其他", "添加", "需要", "选择", "continue", "another", "other", "more", "add", "select"];
    /// <summary>
    /// This is ContinueWords without the "select" words, so a picker whose text says "select
    /// folder" does not count as a continue prompt for that reason alone.
    /// </summary>
    private static readonly string[] StrongContinueWords = ["继续", "还有", "其他", "添加", "需要", "continue", "another", "other", "more", "add"];
    private static readonly string[] DangerousWords = ["保存", "另存", "覆盖", "替换", "删除", "save", "overwrite", "replace", "delete", "remove"];
    private static readonly string[] SpecificFolderButtons = ["选择文件夹", "选择此文件夹", "选择文件夹(&s)", "select folder", "choose folder", "use this folder"];
    private static readonly string[] GenericAcceptButtons = ["确定", "ok"];
    private static readonly string[] ContinueInputAcceptButtons = ["确定", "ok"];
    private static readonly string[] ContinueInputCancelButtons = ["取消", "cancel"];
    private static readonly string[] ContinueInputDismissButtons = ["关闭", "close"];
    private static readonly string[] PluginSaveWords = ["保存", "save"];
    private static readonly string[] PluginPdfWords = ["pdf"];
    private static readonly string[] PluginSaveButtons = ["保存", "save"];

    public static bool IsFolderDialog(FolderQueueWindowEvidence evidence, int expectedProcessId, Core.FolderQueueState state)
    {
        if (!BasicMatch(evidence, expectedProcessId, state == Core.FolderQueueState.WaitingForFolderDialog))
        {
            return false;
        }

        var combined = CombinedText(evidence);
        var folderSemantic = ContainsAny(combined, FolderWords);
        var specific = evidence.ButtonNames.Any(name => SpecificFolderButtons.Contains(NormalizeButtonName(name), StringComparer.OrdinalIgnoreCase));
        var generic = evidence.ButtonNames.Any(name => GenericAcceptButtons.Contains(NormalizeButtonName(name), StringComparer.OrdinalIgnoreCase));
        // A picker needs an edit box, tree or list and no yes/no pair. A small edit-plus-OK/Cancel
        // window with strong continue words is left to IsContinuePrompt, and any dangerous word
        // rejects the window.
        if ((evidence.HasEditableValue || evidence.HasTree || evidence.HasList) && !HasYesNoButtons(evidence))
        {
            if (!HasContinueInputControls(evidence) || !ContainsAny(combined, StrongContinueWords))
            {
                if (!ContainsAny(combined, DangerousWords))
                {
                    // A specific folder button is enough on its own. A plain OK button counts only
                    // when the text mentions a folder, since && binds tighter than ||.
                    return specific || folderSemantic && generic;
                }
            }
        }

        return false;
    }

    public static bool IsContinuePrompt(FolderQueueWindowEvidence evidence, int expectedProcessId, Core.FolderQueueState state, bool withinPromptWindow)
    {
        // withinPromptWindow is checked first, so nothing outside the prompt window matches.
        if (!withinPromptWindow || !BasicMatch(evidence, expectedProcessId, state == Core.FolderQueueState.WaitingForContinuePrompt))
        {
            return false;
        }

        var combined = CombinedText(evidence);
        // The window needs either a yes/no pair, or the edit-plus-OK/Cancel form with a strong
        // continue word. The text must also name a folder and a continue word and hold no
        // dangerous word.
        return (HasYesNoButtons(evidence) || HasContinueInputControls(evidence) && ContainsAny(combined, StrongContinueWords))
            && ContainsAny(combined, FolderWords)
            && ContainsAny(combined, ContinueWords)
            && !ContainsAny(combined, DangerousWords);
    }

    public static bool IsContinueInputPrompt(FolderQueueWindowEvidence evidence, int expectedProcessId, Core.FolderQueueState state, bool withinPromptWindow)
        => HasContinueInputControls(evidence) && IsContinuePrompt(evidence, expectedProcessId, state, withinPromptWindow);

    public static bool IsDangerousYesNoPrompt(FolderQueueWindowEvidence evidence, int expectedProcessId, Core.FolderQueueState state)
    {
        if (!BasicMatch(evidence, expectedProcessId, state == Core.FolderQueueState.WaitingForContinuePrompt) || !HasYesNoButtons(evidence))
        {
            return false;
        }

        var combined = CombinedText(evidence);
        // Once a yes/no pair is present, the prompt is dangerous unless it is clearly a
        // folder-continue question. A dangerous word, or a missing folder word or continue word,
        // each makes it dangerous. withinPromptWindow is not consulted here.
        return ContainsAny(combined, DangerousWords) || !ContainsAny(combined, FolderWords) || !ContainsAny(combined, ContinueWords);
    }

    public static bool HasYesNoButtons(FolderQueueWindowEvidence evidence)
        => evidence.ButtonNames.Any(IsYesButton) && evidence.ButtonNames.Any(IsNoButton);

    public static bool HasContinueInputControls(FolderQueueWindowEvidence evidence)
    {
        // Blank captions are dropped first, so they cannot fail the All check below.
        var buttons = evidence.ButtonNames.Where(static name => !string.IsNullOrWhiteSpace(name)).ToArray();
        if (evidence.HasEditableValue
            && !evidence.HasTree
            && !evidence.HasList
            && buttons.Any(IsContinueInputAcceptButton)
            && buttons.Any(IsContinueInputCancelButton))
        {
            // Every remaining button must be accept, cancel or close. Any other button, such as a
            // "Browse" button, means this is not the input form.
            return buttons.All(name => IsContinueInputAcceptButton(name)
                || IsContinueInputCancelButton(name)
                || IsContinueInputDismissButton(name));
        }

        return false;
    }

    public static bool IsPluginSaveDialog(FolderQueueWindowEvidence evidence, int expectedProcessId, Core.FolderQueueState state)
    {
        // A plugin save dialog needs edit, tree and list together and no yes/no pair. It can only
        // match in WaitingForContinuePrompt.
        if (!BasicMatch(evidence, expectedProcessId, state == Core.FolderQueueState.WaitingForContinuePrompt)
            || !evidence.HasEditableValue
            || !evidence.HasTree
            || !evidence.HasList
            || HasYesNoButtons(evidence))
        {
            return false;
        }

        var combined = CombinedText(evidence);
        // The text needs a save word and "pdf", and one button must normalize to a save caption.
        return ContainsAny(combined, PluginSaveWords)
            && ContainsAny(combined, PluginPdfWords)
            && evidence.ButtonNames.Any(IsPluginSaveButton);
    }

    public static bool IsPluginSaveButton(string value)
        => PluginSaveButtons.Contains(NormalizeButtonName(value), StringComparer.OrdinalIgnoreCase);

    public static bool IsYesButton(string value)
    {
        var normalized = NormalizeButtonName(value);
        // This is an exact match after normalization: "&Yes" becomes "yes", and "是(&Y)" becomes
        // "是".
        return normalized is "是" or "yes";
    }

    public static bool IsNoButton(string value)
    {
        var normalized = NormalizeButtonName(value);
        return normalized is "否" or "no";
    }

    public static bool IsContinueInputAcceptButton(string value)
        => ContinueInputAcceptButtons.Contains(NormalizeButtonName(value), StringComparer.OrdinalIgnoreCase);

    public static bool IsContinueInputCancelButton(string value)
        => ContinueInputCancelButtons.Contains(NormalizeButtonName(value), StringComparer.OrdinalIgnoreCase);

    public static bool IsContinueInputDismissButton(string value)
        => ContinueInputDismissButtons.Contains(NormalizeButtonName(value), StringComparer.OrdinalIgnoreCase);

    public static bool IsFolderAcceptButton(string value, bool folderSemantic)
    {
        var normalized = NormalizeButtonName(value);
        return SpecificFolderButtons.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            || folderSemantic && GenericAcceptButtons.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    public static string NormalizeButtonName(string value)
    {
        // Example: "Select &Folder (&S)" loses '&' to give "Select Folder (S)", is lowered to
        // "select folder (s)", and then has its trailing "(s)" removed to give "select folder".
        var normalized = value.Replace("&", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal).Trim().ToLowerInvariant();
        // Only a single letter in parentheses at the very end is stripped. "(s1)" or "(S) " with a
        // letter elsewhere stays as it is.
        if (normalized.Length >= 3 && normalized[^3] == '(' && char.IsLetter(normalized[^2]) && normalized[^1] == ')')
        {
            normalized = normalized[..^3].TrimEnd();
        }

        return normalized;
    }

    public static bool HasFolderSemantic(FolderQueueWindowEvidence evidence)
        => ContainsAny(CombinedText(evidence), FolderWords);

    /// <summary>
    /// A zero handle never matches, even with the right PID and state.
    /// </summary>
    private static bool BasicMatch(FolderQueueWindowEvidence evidence, int expectedProcessId, bool correctState)
        => correctState && evidence.ProcessId == expectedProcessId && evidence.Handle != 0 && evidence.IsVisible && evidence.AppearedAfterMacroStart;

    /// <summary>
    /// Matching is by substring over all captions joined together, so "add" also hits longer words
    /// that contain it.
    /// </summary>
    private static string CombinedText(FolderQueueWindowEvidence evidence)
        => string.Join(" ", new[] { evidence.Title }.Concat(evidence.ButtonNames).Concat(evidence.EditNames).Concat(evidence.Texts)).ToLowerInvariant();

    private static bool ContainsAny(string value, IEnumerable<string> tokens)
        => tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
}
