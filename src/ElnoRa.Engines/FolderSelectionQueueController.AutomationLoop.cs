using System.Runtime.InteropServices;
using ElnoRa.Core;

namespace ElnoRa.Engines;

public sealed partial class FolderSelectionQueueController
{
    // Runs on the STA thread started by Start(): answers the folder dialogs and continue prompts of the
    // owned process one state at a time until the queue is stopped, fails or the target exits.
    private void AutomationLoop()
    {
        // Signals Start() that this thread is running. If Start() does not see the signal within 5
        // seconds, it fails the queue and terminates the process.
        _ready.Set();
        // The poll interval is floored at 50 ms. For example, a setting of 10 polls every 50 ms.
        var poll = TimeSpan.FromMilliseconds(Math.Max(50, _settings.PollIntervalMilliseconds));
        try
        {
            while (!_stop.IsCancellationRequested && Failure is null)
            {
                var snapshot = _machine.Snapshot();
                // A cancel.request file ends the loop without recording a failure. Shutting down
                // the instance is left to the engine's cancellation watcher.
                if (snapshot.State is FolderQueueState.Completed or FolderQueueState.Failed || File.Exists(_cancelPath))
                {
                    return;
                }
                if (!_adapter.IsProcessAlive(_office))
                {
                    // When process exit completes the task, exiting is not a failure here.
                    // CompleteAfterMacroReturn decides the outcome afterwards.
                    if (!_processExitCompletesTask)
                    {
                        Fail("OF-FOLDER-006", "The target process exited before the folder selection queue was complete.", _lastObserved, false);
                    }
                    return;
                }

                var windows = InspectNewWindows();
                switch (snapshot.State)
                {
                    case FolderQueueState.WaitingForFolderDialog:
                        // The deadline is only checked on polls where nothing was handled.
                        // Successful handlers move _stateDeadline forward.
                        if (!TryHandleFolderDialog(snapshot, windows) && DateTimeOffset.UtcNow > _stateDeadline)
                        {
                            Fail("OF-FOLDER-002", $"No folder selection window appeared within {_settings.FolderDialogTimeoutSeconds} seconds: {snapshot.CurrentPath}", _lastObserved, true);
                        }
                        break;
                    case FolderQueueState.WaitingForContinuePrompt:
                        if (!TryHandleContinuePrompt(snapshot, windows) && DateTimeOffset.UtcNow > _stateDeadline)
                        {
                            Fail("OF-FOLDER-004", $"No continue-selecting-folders prompt appeared within {_settings.ContinuePromptTimeoutSeconds} seconds.", _lastObserved, true);
                        }
                        break;
                    case FolderQueueState.WaitingForMacroCompletion:
                        // This state has no deadline; any window that would pass as an awaited
                        // folder dialog now fails the queue.
                        var unexpected = windows.FirstOrDefault(IsAwaitedFolderDialog);
                        if (unexpected is not null)
                        {
                            Fail("OF-FOLDER-005", "Another folder selection window appeared after the queue was exhausted.", unexpected, true);
                        }
                        break;
                }
                // Waits on the cancellation handle, so StopThread wakes the loop at once instead
                // of after a full poll.
                _stop.Token.WaitHandle.WaitOne(poll);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ExternalException)
        {
            // Interop errors raised while being stopped are expected and not recorded as a
            // failure.
            if (!_stop.IsCancellationRequested)
            {
                Fail("OF-FOLDER-003", "The folder queue automation failed: " + OfficeInteropErrorFormatter.Describe(exception), _lastObserved, true);
            }
        }
    }
}
