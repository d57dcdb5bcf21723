/*
 * Steps a queue of folder paths through a fixed cycle of states: start, wait for a folder dialog,
 * select, then wait for a continue prompt that either loops back for the next folder or waits for
 * the macro to finish and completes. Every public method takes one lock, checks the expected state
 * with Require, advances it and returns a snapshot built inside that lock. Calls that arrive in
 * the wrong order or with the wrong path throw instead of moving the state. A path leaves the
 * queue only on CommitSelection, so the head of the queue is always the folder being handled.
 */
namespace ElnoRa.Core;

public sealed record FolderQueueSnapshot
{
    public FolderQueueState State { get; init; }
    public string CurrentPath { get; init; } = "";
    public int RemainingCount { get; init; }
    public int SelectedCount { get; init; }
    public string Error { get; init; } = "";
}

public sealed class FolderQueueStateMachine
{
    private readonly Queue<string> _paths;
    /// <summary>
    /// Fixed at construction so that SelectedCount can be derived: with 3 paths and one committed,
    /// RemainingCount is 2 and SelectedCount is 1.
    /// </summary>
    private readonly int _totalCount;
    private readonly object _sync = new();
    private FolderQueueState _state;
    private string _error = "";

    public FolderQueueStateMachine(IEnumerable<string> paths)
    {
        _paths = new Queue<string>(paths);
        _totalCount = _paths.Count;
    }

    public FolderQueueSnapshot Snapshot()
    {
        lock (_sync) return SnapshotUnsafe();
    }

    public FolderQueueSnapshot Start()
    {
        lock (_sync)
        {
            Require(FolderQueueState.Idle);
            if (_paths.Count == 0)
                throw new InvalidOperationException(
                    "The folder selection queue must not be empty.");
            _state = FolderQueueState.WaitingForFolderDialog;
            return SnapshotUnsafe();
        }
    }

    public FolderQueueSnapshot BeginSelection(string path)
    {
        lock (_sync)
        {
            Require(FolderQueueState.WaitingForFolderDialog);
            // Peek cannot hit an empty queue here: Start refuses an empty queue, and
            // CommitContinue only returns to this state while paths remain. The match is ordinal
            // and ignores case.
            if (!_paths.Peek().Equals(path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The selected path does not match the path at the head of the queue.");
            _state = FolderQueueState.SelectingFolder;
            return SnapshotUnsafe();
        }
    }

    public FolderQueueSnapshot CommitSelection(string path)
    {
        lock (_sync)
        {
            Require(FolderQueueState.SelectingFolder);
            if (!_paths.Peek().Equals(path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "A folder that is not at the head of the queue must not be committed.");
            // The path is removed only now, so a selection that fails before this point leaves it
            // at the head.
            _paths.Dequeue();
            _state = FolderQueueState.WaitingForContinuePrompt;
            return SnapshotUnsafe();
        }
    }

    public FolderQueueContinueDecision RequiredContinueDecision()
    {
        lock (_sync)
        {
            Require(FolderQueueState.WaitingForContinuePrompt);
            // Yes while paths remain and No once the last one is committed; CommitContinue applies
            // the same rule and rejects any other answer.
            return _paths.Count > 0
                ? FolderQueueContinueDecision.Yes
                : FolderQueueContinueDecision.No;
        }
    }

    public FolderQueueSnapshot CommitContinue(
        FolderQueueContinueDecision decision)
    {
        lock (_sync)
        {
            Require(FolderQueueState.WaitingForContinuePrompt);
            var required = _paths.Count > 0
                ? FolderQueueContinueDecision.Yes
                : FolderQueueContinueDecision.No;

            if (decision != required)
                throw new InvalidOperationException(
                    "The continue selection decision does not match the remaining queue.");

            _state = decision == FolderQueueContinueDecision.Yes
                ? FolderQueueState.WaitingForFolderDialog
                : FolderQueueState.WaitingForMacroCompletion;
            return SnapshotUnsafe();
        }
    }

    public FolderQueueSnapshot CompleteMacro()
    {
        lock (_sync)
        {
            Require(FolderQueueState.WaitingForMacroCompletion);
            if (_paths.Count != 0)
                throw new InvalidOperationException(
                    "The folder queue still has remaining paths when the macro ended.");
            _state = FolderQueueState.Completed;
            return SnapshotUnsafe();
        }
    }

    /// <summary>
    /// Skips Require, so it works from any state and overwrites an earlier error; every transition
    /// method then throws because no Require expects Failed.
    /// </summary>
    public FolderQueueSnapshot Fail(string error)
    {
        lock (_sync)
        {
            _error = error;
            _state = FolderQueueState.Failed;
            return SnapshotUnsafe();
        }
    }

    /// <summary>
    /// Must be called with _sync held; CurrentPath is empty once the queue is drained.
    /// </summary>
    private FolderQueueSnapshot SnapshotUnsafe() => new()
    {
        State = _state,
        CurrentPath = _paths.Count == 0 ? "" : _paths.Peek(),
        RemainingCount = _paths.Count,
        SelectedCount = _totalCount - _paths.Count,
        Error = _error
    };

    private void Require(FolderQueueState expected)
    {
        if (_state != expected)
            throw new InvalidOperationException(
                "The folder queue state is invalid: " +
                $"expected {expected}, actual {_state}.");
    }
}
