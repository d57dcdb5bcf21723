using System.Runtime.InteropServices;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Engines;

/// <summary>
/// Watches the new top-level windows of one verified process while a macro or plugin runs. A dialog is
/// answered only with the button that <c>selectButton</c> proves safe from its evidence; a recognised
/// Office UI error is handed to DRARERIA, whose decision its diagnostic carries; anything else is reported
/// once and left alone.
/// </summary>
public sealed class OfficeConfirmationDialogController : IDisposable
{
    /// <summary>
    /// A dialog with the same fingerprint is pressed at most three times. Its fourth appearance
    /// fails the watch as POPUP_LOOP_DETECTED and terminates the watched process.
    /// </summary>
    private const int MaximumSameDialogConfirmations = 3;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan ClickTimeout = TimeSpan.FromSeconds(10);

    private readonly ProcessIdentity _office;
    private readonly long _officeHwnd;
    private readonly Action<OfficeDialogAutomationEvent> _report;
    private readonly string _currentFile;
    private readonly Func<OfficeConfirmationDialogEvidence, string?> _selectButton;
    private readonly bool _processExitCompletesTask;
    private readonly Func<OfficeConfirmationDialogEvidence, OfficeUiErrorMatch, DrareriaOfficeUiDecisionContext>? _uiErrorContext;
    private readonly IDrareriaOfficeUiDecisionPolicy _uiDecisions = new DefaultDrareriaOfficeUiDecisionPolicy();
    private readonly Action<ProcessIdentity> _terminateOwnedOffice;
    private readonly WindowsUiAutomationFolderQueueAdapter _adapter = new();
    /// <summary>
    /// Windows present at construction are never handled. With captureExistingWindows false the set
    /// is empty, so every window but the main one is inspected.
    /// </summary>
    private readonly HashSet<long> _baselineHandles;
    /// <summary>
    /// Unanswerable dialogs are reported once per fingerprint. Confirmations are counted
    /// separately, so answered dialogs are never deduplicated.
    /// </summary>
    private readonly HashSet<string> _reportedFingerprints = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _confirmationsByFingerprint = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly object _sync = new();
    private Thread? _thread;
    private OfficeDialogAutomationFailure? _failure;
    private int _confirmationCount;
    private bool _disposed;

    public OfficeConfirmationDialogController(
        ProcessIdentity office,
        long officeHwnd,
        Action<OfficeDialogAutomationEvent>? report = null,
        string currentFile = "",
        Func<OfficeConfirmationDialogEvidence, string?>? selectButton = null,
        bool captureExistingWindows = true,
        bool processExitCompletesTask = false,
        Func<OfficeConfirmationDialogEvidence, OfficeUiErrorMatch, DrareriaOfficeUiDecisionContext>? uiErrorContext = null,
        Action<ProcessIdentity>? terminateOwnedOffice = null)
    {
        _office = office ?? throw new ArgumentNullException(nameof(office));
        _officeHwnd = officeHwnd;
        _report = report ?? (_ => { });
        _currentFile = currentFile ?? "";
        _selectButton = selectButton ?? (evidence => OfficeConfirmationDialogClassifier.SelectConfirmationButton(evidence, office.ProcessId));
        _processExitCompletesTask = processExitCompletesTask;
        _uiErrorContext = uiErrorContext;
        _terminateOwnedOffice = terminateOwnedOffice ?? WindowsUiAutomationFolderQueueAdapter.TerminateVerifiedProcess;
        // The baseline is captured here rather than in Start, so a window opened between
        // construction and Start is treated as new.
        _baselineHandles = captureExistingWindows ? [.. _adapter.CaptureTopLevelWindowHandles(office.ProcessId)] : [];
    }

    public int ConfirmationCount => Volatile.Read(ref _confirmationCount);

    public OfficeDialogAutomationFailure? Failure
    {
        get
        {
            lock (_sync)
            {
                return _failure;
            }
        }
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _thread = new Thread(WatchLoop) { IsBackground = true, Name = $"ElnoRa-OfficeDialogs-{_office.ProcessId}" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Start waits at most five seconds for the watch thread to begin, and on timeout returns
        // without an error.
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>Stops watching and returns the failure that ended the watch, if any.</summary>
    public OfficeDialogAutomationFailure? Stop()
    {
        _stop.Cancel();
        var thread = _thread;
        // Joining from the watch thread itself, as a report callback might, would only sit out the
        // timeout. The join is bounded, so the thread may outlive Stop.
        if (thread is not null && !ReferenceEquals(thread, Thread.CurrentThread))
        {
            thread.Join(TimeSpan.FromSeconds(5));
        }
        return Failure;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Stop();
        _ready.Dispose();
        _stop.Dispose();
    }

    private void WatchLoop()
    {
        // This is signalled before the first poll, so Start does not wait on window inspection.
        _ready.Set();
        try
        {
            while (!_stop.IsCancellationRequested && Failure is null)
            {
                if (!_adapter.IsProcessAlive(_office))
                {
                    // Exit is Info only when the caller treats it as completing the task. Either
                    // way no failure is recorded.
                    Report(_processExitCompletesTask ? EventLevel.Info : EventLevel.Warn, "OFFICE_DIALOG_WATCH_TARGET_EXITED",
                        "The watched process exited; dialog handling stopped.", null);
                    return;
                }
                foreach (var handle in _adapter.CaptureTopLevelWindowHandles(_office.ProcessId))
                {
                    if (_stop.IsCancellationRequested || Failure is not null)
                    {
                        return;
                    }
                    if (handle != _officeHwnd && !_baselineHandles.Contains(handle))
                    {
                        HandleWindow(handle);
                    }
                }
                // Waiting on the cancellation handle lets Stop end the pause early instead of
                // after the full 250 ms.
                _stop.Token.WaitHandle.WaitOne(PollInterval);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ExternalException)
        {
            // Errors raised after Stop are ignored. Otherwise the first one becomes the failure,
            // and the process is left running. Other exception types are not caught here.
            if (!_stop.IsCancellationRequested)
            {
                Fail("POPUP_BUTTON_NOT_FOUND", "Office dialog handling failed: " + OfficeInteropErrorFormatter.Describe(exception), null, false);
            }
        }
    }

    private void HandleWindow(long handle)
    {
        var evidence = _adapter.InspectDialog(handle, _office.ProcessId);
        // Nothing is recorded for an invisible window, so it is inspected again on each poll.
        if (evidence is null || !evidence.IsVisible)
        {
            return;
        }
        var fingerprint = OfficeConfirmationDialogClassifier.Fingerprint(evidence);
        var button = _selectButton(evidence);
        if (button is not null)
        {
            // This count rises before the click, so the fourth sighting gives repeats 4 > 3 and
            // fails without pressing.
            var repeats = _confirmationsByFingerprint.GetValueOrDefault(fingerprint) + 1;
            _confirmationsByFingerprint[fingerprint] = repeats;
            if (repeats > MaximumSameDialogConfirmations)
            {
                Fail("POPUP_LOOP_DETECTED", $"The same dialog \"{evidence.Title}\" came back more than {MaximumSameDialogConfirmations} times.", evidence, true);
                return;
            }
            var clicked = _adapter.ClickButton(handle, _office.ProcessId, button, ClickTimeout);
            if (!clicked.Succeeded)
            {
                Fail("POPUP_BUTTON_NOT_FOUND", $"The dialog \"{evidence.Title}\" could not be confirmed: {clicked.Detail}", evidence, true);
                return;
            }
            var count = Interlocked.Increment(ref _confirmationCount);
            Report(EventLevel.Info, "OFFICE_DIALOG_CONFIRMED", $"Pressed \"{button}\" on the dialog \"{evidence.Title}\".", evidence, button, count);
            return;
        }
        // A dialog left open is seen on every poll, and only its first sighting is reported or
        // passed to the error catalog.
        if (!_reportedFingerprints.Add(fingerprint))
        {
            return;
        }
        var match = OfficeUiErrorCatalog.Match(evidence, _office.ProcessId);
        if (match is null)
        {
            Report(EventLevel.Warn, "OFFICE_DIALOG_UNRECOGNIZED",
                "A dialog appeared that cannot be answered safely; it is left open and no button is guessed.", evidence);
            return;
        }
        HandleUiError(evidence, match);
    }

    private void HandleUiError(OfficeConfirmationDialogEvidence evidence, OfficeUiErrorMatch match)
    {
        // Without a uiErrorContext callback there is no decision, so the event is reported as
        // Error, yet the attempt is not failed.
        var context = _uiErrorContext?.Invoke(evidence, match);
        var decision = context is null ? null : _uiDecisions.Decide(context);
        var diagnostic = match.ToDiagnostic(evidence, _currentFile);
        if (context is not null && decision is not null)
        {
            diagnostic = diagnostic with
            {
                Confidence = decision.Confidence,
                DrareriaDecisionId = decision.DecisionId,
                DrareriaInputDigest = decision.InputDigest,
                DrareriaPolicyVersion = decision.PolicyVersion,
                DrareriaScore = decision.Score,
                DrareriaHardGatePassed = decision.HardGatePassed,
                DrareriaStatePath = decision.StatePath,
                DrareriaReasonCodes = decision.ReasonCodes,
                DrareriaRecoveryCandidates = decision.RecoveryCandidates.Select(item => new DrareriaRecoveryCandidateDocument
                {
                    ActionId = item.ActionId,
                    Eligible = item.Eligible,
                    Automatic = item.Automatic,
                    Score = item.Score,
                    Reason = item.Reason
                }).ToArray(),
                DrareriaSelectedRecovery = decision.SelectedRecovery,
                DrareriaAllowsAutomaticRetry = decision.AllowsAutomaticRetry,
                DrareriaInput = DefaultDrareriaOfficeUiDecisionPolicy.ToInput(context),
                RecommendedState = decision.RecommendedState,
                DrareriaBaseRecommendedAction = match.RecommendedAction,
                RecommendedAction = decision.RecommendedAction,
                DrareriaControlledActionAuthorized = decision.ControlledRecovery.Allowed,
                DrareriaControlledAction = decision.ControlledRecovery.Action.ToString(),
                DrareriaControlledGateReasons = decision.ControlledRecovery.ReasonCodes
            };
        }
        // Only a decision that ends the attempt is an error; an observed one is context for the Worker.
        Report(decision is { ShouldFailAttempt: false } ? EventLevel.Warn : EventLevel.Error, "OFFICE_UI_ERROR_DETECTED",
            match.Summary, evidence, errorCode: match.ErrorCode, diagnostic: diagnostic);
        // This path does not go through Fail, so no OFFICE_DIALOG_FAILED event is raised, and ??=
        // keeps an earlier failure.
        if (decision?.ShouldFailAttempt == true)
        {
            lock (_sync)
            {
                _failure ??= new OfficeDialogAutomationFailure(match.ErrorCode, match.Summary + " " + match.RecommendedAction, diagnostic);
            }
            if (decision.ShouldRequestOwnedProcessTermination)
            {
                _terminateOwnedOffice(_office);
            }
        }
    }

    /// <summary>
    /// Only the first failure reports and may terminate the process, and later calls return
    /// silently. Reporting and termination run outside the lock.
    /// </summary>
    private void Fail(string code, string message, OfficeConfirmationDialogEvidence? evidence, bool terminateOffice)
    {
        lock (_sync)
        {
            if (_failure is not null)
            {
                return;
            }
            _failure = new OfficeDialogAutomationFailure(code, message);
        }
        Report(EventLevel.Error, "OFFICE_DIALOG_FAILED", message, evidence, errorCode: code);
        if (terminateOffice)
        {
            _terminateOwnedOffice(_office);
        }
    }

    private void Report(
        EventLevel level,
        string eventCode,
        string message,
        OfficeConfirmationDialogEvidence? evidence,
        string buttonName = "",
        int confirmationCount = 0,
        string errorCode = "",
        FailureDiagnosticDocument? diagnostic = null)
    {
        // A confirmationCount of zero means the current total is reported.
        _report(new OfficeDialogAutomationEvent
        {
            Level = level,
            EventCode = eventCode,
            Message = SecretRedactor.Redact(message),
            OfficePid = _office.ProcessId,
            WindowTitle = evidence?.Title ?? "",
            WindowClass = evidence?.ClassName ?? "",
            ButtonName = buttonName,
            Body = evidence is null ? "" : SecretRedactor.Redact(string.Join(" ", evidence.Texts)),
            AvailableButtons = evidence?.ButtonNames ?? [],
            CurrentFile = _currentFile,
            ConfirmationCount = confirmationCount == 0 ? ConfirmationCount : confirmationCount,
            ErrorCode = errorCode,
            FailureDiagnostic = diagnostic
        });
    }
}
