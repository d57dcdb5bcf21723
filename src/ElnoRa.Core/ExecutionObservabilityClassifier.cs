/*
 * Describes how closely a running task can be observed, so callers know whether heartbeats and
 * per-item progress are available. The macro overload checks its settings in a fixed order and
 * returns the first profile that applies. The task overload handles EXE plugins itself and passes
 * every other task kind to the macro overload with the task's own settings.
 */
namespace ElnoRa.Core;

public sealed record ExecutionObservabilityProfile(
    ExecutionObservabilityLevel Level,
    string DisplayName,
    string Detail,
    bool SupportsActiveHeartbeat,
    bool SupportsItemProgress);

public static class ExecutionObservabilityClassifier
{
    /// <summary>
    /// Because of the default folder handling, callers that omit it get the watchdog-only profile
    /// unless the macro uses the protocol or per-file iteration.
    /// </summary>
    public static ExecutionObservabilityProfile For(
        MacroInvocationMode invocationMode,
        InputIterationMode iterationMode,
        InputPathHandlingMode inputPathHandlingMode = InputPathHandlingMode.ExpandFoldersIntoFiles)
    {
        // This is checked first, so a protocol macro is Cooperative even with per-file iteration
        // or a folder queue.
        if (invocationMode == MacroInvocationMode.ElnoRaProtocol)
        {
            return new ExecutionObservabilityProfile(
                ExecutionObservabilityLevel.Cooperative,
                "Standard protocol (precise heartbeat)",
                "The macro can actively report heartbeats, progress and cancellation points; the inactivity timeout can precisely identify a business stall.",
                true,
                true);
        }

        // This wins over the folder queue: per-file iteration combined with a folder queue still
        // yields the per-file profile.
        if (iterationMode == InputIterationMode.ForEachMatchedFile)
        {
            return new ExecutionObservabilityProfile(
                ExecutionObservabilityLevel.ItemBoundary,
                "Per-file boundary progress",
                "Internal progress cannot be observed while each macro call is blocking; it is only updated at file start/completion boundaries, and is still protected by the maximum runtime.",
                false,
                true);
        }

        if (inputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue)
        {
            return new ExecutionObservabilityProfile(
                ExecutionObservabilityLevel.ItemBoundary,
                "Folder selection queue progress",
                "Every folder selection and continue prompt boundary can be recorded; after clicking No the internal processing of the macro is still protected by the external watchdog.",
                false,
                true);
        }

        // This is the only profile that reports neither heartbeats nor item progress.
        return new ExecutionObservabilityProfile(
            ExecutionObservabilityLevel.ExternalWatchdogOnly,
            "External watchdog",
            "Zero-argument or plain legacy macros cannot report during the call; the decision can only be based on the external inactivity timeout and the maximum runtime.",
            false,
            false);
    }

    public static ExecutionObservabilityProfile For(TaskDefinition task)
    {
        // Executable plugins ignore the macro settings entirely and always get the Cooperative
        // profile.
        return task.TaskKind == AutomationTaskKind.ExecutablePlugin
            ? new ExecutionObservabilityProfile(
                ExecutionObservabilityLevel.Cooperative,
                "EXE plugin JSON Lines",
                "ElnoRa collects stdout/stderr asynchronously; standard JSON Lines can report progress in real time, and plain text is kept as well.",
                true,
                true)
            : For(task.MacroInvocationMode, task.InputIterationMode, task.InputPathHandlingMode);
    }
}
