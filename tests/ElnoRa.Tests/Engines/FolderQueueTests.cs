/*
 * Tests how windows seen during a folder-queue macro run are classified, and the
 * FolderQueueStateMachine that steps through the queue. Window evidence built by Window is judged
 * against an expected process id and the queue's current state, so the same window can be accepted
 * in one state and refused in another. The state machine test walks a two-folder queue through
 * selection, commit, the continue answer and macro completion. Calls made out of order must throw.
 */
using ElnoRa.Core;
using ElnoRa.Engines;

namespace ElnoRa.Tests.Engines;

public sealed class FolderQueueTests
{
    private const int Pid = 4242;

    /// <summary>
    /// Defaults describe a visible window in process Pid that appeared after the macro started.
    /// Callers supply the title, button names, texts, and which controls are present.
    /// </summary>
    private static FolderQueueWindowEvidence Window(string title, string[] buttons, string[] texts, bool edit = false, bool tree = false, bool list = false) => new()
    {
        Handle = 100,
        ProcessId = Pid,
        Title = title,
        IsVisible = true,
        AppearedAfterMacroStart = true,
        ButtonNames = buttons,
        Texts = texts,
        HasEditableValue = edit,
        HasTree = tree,
        HasList = list
    };

    /// <summary>
    /// A folder picker with an edit box, tree and list.
    /// </summary>
    private static readonly FolderQueueWindowEvidence FolderPicker = Window("Select Folder", ["Select Folder", "Cancel"], ["Folder:"], edit: true, tree: true, list: true);
    /// <summary>
    /// An Excel Yes/No prompt asking for another folder; the button names carry &amp; mnemonics.
    /// </summary>
    private static readonly FolderQueueWindowEvidence ContinuePrompt = Window("Microsoft Excel", ["&Yes", "&No"], ["Do you want to select another folder?"]);

    [Fact]
    public void FolderDialog_IsRecognisedOnlyWhileWaitingForItInTheOwnedProcess()
    {
        Assert.True(FolderQueueWindowClassifier.IsFolderDialog(FolderPicker, Pid, FolderQueueState.WaitingForFolderDialog));
        // Each refusal below changes one thing: the wrong state, another process, a window that
        // existed before the macro, or a Save As dialog with the same controls. Recognition
        // therefore needs the state, ownership, timing and the dialog's own title and buttons.
        Assert.False(FolderQueueWindowClassifier.IsFolderDialog(FolderPicker, Pid, FolderQueueState.WaitingForContinuePrompt));
        Assert.False(FolderQueueWindowClassifier.IsFolderDialog(FolderPicker, Pid + 1, FolderQueueState.WaitingForFolderDialog));
        Assert.False(FolderQueueWindowClassifier.IsFolderDialog(FolderPicker with { AppearedAfterMacroStart = false }, Pid, FolderQueueState.WaitingForFolderDialog));
        Assert.False(FolderQueueWindowClassifier.IsFolderDialog(
            Window("Save As", ["Save", "Cancel"], ["File name:"], edit: true, tree: true, list: true), Pid, FolderQueueState.WaitingForFolderDialog));
    }

    [Fact]
    public void ContinuePrompt_IsClickedOnlyWhenItProvablyAsksForAnotherFolder()
    {
        Assert.True(FolderQueueWindowClassifier.IsContinuePrompt(ContinuePrompt, Pid, FolderQueueState.WaitingForContinuePrompt, withinPromptWindow: true));
        // Outside the prompt window the same continue prompt is not accepted.
        Assert.False(FolderQueueWindowClassifier.IsContinuePrompt(ContinuePrompt, Pid, FolderQueueState.WaitingForContinuePrompt, withinPromptWindow: false));
        // A genuine continue prompt is not flagged as dangerous, so it can be answered.
        Assert.False(FolderQueueWindowClassifier.IsDangerousYesNoPrompt(ContinuePrompt, Pid, FolderQueueState.WaitingForContinuePrompt));

        // Same title and buttons as the continue prompt, but text about overwriting. It is refused
        // as a continue prompt and flagged dangerous, so the text decides.
        var overwrite = Window("Microsoft Excel", ["Yes", "No"], ["Overwrite the existing folder?"]);
        Assert.False(FolderQueueWindowClassifier.IsContinuePrompt(overwrite, Pid, FolderQueueState.WaitingForContinuePrompt, true));
        Assert.True(FolderQueueWindowClassifier.IsDangerousYesNoPrompt(overwrite, Pid, FolderQueueState.WaitingForContinuePrompt));
    }

    [Fact]
    public void InputBoxPromptAndPluginSaveDialog_AreToldApart()
    {
        // An OK/Cancel input box with an edit field is accepted as a continue input prompt but not
        // as a folder dialog, despite having an edit control.
        var inputBox = Window("Continue", ["OK", "Cancel"], ["Add another folder?"], edit: true);
        Assert.True(FolderQueueWindowClassifier.IsContinueInputPrompt(inputBox, Pid, FolderQueueState.WaitingForContinuePrompt, true));
        Assert.False(FolderQueueWindowClassifier.IsFolderDialog(inputBox, Pid, FolderQueueState.WaitingForFolderDialog));

        // A save dialog with the same controls as the folder picker is treated as a plugin save
        // dialog only while waiting for the continue prompt.
        var pdfSave = Window("Save PDF", ["&Save", "Cancel"], ["Save as type: PDF"], edit: true, tree: true, list: true);
        Assert.True(FolderQueueWindowClassifier.IsPluginSaveDialog(pdfSave, Pid, FolderQueueState.WaitingForContinuePrompt));
        Assert.False(FolderQueueWindowClassifier.IsPluginSaveDialog(pdfSave, Pid, FolderQueueState.WaitingForFolderDialog));
    }

    /// <summary>
    /// Normalization removes the &amp; mnemonic, a trailing "(&amp;S)" accelerator, underscores and
    /// surrounding spaces, and lower-cases Latin text: "&amp;Yes" becomes "yes" and " _OK " becomes
    /// "ok".
    /// </summary>
    [Theory]
    [InlineData("&Yes", "yes")]
    [InlineData("选择文件夹(&S)", "选择文件夹")]
    [InlineData(" _OK ", "ok")]
    public void ButtonNames_AreNormalised(string raw, string expected) =>
        Assert.Equal(expected, FolderQueueWindowClassifier.NormalizeButtonName(raw));

    [Fact]
    public void StateMachine_AsksToContinueUntilTheQueueIsEmpty()
    {
        // A queue of two folders, so one Yes and one No decision are needed.
        var machine = new FolderQueueStateMachine(["/a", "/b"]);
        Assert.Equal(FolderQueueState.WaitingForFolderDialog, machine.Start().State);
        machine.BeginSelection("/a");
        // Committing a folder other than the one just begun throws.
        Assert.Throws<InvalidOperationException>(() => machine.CommitSelection("/b"));
        Assert.Equal(1, machine.CommitSelection("/a").RemainingCount);
        // While folders remain, Yes is the only accepted answer, and committing No throws.
        Assert.Equal(FolderQueueContinueDecision.Yes, machine.RequiredContinueDecision());
        Assert.Throws<InvalidOperationException>(() => machine.CommitContinue(FolderQueueContinueDecision.No));
        machine.CommitContinue(FolderQueueContinueDecision.Yes);
        machine.BeginSelection("/b");
        machine.CommitSelection("/b");
        // Once the last folder is committed, No is required, and it moves the queue to waiting for
        // the macro to finish; CompleteMacro then ends it.
        Assert.Equal(FolderQueueContinueDecision.No, machine.RequiredContinueDecision());
        Assert.Equal(FolderQueueState.WaitingForMacroCompletion, machine.CommitContinue(FolderQueueContinueDecision.No).State);
        Assert.Equal(FolderQueueState.Completed, machine.CompleteMacro().State);
    }
}
