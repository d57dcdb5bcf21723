/*
 * Decides from collected window evidence whether an Office dialog that appears while a macro runs
 * may be answered automatically, and which button label to press. Both selectors first apply the
 * same gate: the dialog must belong to the expected process, have a nonzero handle, be visible and
 * modal, have appeared after the macro started, and contain no editable value, tree or list.
 * Button names are normalized through FolderQueueWindowClassifier.NormalizeButtonName and
 * deduplicated, then checked case-insensitively against fixed Chinese and English word lists. Each
 * selector returns the original, unnormalized label, or null to leave the dialog alone.
 */
namespace ElnoRa.Engines;

/// <summary>
/// The collections default to empty arrays, so evidence built without buttons makes both selectors
/// return null.
/// </summary>
public sealed record OfficeConfirmationDialogEvidence
{
    public long Handle { get; init; }
    public int ProcessId { get; init; }
    public string Title { get; init; } = "";
    public string ClassName { get; init; } = "";
    public bool IsVisible { get; init; }
    public bool IsModal { get; init; }
    public bool AppearedAfterMacroStart { get; init; }
    public IReadOnlyList<string> ButtonNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Texts { get; init; } = Array.Empty<string>();
    public bool HasEditableValue { get; init; }
    public bool HasTree { get; init; }
    public bool HasList { get; init; }
}

public static class OfficeConfirmationDialogClassifier
{
    private static readonly string[] ConfirmButtons = ["确定", "ok", "是", "yes", "继续", "continue"];
    private static readonly string[] NegativeButtons = ["取消", "cancel", "否", "no"];
    /// <summary>
    /// Matched as substrings, so "save" also hits "saved" or "unsaved", and "replace" hits
    /// "replacement".
    /// </summary>
    private static readonly string[] DangerousWords =
    [
        "保存", "另存", "覆盖", "替换", "删除", "移除", "丢弃", "密码", "口令", "安全", "权限", "证书", "外部链接", "更新链接", "打印机",
        "save", "save as", "overwrite", "replace", "delete", "remove", "discard", "password", "security", "permission", "certificate", "external link", "update link", "printer"
    ];
    private static readonly string[] PluginCompletionWords =
    [
        "完成", "成功", "处理完毕", "转换完毕", "结束",
        "complete", "completed", "success", "successful", "finished", "done"
    ];
    /// <summary>
    /// Includes both question marks, so any question in the title or texts counts as a decision.
    /// </summary>
    private static readonly string[] PluginDecisionWords =
    [
        "是否", "确定要", "继续", "选择", "覆盖", "替换", "删除", "密码", "口令", "权限", "证书", "?", "？",
        "do you want", "are you sure", "continue", "select", "overwrite", "replace", "delete", "password", "permission", "certificate"
    ];
    private static readonly string[] PluginCompletionButtons = ["确定", "ok"];
    /// <summary>
    /// A Close button is tolerated beside the completion button but is never returned.
    /// </summary>
    private static readonly string[] PluginDecorativeDismissButtons = ["关闭", "close"];

    // Macro confirmations are selected by evidence, not by a Win32 class/menu layout. Any dangerous or
    // non-modal dialog yields no button; nothing may guess a default answer.
    public static string? SelectConfirmationButton(OfficeConfirmationDialogEvidence evidence, int expectedProcessId)
    {
        if (evidence.ProcessId != expectedProcessId
            || evidence.Handle == 0
            || !evidence.IsVisible
            || !evidence.IsModal
            || !evidence.AppearedAfterMacroStart
            || evidence.HasEditableValue
            || evidence.HasTree
            || evidence.HasList)
        {
            return null;
        }

        // Button labels are part of the scanned text, so a button named Delete blocks the dialog
        // even if its message is harmless.
        var combined = string.Join(" ", new[] { evidence.Title }.Concat(evidence.Texts).Concat(evidence.ButtonNames));
        if (DangerousWords.Any(word => combined.Contains(word, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        var buttons = evidence.ButtonNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => (Original: name, Name: FolderQueueWindowClassifier.NormalizeButtonName(name)))
            .DistinctBy(button => button.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Every distinct button must be a known confirm or negative label. For example, OK, Cancel
        // and Help are rejected because of Help, while Yes and No pass.
        if (buttons.Length == 0 || buttons.Any(button => !ConfirmButtons.Contains(button.Name, StringComparer.OrdinalIgnoreCase)
            && !NegativeButtons.Contains(button.Name, StringComparer.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Picks the first confirm label in the dialog's button order. If only negatives remain,
        // such as a lone Cancel, the default tuple's Original is null, so the method returns null.
        return buttons.FirstOrDefault(button => ConfirmButtons.Contains(button.Name, StringComparer.OrdinalIgnoreCase)).Original;
    }

    public static string? SelectPluginCompletionButton(
        OfficeConfirmationDialogEvidence evidence,
        int expectedProcessId,
        ElnoRa.Core.FolderQueueSnapshot queue)
    {
        // The queue must have finished, either Completed or Failed with nothing remaining; any
        // other state never dismisses a dialog.
        if ((queue.State != ElnoRa.Core.FolderQueueState.Completed
                && !(queue.State == ElnoRa.Core.FolderQueueState.Failed && queue.RemainingCount == 0))
            || evidence.ProcessId != expectedProcessId
            || evidence.Handle == 0
            || !evidence.IsVisible
            || !evidence.IsModal
            || !evidence.AppearedAfterMacroStart
            || evidence.HasEditableValue
            || evidence.HasTree
            || evidence.HasList)
        {
            return null;
        }

        var buttons = evidence.ButtonNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => (Original: name, Name: FolderQueueWindowClassifier.NormalizeButtonName(name)))
            .DistinctBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var safeButtons = buttons
            .Where(button => PluginCompletionButtons.Contains(button.Name, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        var fullyAllowlistedButtons = buttons.All(button =>
            PluginCompletionButtons.Contains(button.Name, StringComparer.OrdinalIgnoreCase)
            || PluginDecorativeDismissButtons.Contains(button.Name, StringComparer.OrdinalIgnoreCase));
        // Exactly one OK-type button is allowed, and the rest may only be Close. OK plus Close
        // passes, while OK plus Cancel fails. Both OK labels together also fail, because they
        // count as two.
        if (safeButtons.Length != 1 || !fullyAllowlistedButtons)
        {
            return null;
        }

        // Unlike the confirmation path, button labels are left out, so only the title and message
        // text decide.
        var combined = string.Join(" ", new[] { evidence.Title }.Concat(evidence.Texts));
        var completionText = PluginCompletionWords.Any(word => combined.Contains(word, StringComparison.OrdinalIgnoreCase));
        var decisionText = PluginDecisionWords.Any(word => combined.Contains(word, StringComparison.OrdinalIgnoreCase));
        // "Conversion completed" yields the OK label. "Completed, continue?" is rejected because
        // it also reads as a decision.
        return completionText && !decisionText ? safeButtons[0].Original : null;
    }

    /// <summary>
    /// Covers only the title, texts and button names, so two dialogs that differ only in handle,
    /// process or flags get the same fingerprint.
    /// </summary>
    public static string Fingerprint(OfficeConfirmationDialogEvidence evidence)
        => ElnoRa.Core.DrareriaUiEvidenceFingerprint.Compute(evidence.Title, evidence.Texts, evidence.ButtonNames);

    private static bool ContainsDangerousText(OfficeConfirmationDialogEvidence evidence)
    {
        var combined = string.Join(" ", new[] { evidence.Title }.Concat(evidence.Texts).Concat(evidence.ButtonNames));
        return DangerousWords.Any(word => combined.Contains(word, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed record OfficeDialogAutomationFailure(
    string Code,
    string Message,
    ElnoRa.Contracts.FailureDiagnosticDocument? Diagnostic = null);

public sealed record OfficeDialogAutomationActionResult(
    bool Succeeded,
    string Detail,
    string WindowTitle = "",
    string WindowClass = "");
