/*
 * Tests the handling of Office dialogs observed during a run. OfficeConfirmationDialogClassifier
 * names a button to press only for plain notices from the expected process. OfficeUiErrorCatalog
 * recognizes a VBA runtime error, and the default decision policy only observes it when no control
 * mode is set. A controlled decision raised through OfficeConfirmationDialogController ends up in
 * the task worker's result.json. The last test reaches private members by reflection, so renaming
 * HandleUiError, ReportOfficeDialogEvent or WriteResult, or changing their parameters, breaks it
 * at run time.
 */
using System.Reflection;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Engines;

namespace ElnoRa.Tests.Engines;

public sealed class OfficeConfirmationDialogTests
{
    private const int Pid = 5150;

    /// <summary>
    /// Defaults describe a visible, modal #32770 dialog in process Pid that appeared after the
    /// macro started; HasEditableValue is left unset.
    /// </summary>
    private static OfficeConfirmationDialogEvidence Dialog(string title, string[] buttons, params string[] texts) => new()
    {
        Handle = 77,
        ProcessId = Pid,
        Title = title,
        ClassName = "#32770",
        IsVisible = true,
        IsModal = true,
        AppearedAfterMacroStart = true,
        ButtonNames = buttons,
        Texts = texts
    };

    [Fact]
    public void MacroConfirmation_IsAnsweredOnlyFromSafeEvidence()
    {
        // An OK/Cancel notice gets "OK". Each variant below changes one thing and gets null:
        // another process, non-modal, an editable field, a Yes/No save question, or Retry/Cancel
        // on a locked file.
        var notice = Dialog("Microsoft Excel", ["OK", "Cancel"], "Processing finished for 12 rows.");
        Assert.Equal("OK", OfficeConfirmationDialogClassifier.SelectConfirmationButton(notice, Pid));
        Assert.Null(OfficeConfirmationDialogClassifier.SelectConfirmationButton(notice, Pid + 1));
        Assert.Null(OfficeConfirmationDialogClassifier.SelectConfirmationButton(notice with { IsModal = false }, Pid));
        Assert.Null(OfficeConfirmationDialogClassifier.SelectConfirmationButton(notice with { HasEditableValue = true }, Pid));
        Assert.Null(OfficeConfirmationDialogClassifier.SelectConfirmationButton(
            Dialog("Microsoft Excel", ["Yes", "No"], "Do you want to save the changes?"), Pid));
        Assert.Null(OfficeConfirmationDialogClassifier.SelectConfirmationButton(
            Dialog("Microsoft Excel", ["Retry", "Cancel"], "The file is locked."), Pid));
    }

    [Fact]
    public void PluginCompletion_IsConfirmedOnlyAfterTheQueueEnded()
    {
        // A completion dialog with a single OK, answered only once the queue snapshot is
        // Completed.
        var done = Dialog("Converter", ["OK"], "Conversion completed.");
        var completed = new FolderQueueSnapshot { State = FolderQueueState.Completed };
        Assert.Equal("OK", OfficeConfirmationDialogClassifier.SelectPluginCompletionButton(done, Pid, completed));
        Assert.Null(OfficeConfirmationDialogClassifier.SelectPluginCompletionButton(done, Pid, completed with { State = FolderQueueState.WaitingForContinuePrompt }));
        // Text that also asks to continue is left alone even after the queue has completed.
        Assert.Null(OfficeConfirmationDialogClassifier.SelectPluginCompletionButton(
            Dialog("Converter", ["OK"], "Conversion completed. Continue with the next folder?"), Pid, completed));
    }

    [Fact]
    public void VbaRuntimeError_IsMatchedAndLeftToManualReviewWhenControlIsOff()
    {
        // A VBA runtime error dialog is not a confirmation, so no button is chosen for it.
        var error = Dialog("Microsoft Visual Basic", ["Continue", "End", "Debug", "Help"], "Run-time error '9':", "Subscript out of range");
        Assert.Null(OfficeConfirmationDialogClassifier.SelectConfirmationButton(error, Pid));

        var match = OfficeUiErrorCatalog.Match(error, Pid);
        Assert.NotNull(match);
        Assert.Equal(OfficeUiErrorCategory.VbaRuntimeError, match.Category);
        Assert.Equal(ErrorCodes.DrareriaUiVbaRuntimeError, match.ErrorCode);

        // This context sets no ControlMode, so the decision neither fails the attempt, requests
        // termination nor allows a retry, and its reason codes record observe-only.
        var decision = new DefaultDrareriaOfficeUiDecisionPolicy().Decide(new DrareriaOfficeUiDecisionContext
        {
            Match = match,
            Evidence = error,
            ExpectedProcessId = Pid,
            OfficeOwnershipVerified = true,
            DedicatedOfficeInstance = true,
            CurrentFile = "/in/a.xlsx",
            TaskKind = AutomationTaskKind.SpreadsheetAutomation,
            MacroRuntime = MacroRuntimeType.Vba,
            Engine = "Excel"
        });
        Assert.False(decision.ShouldFailAttempt);
        Assert.False(decision.ShouldRequestOwnedProcessTermination);
        Assert.False(decision.AllowsAutomaticRetry);
        Assert.Contains("control.ui-isolation-observe-only", decision.ReasonCodes);
    }

    [Fact]
    public void DrareriaAbort_CarriesItsDecisionIntoTheWorkersResult()
    {
        var error = Dialog("Microsoft Visual Basic", ["Continue", "End", "Debug", "Help"], "Run-time error '9':", "Subscript out of range");
        // The temp runtime directory receives result.json below; it is deleted only if every
        // assertion before the last line passes.
        var context = new RuntimeContext
        {
            TaskRunId = Guid.NewGuid(),
            AttemptId = Guid.NewGuid(),
            RuntimeDirectory = Directory.CreateTempSubdirectory("elnora-dialog-").FullName
        };
        // TaskWorker's Program type is used only to reach its private static methods.
        var worker = typeof(ElnoRa.TaskWorker.Program);
        var terminated = new List<ProcessIdentity>();
        // The event callback forwards each dialog event to ReportOfficeDialogEvent with this
        // context, and the terminate callback records each process identity it is asked to end.
        using var controller = new OfficeConfirmationDialogController(
            new ProcessIdentity { ProcessId = Pid },
            0,
            dialogEvent => worker.GetMethod("ReportOfficeDialogEvent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [context, dialogEvent]),
            "/in/a.xlsx",
            captureExistingWindows: false,
            uiErrorContext: (evidence, match) => new DrareriaOfficeUiDecisionContext
            {
                Match = match, Evidence = evidence, ExpectedProcessId = Pid, OfficeOwnershipVerified = true, DedicatedOfficeInstance = true,
                CurrentFile = "/in/a.xlsx", CanIsolateCurrentInput = true, ControlMode = DrareriaControlMode.Controlled,
                FileIsolationEnabled = true, TaskKind = AutomationTaskKind.SpreadsheetAutomation, TaskRunId = context.TaskRunId,
                AttemptId = context.AttemptId, Engine = "Excel", ImplementationDigest = "A1", BoundSnapshotHash = "S1",
                ReliabilityContract = new()
                {
                    ContractId = "isolate-input", ContractVersion = "1", CapabilityId = "vba", ActionId = "isolate.current-input",
                    ImplementationId = "macro", Engine = "Excel", AssetHash = "A1", SideEffectLevel = 1,
                    SupportsCancellation = true, ArtifactValidators = ["xlsx"]
                }
            },
            terminateOwnedOffice: terminated.Add);

        // Calls HandleUiError directly with the error and its catalog match, instead of waiting
        // for a real window to appear.
        typeof(OfficeConfirmationDialogController).GetMethod("HandleUiError", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(controller, [error, OfficeUiErrorCatalog.Match(error, Pid)]);
        // HandleUiError must have set Failure; if it did not, the null-forgiving access fails the
        // test with an exception.
        var failure = controller.Failure!;
        // Passes the context, two false flags, and the failure's code and message. The nine
        // Type.Missing values make reflection use the defaults of the remaining optional
        // parameters.
        worker.GetMethod("WriteResult", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [context, false, false, failure.Code, failure.Message, .. Enumerable.Repeat(Type.Missing, 9)]);

        var diagnostic = ElnoRaJson.Deserialize<ResultDocument>(File.ReadAllText(Path.Combine(context.RuntimeDirectory, "result.json"))).FailureDiagnostic!;
        // The error code and decision id written to disk must match the controller's own failure
        // diagnostic.
        Assert.Equal((ErrorCodes.DrareriaUiVbaRuntimeError, failure.Diagnostic!.DrareriaDecisionId), (diagnostic.ErrorCode, diagnostic.DrareriaDecisionId));
        Assert.Equal(("Quarantined", true, true), (diagnostic.RecommendedState, diagnostic.DrareriaHardGatePassed, diagnostic.DrareriaControlledActionAuthorized));
        Assert.Equal(context.AttemptId, diagnostic.DrareriaInput.AttemptId);
        // The controlled decision asked for the owned Office process to be terminated exactly
        // once.
        Assert.Single(terminated);
        Directory.Delete(context.RuntimeDirectory, recursive: true);
    }
}
