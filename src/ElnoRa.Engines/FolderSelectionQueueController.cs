/*
 * Drives a queue of folder paths through dialogs raised by a target process, using a state machine
 * for queue progress and an adapter for window discovery and clicks, on a dedicated STA background
 * thread. Windows that already exist at construction are recorded as a baseline, so only windows
 * that appear later are inspected and classified. The handlers answer a folder dialog with the
 * current path, a continue prompt with the Yes or No the state machine requires, and a plugin save
 * window with the configured output path. Start must run first; CompleteAfterMacroReturn or
 * StopAfterMacroFailure then stop the thread before reading the outcome. The first failure,
 * recorded under a lock, wins and may terminate the process.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Engines;

public sealed partial class FolderSelectionQueueController : IDisposable
{
    /// <summary>
    /// Target process; every window enumeration, inspection and action is scoped to its process id,
    /// and Fail may terminate it.
    /// </summary>
    private readonly ProcessIdentity _office;
    private readonly FolderSelectionQueueDefinition _settings;
    private readonly FolderQueueStateMachine _machine;
    private readonly IFolderQueueAutomationAdapter _adapter;
    private readonly Action<FolderQueueAutomationEvent> _report;
    private readonly Action<ProcessIdentity> _terminateOwnedOffice;
    private readonly bool _processExitCompletesTask;
    private readonly string _pluginOutputPath;
    private readonly string _cancelPath;
    /// <summary>
    /// Handles present when the controller was built; InspectNewWindows skips them. Empty when
    /// captureExistingWindows is false, so every window of the process is then inspected.
    /// </summary>
    private readonly HashSet<long> _baselineHandles;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Start waits on this for up to five seconds after launching the thread.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// Guards _failure so the automation thread and callers see one consistent first failure.
    /// </summary>
    private readonly object _lifecycleSync = new();
    private Thread? _thread;
    /// <summary>
    /// Set on Start and after a Yes to now plus the folder-dialog timeout, and after a selection or
    /// plugin save submission to now plus the continue-prompt timeout.
    /// </summary>
    private DateTimeOffset _stateDeadline;
    /// <summary>
    /// Holds the default value until the first selection, so UtcNow minus it far exceeds any
    /// timeout and withinWindow starts out false.
    /// </summary>
    private DateTimeOffset _lastFolderSelectedAt;
    private FolderQueueAutomationResult? _failure;
    private FolderQueueWindowEvidence? _lastObserved;
    private bool _disposed;
    /// <summary>
    /// Permits one plugin save submission per run; a second detected save window fails the queue.
    /// </summary>
    private bool _pluginSaveSubmitted;

    public FolderSelectionQueueController(
        ProcessIdentity office,
        IReadOnlyList<string> paths,
        FolderSelectionQueueDefinition settings,
        string runtimeDirectory,
        Action<FolderQueueAutomationEvent>? report = null,
        IFolderQueueAutomationAdapter? adapter = null,
        Action<ProcessIdentity>? terminateOwnedOffice = null,
        bool captureExistingWindows = true,
        bool processExitCompletesTask = false,
        string pluginOutputPath = "")
    {
        _office = office;
        _settings = settings;
        _machine = new FolderQueueStateMachine(paths);
        _adapter = adapter ?? new WindowsUiAutomationFolderQueueAdapter();
        _report = report ?? (_ => { });
        _terminateOwnedOffice = terminateOwnedOffice ?? WindowsUiAutomationFolderQueueAdapter.TerminateVerifiedProcess;
        _processExitCompletesTask = processExitCompletesTask;
        _pluginOutputPath = pluginOutputPath;
        _cancelPath = Path.Combine(runtimeDirectory, "cancel.request");
        // The capture happens here, not in Start, so windows opened between construction and Start
        // count as new.
        _baselineHandles = captureExistingWindows ? [.. _adapter.CaptureTopLevelWindowHandles(office.ProcessId)] : [];
    }

    /// <summary>
    /// Null until Fail records a failure; read under the same lock Fail writes under.
    /// </summary>
    public FolderQueueAutomationResult? Failure
    {
        get
        {
            lock (_lifecycleSync)
            {
                return _failure;
            }
        }
    }

    public FolderQueueSnapshot Snapshot => _machine.Snapshot();

    public void Start()
    {
        ThrowIfDisposed();
        var snapshot = _machine.Start();
        // The first expected window is a folder dialog, so the deadline uses the folder-dialog
        // timeout.
        _stateDeadline = DateTimeOffset.UtcNow.AddSeconds(_settings.FolderDialogTimeoutSeconds);
        Report(EventLevel.Info, "FOLDER_QUEUE_STARTED", $"The folder selection queue started with {snapshot.RemainingCount} folders.", snapshot);
        _thread = new Thread(AutomationLoop) { IsBackground = true, Name = $"ElnoRa-FolderQueue-{_office.ProcessId}" };
        // SetApartmentState only works before the thread starts, so it precedes Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // A timeout does not throw; it records OF-FOLDER-003 and terminates the process, and Start
        // returns normally.
        if (!_ready.Wait(TimeSpan.FromSeconds(5)))
        {
            Fail("OF-FOLDER-003", "The folder queue UI Automation thread failed to start.", null, true);
        }
    }

    public FolderQueueAutomationResult CompleteAfterMacroReturn()
    {
        // The thread is stopped first so no handler can still be changing the state machine while
        // the outcome is read.
        StopThread();
        var failure = Failure;
        if (failure is not null)
        {
            return failure;
        }
        var snapshot = _machine.Snapshot();
        // Covers a target that exits instead of showing the final prompt: with zero remaining and
        // the process gone, a No is committed on its behalf so CompleteMacro can finish.
        if (_processExitCompletesTask && snapshot.State == FolderQueueState.WaitingForContinuePrompt && snapshot.RemainingCount == 0 && !_adapter.IsProcessAlive(_office))
        {
            var promptNotShown = _machine.CommitContinue(FolderQueueContinueDecision.No);
            Report(
                EventLevel.Info,
                "FOLDER_QUEUE_TARGET_EXITED_AFTER_LAST_SELECTION",
                "The target process exited after the last folder was selected; the queue is complete, and final success or failure is determined by the plugin exit code.",
                promptNotShown);
        }
        // An InvalidOperationException from CompleteMacro is reported as an early end; the process
        // is not terminated because the task has already returned.
        try
        {
            var complete = _machine.CompleteMacro();
            Report(EventLevel.Info, "FOLDER_QUEUE_COMPLETED", "The target task finished running and the folder selection queue is complete.", complete);
            return new FolderQueueAutomationResult(true, "SUCCESS", "", complete);
        }
        catch (InvalidOperationException exception)
        {
            return Fail("OF-FOLDER-005", "The target task ended early or did not complete the folder selection flow: " + OfficeInteropErrorFormatter.Describe(exception), _lastObserved, false);
        }
    }

    /// <summary>
    /// Returns null when no failure was recorded before the stop.
    /// </summary>
    public FolderQueueAutomationResult? StopAfterMacroFailure()
    {
        StopThread();
        return Failure;
    }

    /// <summary>
    /// The _disposed flag makes repeated calls no-ops; the thread is stopped before the handles it
    /// may use are disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        StopThread();
        _ready.Dispose();
        _stop.Dispose();
    }

    private IReadOnlyList<FolderQueueWindowEvidence> InspectNewWindows()
    {
        var windows = new List<FolderQueueWindowEvidence>();
        foreach (var handle in _adapter.CaptureTopLevelWindowHandles(_office.ProcessId))
        {
            if (_baselineHandles.Contains(handle))
            {
                continue;
            }
            // pidBelongsToOffice is true because the handles were enumerated for this process id.
            // _lastObserved keeps the latest inspected window as evidence for an OF-FOLDER-005
            // failure.
            var window = _adapter.InspectWindow(handle, _office.ProcessId, pidBelongsToOffice: true);
            if (window is not null)
            {
                _lastObserved = window;
                windows.Add(window);
            }
        }
        return windows;
    }

    /// <summary>
    /// Returns true when a folder dialog was handled, whether it succeeded or failed, and false
    /// when no window qualifies.
    /// </summary>
    private bool TryHandleFolderDialog(FolderQueueSnapshot snapshot, IReadOnlyList<FolderQueueWindowEvidence> windows)
    {
        var dialog = windows.FirstOrDefault(window => FolderQueueWindowClassifier.IsFolderDialog(window, _office.ProcessId, snapshot.State));
        if (dialog is null)
        {
            return false;
        }
        Report(EventLevel.Info, "FOLDER_DIALOG_DETECTED", "A folder selection window was detected.", snapshot, dialog);
        _machine.BeginSelection(snapshot.CurrentPath!);
        var result = new FolderQueueAutomationActionResult(false, "not yet executed", "", "");
        // With SelectionRetryCount 2, attempts is 3, and each attempt gets the full
        // ActionTimeoutSeconds.
        var attempts = _settings.SelectionRetryCount + 1;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            result = _adapter.SelectFolder(
                dialog.Handle,
                _office.ProcessId,
                snapshot.CurrentPath!,
                TimeSpan.FromSeconds(_settings.ActionTimeoutSeconds));
            if (result.Succeeded)
            {
                var selected = _machine.CommitSelection(snapshot.CurrentPath!);
                _lastFolderSelectedAt = DateTimeOffset.UtcNow;
                // After a selection the next expected window is the continue prompt, so its
                // timeout starts here.
                _stateDeadline = _lastFolderSelectedAt.AddSeconds(_settings.ContinuePromptTimeoutSeconds);
                Report(EventLevel.Info, "FOLDER_SELECTED", "Selected: " + snapshot.CurrentPath, selected, dialog, attempt);
                return true;
            }
            Report(EventLevel.Warn, "FOLDER_SELECTION_RETRY", "Folder selection failed, preparing to retry: " + result.Detail, _machine.Snapshot(), dialog, attempt, "OF-FOLDER-003", result.Detail);
        }
        // Still returns true, so the caller treats the dialog as consumed after failing.
        Fail("OF-FOLDER-003", $"Folder selection still failed after {attempts} attempts: {snapshot.CurrentPath}; {result.Detail}", dialog, true, attempts);
        return true;
    }

    /// <summary>
    /// Checks the plugin save window first, then an unprovable Yes/No prompt, then the continue
    /// prompt; the first match decides the outcome.
    /// </summary>
    private bool TryHandleContinuePrompt(FolderQueueSnapshot snapshot, IReadOnlyList<FolderQueueWindowEvidence> windows)
    {
        var pluginSave = windows.FirstOrDefault(window => FolderQueueWindowClassifier.IsPluginSaveDialog(window, _office.ProcessId, snapshot.State));
        if (pluginSave is not null)
        {
            // Fails when no output path is configured or a path was already submitted in this run.
            if (_pluginSaveSubmitted || string.IsNullOrWhiteSpace(_pluginOutputPath))
            {
                Fail(
                    "OF-FOLDER-007",
                    "A plugin PDF save window was detected, but there is no automatic output path that can be used safely, or the save window appeared more than once in the same run.",
                    pluginSave,
                    true);
                return true;
            }

            Report(EventLevel.Info, "PLUGIN_SAVE_DIALOG_DETECTED", "Detected the current plugin's PDF save window.", snapshot, pluginSave);
            var submitted = _adapter.SavePluginOutput(
                pluginSave.Handle,
                _office.ProcessId,
                _pluginOutputPath,
                TimeSpan.FromSeconds(_settings.ActionTimeoutSeconds));
            if (!submitted.Succeeded)
            {
                Fail("OF-FOLDER-007", "Failed to submit the plugin PDF output path automatically: " + submitted.Detail, pluginSave, true);
                return true;
            }
            _pluginSaveSubmitted = true;
            // The continue prompt is still expected after the save, so its deadline restarts.
            _stateDeadline = DateTimeOffset.UtcNow.AddSeconds(_settings.ContinuePromptTimeoutSeconds);
            Report(EventLevel.Info, "PLUGIN_OUTPUT_PATH_SUBMITTED", "Automatically submitted the plugin PDF output path: " + _pluginOutputPath, snapshot, pluginSave);
            return true;
        }

        // Example: with a 30-second timeout, a selection 10 seconds ago gives true and one 40
        // seconds ago gives false.
        var withinWindow = DateTimeOffset.UtcNow - _lastFolderSelectedAt <= TimeSpan.FromSeconds(_settings.ContinuePromptTimeoutSeconds);
        // Checked before the continue prompt, so an ambiguous Yes/No window fails the run rather
        // than being clicked.
        var dangerous = windows.FirstOrDefault(window => FolderQueueWindowClassifier.IsDangerousYesNoPrompt(window, _office.ProcessId, snapshot.State));
        if (dangerous is not null)
        {
            Fail("OF-FOLDER-005", "Detected a Yes/No window that cannot be proven to be the \"continue selecting folders\" prompt; the click was refused.", dangerous, true);
            return true;
        }

        var prompt = windows.FirstOrDefault(window => FolderQueueWindowClassifier.IsContinuePrompt(window, _office.ProcessId, snapshot.State, withinWindow));
        if (prompt is null)
        {
            return false;
        }
        Report(EventLevel.Info, "FOLDER_CONTINUE_PROMPT_DETECTED", "Detected the continue-selecting-folders prompt.", snapshot, prompt);
        var decision = _machine.RequiredContinueDecision();
        // The decision is committed before clicking; if the click fails, Fail moves the machine to
        // its failed state.
        var committed = _machine.CommitContinue(decision);
        var clicked = _adapter.ClickContinue(prompt.Handle, _office.ProcessId, decision, TimeSpan.FromSeconds(_settings.ActionTimeoutSeconds));
        if (!clicked.Succeeded)
        {
            Fail("OF-FOLDER-005", $"Failed to click \"{(decision == FolderQueueContinueDecision.Yes ? "Yes" : "No")}\": {clicked.Detail}", prompt, true);
            return true;
        }
        if (decision == FolderQueueContinueDecision.Yes)
        {
            // A Yes means another folder dialog should follow, so the folder-dialog deadline
            // restarts.
            _stateDeadline = DateTimeOffset.UtcNow.AddSeconds(_settings.FolderDialogTimeoutSeconds);
            Report(
                EventLevel.Info,
                "FOLDER_CONTINUE_YES",
                $"{committed.RemainingCount} folders remain in the queue; clicked \"Yes\".",
                committed,
                prompt);
        }
        else
        {
            Report(EventLevel.Info, "FOLDER_CONTINUE_NO", "The folder queue is empty; clicked \"No\".", committed, prompt);
            Report(EventLevel.Info, "FOLDER_QUEUE_WAITING_MACRO", "Entered the wait-for-target-task-completion state.", committed);
        }
        return true;
    }

    /// <summary>
    /// Only the first call records, reports and possibly terminates; later calls return that same
    /// result unchanged. Termination runs inside the lock.
    /// </summary>
    private FolderQueueAutomationResult Fail(string code, string message, FolderQueueWindowEvidence? window, bool terminateOffice, int retryAttempt = 0)
    {
        lock (_lifecycleSync)
        {
            if (_failure is not null)
            {
                return _failure;
            }
            var state = _machine.Fail(message);
            _failure = new FolderQueueAutomationResult(false, code, message, state);
            Report(EventLevel.Error, "FOLDER_QUEUE_FAILED", message, state, window, retryAttempt, code, message);
            if (terminateOffice)
            {
                _terminateOwnedOffice(_office);
            }
            return _failure;
        }
    }

    /// <summary>
    /// Turns a snapshot into an event for the callback; title and class are empty when no window is
    /// given.
    /// </summary>
    private void Report(EventLevel level, string eventCode, string message, FolderQueueSnapshot snapshot, FolderQueueWindowEvidence? window = null, int retryAttempt = 0, string errorCode = "", string errorReason = "")
    {
        _report(new FolderQueueAutomationEvent
        {
            Level = level,
            EventCode = eventCode,
            Message = message,
            State = snapshot.State,
            OfficePid = _office.ProcessId,
            CurrentPath = snapshot.CurrentPath!,
            RemainingCount = snapshot.RemainingCount,
            SelectedCount = snapshot.SelectedCount,
            WindowTitle = window?.Title ?? "",
            WindowClass = window?.ClassName ?? "",
            RetryAttempt = retryAttempt,
            ErrorCode = errorCode,
            ErrorReason = errorReason
        });
    }

    private void StopThread()
    {
        // Cancellation is signalled before joining so the loop can notice it and exit.
        _stop.Cancel();
        var thread = _thread;
        // Skips the join when called on the automation thread itself, which would otherwise block
        // on its own exit.
        if (thread is not null && !ReferenceEquals(thread, Thread.CurrentThread))
        {
            thread.Join(TimeSpan.FromSeconds(5));
        }
    }

    private void ThrowIfDisposed()
    {
        // Throws ObjectDisposedException once Dispose has run.
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private bool IsAwaitedFolderDialog(FolderQueueWindowEvidence window)
    {
        // Classifies as if the queue were waiting for a folder dialog, whatever the machine's
        // current state.
        return FolderQueueWindowClassifier.IsFolderDialog(window, _office.ProcessId, FolderQueueState.WaitingForFolderDialog);
    }
}
