using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Engines;

/// <summary>
/// Runs one macro task in a dedicated Excel instance through late binding: Excel is launched and bound
/// by PID (<see cref="ExcelNativeBinding"/>). Every instance it starts is verified, reported as owned,
/// quit and released again.
/// </summary>
public abstract class LateBoundSpreadsheetEngine : ISpreadsheetEngine
{
    /// <summary>
    /// The VBA object-model component type for a standard module.
    /// </summary>
    private const int StandardModuleComponent = 1;
    private static readonly TimeSpan CancelPollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>Desktop Excel: started directly and bound to by PID.</summary>
    protected LateBoundSpreadsheetEngine(string engineName)
    {
        EngineName = engineName;
    }

    public string EngineName { get; }

    /// <summary>
    /// The listed exceptions turn into a not-installed result instead of propagating.
    /// </summary>
    public EngineCheckResult CheckEnvironment()
    {
        try
        {
            return CheckExcel();
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException or IOException
            or UnauthorizedAccessException or SecurityException or ExternalException or InvalidOperationException)
        {
            return new EngineCheckResult
            {
                EngineName = EngineName,
                Detail = $"{EngineName} was not found on this computer: {OfficeInteropErrorFormatter.Describe(exception)}"
            };
        }
    }

    public EngineExecutionResult Execute(
        EngineExecutionRequest request,
        Action<AttemptOwnership> ownershipCaptured,
        Action<EngineProgress> progressReported,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var context = request.Context;
        var workbookHost = MacroSourceRules.UsesWorkbookHost(context.MacroSource);
        if (string.IsNullOrWhiteSpace(context.MacroEntry))
        {
            throw new ElnoRaEngineException("OF-MACRO-001", "The task names no macro entry.");
        }
        if (workbookHost && !File.Exists(context.WorkbookPath))
        {
            throw new ElnoRaEngineException("OF-FILE-001", "The macro workbook does not exist: " + context.WorkbookPath);
        }
        var perFile = context.InputIterationMode == InputIterationMode.ForEachMatchedFile;
        var activeWorkbookBatch = DynamicVbaExecutionRules.UsesActiveWorkbookBatch(
            context.MacroRuntime, context.MacroSource, context.InputIterationMode, context.MacroInvocationMode);
        // Outside per-file mode only the first input is used, or an empty string when there is
        // none. In that case inputs is never empty.
        IReadOnlyList<string> inputs = perFile ? context.ExecutionInputPaths : [context.ExecutionInputPaths.FirstOrDefault() ?? ""];
        if (inputs.Count == 0)
        {
            throw new ElnoRaEngineException("OF-FILE-002", "No input file matched the task's input paths.");
        }
        ThrowIfCancelled(context, cancellationToken);
        progressReported(new EngineProgress
        {
            CurrentStep = $"Starting a dedicated {EngineName} instance",
            CurrentFile = workbookHost ? context.WorkbookPath : "",
            TotalCount = inputs.Count
        });

        // Activate runs before the try, so a failed launch skips Shutdown. The watcher starts
        // right after launch so cancellation can stop the instance during any later step.
        var session = Activate(context, cancellationToken);
        using var runFinished = new CancellationTokenSource();
        // Set by the watcher thread through Volatile.Write. Read after Run fails, to tell
        // cancellation apart from a macro error.
        var cancelRequested = 0;
        var cancelWatch = Task.Run(() => WatchCancellation(context, session.Office, cancellationToken, runFinished.Token, () => Volatile.Write(ref cancelRequested, 1)));
        object? workbooks = null;
        object? workbook = null;
        FolderSelectionQueueController? folderQueue = null;
        try
        {
            // Ownership is reported before any workbook is opened, so the instance is recorded
            // even if the next steps fail.
            ownershipCaptured(new AttemptOwnership
            {
                TaskRunId = context.TaskRunId,
                AttemptId = context.AttemptId,
                Worker = OfficeProcessIsolation.CurrentProcessIdentity(),
                Office = session.Office,
                OfficeHwnd = session.Hwnd,
                OfficeOwnershipVerified = true,
                OfficeProcessName = OfficeProcessIsolation.ReadProcessName(session.Office) ?? "",
                OfficeWasPreexisting = false,
                Engine = EngineName
            });

            workbooks = ExcelNativeBinding.GetProperty(session.Application, "Workbooks")
                ?? throw new ElnoRaEngineException("OF-ENGINE-004", $"{EngineName} did not return its Workbooks collection.");
            // The workbook host opens the macro workbook. An active-workbook batch adds a workbook
            // per input inside the loop. Otherwise a blank workbook receives the modules.
            workbook = workbookHost
                ? OpenWorkbook(workbooks, context.WorkbookPath, request.OpenPassword)
                : activeWorkbookBatch ? null : AddWorkbookWithModules(workbooks, context);
            if (workbookHost)
            {
                WriteCellOverrides(workbook!, context.WorkbookCellOverrides);
            }

            // An empty path list runs without a folder queue.
            if (context.InputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue && context.FolderSelectionQueuePaths.Count > 0)
            {
                folderQueue = new FolderSelectionQueueController(
                    session.Office,
                    context.FolderSelectionQueuePaths,
                    context.FolderSelectionQueue,
                    context.RuntimeDirectory,
                    request.FolderQueueEventReported);
                folderQueue.Start();
            }

            var entry = MacroInvocationNameResolver.Resolve(context.MacroEntry);
            object? macroReturn = null;
            int processed = 0, failed = 0, confirmations = 0;
            string failureCode = "", failureMessage = "";
            foreach (var input in inputs)
            {
                ThrowIfCancelled(context, cancellationToken);
                progressReported(new EngineProgress
                {
                    CurrentStep = $"Running {entry}" + (perFile ? $" ({processed + 1}/{inputs.Count})" : ""),
                    CurrentFile = input,
                    ProcessedCount = processed,
                    TotalCount = inputs.Count
                });
                if (activeWorkbookBatch)
                {
                    workbook = AddWorkbookWithModules(workbooks, context, input);
                }
                var arguments = MacroInvocationArguments.Build(context, entry, input, request.MacroPassword);
                // A new dialog controller is created for each input and disposed at the end of the
                // iteration. The plugin completion button is only chosen while a queue runs, using
                // its live snapshot.
                using var dialogs = new OfficeConfirmationDialogController(
                    session.Office,
                    session.Hwnd,
                    request.OfficeDialogEventReported,
                    input,
                    selectButton: folderQueue is { } queue
                        ? evidence => OfficeConfirmationDialogClassifier.SelectPluginCompletionButton(evidence, session.Office.ProcessId, queue.Snapshot)
                        : null,
                    uiErrorContext: (evidence, match) => DecisionContext(context, session.Office, evidence, match, input));
                dialogs.Start();
                try
                {
                    macroReturn = ExcelNativeBinding.Invoke(session.Application, "Run", arguments);
                }
                catch (Exception exception) when (exception is ExternalException or TargetInvocationException or InvalidOperationException)
                {
                    // Stopped first so its failure can be collected. The order of precedence is
                    // cancellation, then queue failure, then dialog failure, then the macro error.
                    var dialogFailure = dialogs.Stop();
                    confirmations += dialogs.ConfirmationCount;
                    if (Volatile.Read(ref cancelRequested) == 1)
                    {
                        throw new OperationCanceledException("The task was cancelled; the dedicated Office instance was stopped.", exception);
                    }
                    if (folderQueue?.StopAfterMacroFailure() is { } queueFailure)
                    {
                        throw new ElnoRaEngineException(queueFailure.Code, queueFailure.Message, exception);
                    }
                    if (dialogFailure is not null)
                    {
                        throw new ElnoRaEngineException(dialogFailure.Code, dialogFailure.Message, exception);
                    }
                    var message = $"The macro {entry} failed: {OfficeInteropErrorFormatter.Describe(exception)}";
                    // Per-file runs continue past a macro error only while the Office process can
                    // still be read. OF-ENGINE-004 marks a lost process; OF-MACRO-002 marks a
                    // single-run macro error.
                    if (!perFile || OfficeProcessIsolation.ReadProcessName(session.Office) is null)
                    {
                        throw new ElnoRaEngineException(perFile ? "OF-ENGINE-004" : "OF-MACRO-002", message, exception);
                    }
                    processed++;
                    failed++;
                    // Only the first failure is kept. For example, 3 inputs with 2 failing give
                    // processed 3, failed 2 and the first failure's message.
                    if (failureCode.Length == 0)
                    {
                        failureCode = "OF-MACRO-002";
                        failureMessage = $"{message} ({input})";
                    }
                    if (activeWorkbookBatch)
                    {
                        // A failed input's workbook is closed without removing its modules.
                        CloseWorkbook(workbook!);
                        workbook = null;
                    }
                    continue;
                }
                var afterRun = dialogs.Stop();
                confirmations += dialogs.ConfirmationCount;
                if (afterRun is not null)
                {
                    throw new ElnoRaEngineException(afterRun.Code, afterRun.Message);
                }
                if (activeWorkbookBatch)
                {
                    RemoveModules(workbook!, context);
                    CloseWorkbook(workbook!);
                    workbook = null;
                }
                processed++;
            }

            // Idle is reported when no queue ran.
            var folderQueueState = FolderQueueState.Idle;
            if (folderQueue is not null)
            {
                // Checked only after all inputs; a queue failure fails the whole run even when
                // every macro call succeeded.
                var queueResult = folderQueue.CompleteAfterMacroReturn();
                if (!queueResult.Succeeded)
                {
                    throw new ElnoRaEngineException(queueResult.Code, queueResult.Message);
                }
                folderQueueState = queueResult.Snapshot.State;
            }
            progressReported(new EngineProgress
            {
                CurrentStep = $"Closing {EngineName}",
                CurrentFile = workbookHost ? context.WorkbookPath : "",
                ProcessedCount = processed,
                TotalCount = inputs.Count
            });
            if (workbook is not null)
            {
                CloseWorkbook(workbook);
                workbook = null;
            }
            return new EngineExecutionResult
            {
                MacroReturn = macroReturn,
                OfficeProcess = session.Office,
                OfficeHwnd = session.Hwnd,
                OwnershipVerified = true,
                ProcessedCount = processed,
                FailedCount = failed,
                FailureCode = failureCode,
                FailureMessage = failureMessage,
                PopupConfirmationCount = confirmations,
                FolderQueueState = folderQueueState
            };
        }
        finally
        {
            // The queue thread is stopped before the workbook is closed and the instance is shut
            // down. The watcher is stopped just before Shutdown.
            folderQueue?.Dispose();
            if (workbook is not null)
            {
                TryCloseWithoutSaving(workbook);
            }
            ExcelNativeBinding.ReleaseCom(workbook);
            ExcelNativeBinding.ReleaseCom(workbooks);
            runFinished.Cancel();
            // Bounded wait; a watcher still inside its grace period may outlive this.
            cancelWatch.Wait(TimeSpan.FromSeconds(5));
            Shutdown(session);
        }
    }

    private EngineCheckResult CheckExcel()
    {
        var diagnosis = ExcelRegistrationRepair.Inspect();
        return new EngineCheckResult
        {
            EngineName = EngineName,
            Installed = diagnosis.ExcelInstalled,
            AutomationRegistered = diagnosis.ActiveRegistrationPointsToExcel,
            VbaLikelyAvailable = diagnosis.ExcelInstalled,
            ProgId = diagnosis.ActiveProgId,
            Version = diagnosis.ExcelVersion,
            Architecture = diagnosis.Architecture,
            Detail = !diagnosis.ExcelInstalled
                ? "Desktop Microsoft Excel was not found."
                : diagnosis.ActiveRegistrationPointsToExcel
                    ? $"Desktop Microsoft Excel found: {diagnosis.ExcelExecutable}."
                    : $"Desktop Microsoft Excel found: {diagnosis.ExcelExecutable}; its automation registration should be repaired."
        };
    }

    private OfficeSession Activate(RuntimeContext context, CancellationToken cancellationToken)
    {
        // An empty executable path means Excel is not installed.
        var executable = ExcelRegistrationRepair.Inspect().ExcelExecutable;
        if (executable.Length == 0)
        {
            throw new ElnoRaEngineException("OF-ENGINE-001", "Desktop Microsoft Excel was not found.");
        }
        var activation = ExcelNativeBinding.Launch(executable, context.RuntimeDirectory, cancellationToken);
        return new OfficeSession(activation.Application, activation.Process, activation.Hwnd, activation);
    }

    private object OpenWorkbook(object workbooks, string path, string openPassword)
    {
        try
        {
            // UpdateLinks=0, ReadOnly=false; the password is always passed so Office never prompts for it.
            return ExcelNativeBinding.Invoke(workbooks, "Open", Path.GetFullPath(path), 0, false, Type.Missing, openPassword ?? "")
                ?? throw new ElnoRaEngineException("OF-FILE-001", $"{EngineName} did not open the workbook {path}.");
        }
        catch (Exception exception) when (exception is ExternalException or TargetInvocationException)
        {
            throw new ElnoRaEngineException("OF-FILE-001", $"{EngineName} could not open the workbook {path}: {OfficeInteropErrorFormatter.Describe(exception)}", exception);
        }
    }

    /// <summary>Puts the task's VBA modules into a new blank workbook, or into the opened <paramref name="input"/>.</summary>
    private object AddWorkbookWithModules(object workbooks, RuntimeContext context, string input = "")
    {
        // An input workbook is always opened without a password.
        var workbook = (input.Length > 0 ? OpenWorkbook(workbooks, input, "") : ExcelNativeBinding.Invoke(workbooks, "Add"))
            ?? throw new ElnoRaEngineException("OF-ENGINE-004", $"{EngineName} did not create the host workbook for the VBA modules.");
        object? project = null;
        object? components = null;
        try
        {
            try
            {
                project = ExcelNativeBinding.GetProperty(workbook, "VBProject");
                components = project is null ? null : ExcelNativeBinding.GetProperty(project, "VBComponents");
            }
            catch (Exception exception) when (exception is ExternalException or TargetInvocationException)
            {
                throw new ElnoRaEngineException("OF-VBA-001", "Office refused access to the VBA project object model; enable \"Trust access to the VBA project object model\".", exception);
            }
            if (components is null)
            {
                throw new ElnoRaEngineException("OF-VBA-001", "Office returned no VBA project for the host workbook.");
            }
            foreach (var (name, source) in Modules(context))
            {
                object? component = null;
                object? code = null;
                try
                {
                    component = ExcelNativeBinding.Invoke(components, "Add", StandardModuleComponent)
                        ?? throw new ElnoRaEngineException("OF-VBA-002", "Office did not add a VBA module.");
                    ExcelNativeBinding.SetPropertyIfPresent(component, "Name", name);
                    code = ExcelNativeBinding.GetProperty(component, "CodeModule")
                        ?? throw new ElnoRaEngineException("OF-VBA-002", $"The VBA module {name} has no code module.");
                    ExcelNativeBinding.Invoke(code, "AddFromString", source);
                }
                catch (Exception exception) when (exception is ExternalException or TargetInvocationException)
                {
                    throw new ElnoRaEngineException("OF-VBA-002", $"The VBA module {name} could not be imported: {OfficeInteropErrorFormatter.Describe(exception)}", exception);
                }
                finally
                {
                    ExcelNativeBinding.ReleaseCom(code);
                    ExcelNativeBinding.ReleaseCom(component);
                }
            }
            return workbook;
        }
        catch
        {
            // On any failure the partly built workbook is closed and released; the caller never
            // receives it.
            TryCloseWithoutSaving(workbook);
            ExcelNativeBinding.ReleaseCom(workbook);
            throw;
        }
        finally
        {
            ExcelNativeBinding.ReleaseCom(components);
            ExcelNativeBinding.ReleaseCom(project);
        }
    }

    private static IEnumerable<(string Name, string Source)> Modules(RuntimeContext context) =>
        context.MacroSource == MacroSourceKind.InlineVba
            ? [("ElnoRaInline", context.InlineVbaCode)]
            : context.VbaModules.Select(module => (module.CodeName, module.SourceCode));

    private static void RemoveModules(object workbook, RuntimeContext context)
    {
        object? project = null;
        object? components = null;
        try
        {
            project = ExcelNativeBinding.GetProperty(workbook, "VBProject")!;
            components = ExcelNativeBinding.GetProperty(project, "VBComponents")!;
            foreach (var (name, _) in Modules(context))
            {
                // Looks up each module by the name given in AddWorkbookWithModules. If that name
                // did not apply, the lookup fails as OF-VBA-002.
                var component = ExcelNativeBinding.Invoke(components, "Item", name)!;
                ExcelNativeBinding.Invoke(components, "Remove", component);
                ExcelNativeBinding.ReleaseCom(component);
            }
        }
        catch (Exception exception) when (exception is ExternalException or TargetInvocationException)
        {
            throw new ElnoRaEngineException("OF-VBA-002", $"The VBA modules could not be removed from the input workbook: {OfficeInteropErrorFormatter.Describe(exception)}", exception);
        }
        finally
        {
            ExcelNativeBinding.ReleaseCom(components);
            ExcelNativeBinding.ReleaseCom(project);
        }
    }

    /// <summary>Writes each batch index into the opened workbook before the macro runs.</summary>
    private static void WriteCellOverrides(object workbook, IReadOnlyList<RuntimeWorkbookCellOverride> overrides)
    {
        foreach (var cell in overrides)
        {
            object? sheets = null;
            object? sheet = null;
            object? range = null;
            object? written;
            try
            {
                sheets = ExcelNativeBinding.GetProperty(workbook, "Worksheets")!;
                sheet = ExcelNativeBinding.GetIndexedProperty(sheets, "Item", cell.WorksheetName)!;
                range = ExcelNativeBinding.GetIndexedProperty(sheet, "Range", cell.CellAddress)!;
                ExcelNativeBinding.SetPropertyIfPresent(range, "Value", cell.Value);
                written = ExcelNativeBinding.GetProperty(range, "Value");
            }
            catch (Exception exception) when (exception is ExternalException or TargetInvocationException)
            {
                throw new ElnoRaEngineException("OF-CONFIG-001", $"The batch index cell {cell.WorksheetName}!{cell.CellAddress} cannot be written: {OfficeInteropErrorFormatter.Describe(exception)}", exception);
            }
            finally
            {
                ExcelNativeBinding.ReleaseCom(range);
                ExcelNativeBinding.ReleaseCom(sheet);
                ExcelNativeBinding.ReleaseCom(sheets);
            }
            // The value is read back and compared as invariant text. For example, 3 read back as
            // the double 3.0 formats as "3" on both sides.
            if (Convert.ToString(written, CultureInfo.InvariantCulture) != cell.Value.ToString(CultureInfo.InvariantCulture))
            {
                throw new ElnoRaEngineException("OF-CONFIG-001", $"The batch index cell {cell.WorksheetName}!{cell.CellAddress} did not take the value {cell.Value}.");
            }
        }
    }

    /// <summary>
    /// Unlike TryCloseWithoutSaving, a failed close is raised as OF-ENGINE-004. The reference is
    /// released either way.
    /// </summary>
    private void CloseWorkbook(object workbook)
    {
        try
        {
            // Saving belongs to the macro; closing never saves.
            ExcelNativeBinding.Invoke(workbook, "Close", false);
        }
        catch (Exception exception) when (exception is ExternalException or TargetInvocationException)
        {
            throw new ElnoRaEngineException("OF-ENGINE-004", $"{EngineName} could not close the workbook: {OfficeInteropErrorFormatter.Describe(exception)}", exception);
        }
        finally
        {
            ExcelNativeBinding.ReleaseCom(workbook);
        }
    }

    private static void TryCloseWithoutSaving(object workbook)
    {
        try
        {
            ExcelNativeBinding.Invoke(workbook, "Close", false);
        }
        catch (Exception exception) when (exception is ExternalException or TargetInvocationException or InvalidOperationException)
        {
            // The instance is quit and, if needed, terminated right after this.
        }
    }

    /// <summary>
    /// Quits and releases first, then terminates the process whether or not the quit worked.
    /// </summary>
    private static void Shutdown(OfficeSession session)
    {
        ExcelNativeBinding.TryQuit(session.Application);
        ExcelNativeBinding.ReleaseCom(session.Application);
        ExcelNativeBinding.Cleanup(session.Excel);
        // The instance was started and verified for this attempt only; it must not outlive it.
        WindowsUiAutomationFolderQueueAdapter.TerminateVerifiedProcess(session.Office);
    }

    /// <summary>
    /// A cancelled token terminates the instance at once. cancel.request allows
    /// GracefulCancelSeconds (negative counts as 0) for the run to finish. Only the first
    /// cancellation is acted on.
    /// </summary>
    private static void WatchCancellation(
        RuntimeContext context,
        ProcessIdentity office,
        CancellationToken cancellationToken,
        CancellationToken runFinished,
        Action markCancelled)
    {
        var cancelPath = Path.Combine(context.RuntimeDirectory, "cancel.request");
        while (!runFinished.IsCancellationRequested)
        {
            var tokenCancelled = cancellationToken.IsCancellationRequested;
            if (tokenCancelled || File.Exists(cancelPath))
            {
                markCancelled();
                // A cooperative macro may finish on its own after cancel.request; give it the graceful window.
                var grace = tokenCancelled ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Max(0, context.GracefulCancelSeconds));
                if (!runFinished.WaitHandle.WaitOne(grace))
                {
                    WindowsUiAutomationFolderQueueAdapter.TerminateVerifiedProcess(office);
                }
                return;
            }
            runFinished.WaitHandle.WaitOne(CancelPollInterval);
        }
    }

    /// <summary>
    /// The token and the cancel.request file are both checked, mirroring WatchCancellation.
    /// </summary>
    private static void ThrowIfCancelled(RuntimeContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(Path.Combine(context.RuntimeDirectory, "cancel.request")))
        {
            throw new OperationCanceledException("The task was cancelled.");
        }
    }

    /// <summary>
    /// Ownership and dedicated-instance flags are always true because this engine launched the
    /// instance. Isolation needs a non-blank current file.
    /// </summary>
    private DrareriaOfficeUiDecisionContext DecisionContext(
        RuntimeContext context,
        ProcessIdentity office,
        OfficeConfirmationDialogEvidence evidence,
        OfficeUiErrorMatch match,
        string currentFile) => new()
    {
        Match = match,
        Evidence = evidence,
        ExpectedProcessId = office.ProcessId,
        OfficeOwnershipVerified = true,
        DedicatedOfficeInstance = true,
        CurrentFile = currentFile,
        AutomaticRetryConfigured = context.RemainingAutomaticRetries > 0,
        AutomaticRecoverySafe = context.DrareriaAutomaticRecoverySafe,
        CanIsolateCurrentInput = !string.IsNullOrWhiteSpace(currentFile),
        UsesIsolatedWorkspace = context.BackupPolicy == BackupPolicy.CopyToWorkspace,
        ControlMode = context.DrareriaUiErrorControlMode,
        KillSwitchEngaged = context.DrareriaKillSwitchEngaged,
        SameEngineRecoveryEnabled = context.DrareriaSameEngineRecoveryEnabled,
        FileIsolationEnabled = context.DrareriaFileIsolationEnabled,
        MaximumActionsPerRun = context.DrareriaMaximumActionsPerRun,
        ConsecutiveFailureThreshold = context.DrareriaConsecutiveFailureThreshold,
        RecoveryActionsAlreadyConsumed = context.DrareriaRecoveryActionsAlreadyConsumed,
        ConsecutiveRecoveryFailures = context.DrareriaConsecutiveRecoveryFailures,
        RecoveryCircuitOpen = context.DrareriaRecoveryCircuitOpen,
        TaskKind = context.TaskKind,
        MacroRuntime = context.MacroRuntime,
        TaskRunId = context.TaskRunId,
        AttemptId = context.AttemptId,
        Engine = EngineName,
        ImplementationDigest = context.DrareriaImplementationDigest,
        RuleCatalogDigest = context.DrareriaRuleCatalogDigest,
        BoundSnapshotHash = context.DrareriaBoundSnapshotHash,
        ReliabilityContract = context.DrareriaReliabilityContract
    };

    private sealed record OfficeSession(object Application, ProcessIdentity Office, long Hwnd, ExcelNativeActivation Excel);
}
