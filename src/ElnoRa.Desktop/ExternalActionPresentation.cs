/*
 * Turns persisted external-action records and their attempt records into display text. Summarize
 * yields a one-line status for a list of actions. Build produces a view model with a summary,
 * guidance, visual state, per-action rows and a technical-details block. Rows and details both
 * follow InvocationIndex order. Both take each action's latest attempt from a lookup keyed by
 * ActionId. Free-text results and the details block are passed through SecretRedactor.Redact
 * before they are shown.
 */
namespace ElnoRa.Desktop;

using ElnoRa.Core;

using System.Text;

/// <summary>
/// Converts persisted external-action records into display-only state and
/// page-owned text.
/// </summary>
public static class ExternalActionPresentation {
    /// <summary>
    /// The checks run in priority order, so one OutcomeUnknown action outweighs everything else.
    /// With three actions where one succeeded and one failed, the result is "× failed", not a
    /// partial count. With two succeeded and one Prepared, the result is "◐ completed 2/3".
    /// </summary>
    public static string Summarize(IReadOnlyList<ExternalActionRecord> actions) {
        ArgumentNullException.ThrowIfNull(actions);
        if (actions.Count == 0) {
            return "—";
        }

        // The success count is taken first because both the executing text and the completed text
        // report it.
        var succeeded = actions.Count(item => item.Status == ExternalActionExecutionStatus.Succeeded);

        if (actions.Any(item => item.Status == ExternalActionExecutionStatus.OutcomeUnknown)) {
            return "! result pending confirmation";
        }

        if (actions.Any(item =>
            item.Status is ExternalActionExecutionStatus.Launching or ExternalActionExecutionStatus.Executing)) {
            return $"● executing {succeeded}/{actions.Count}";
        }

        if (succeeded == actions.Count) {
            return $"✓ completed {succeeded}/{actions.Count}";
        }

        if (actions.Any(item => item.Status == ExternalActionExecutionStatus.Failed)) {
            return "× failed";
        }

        return succeeded > 0
            ? $"◐ completed {succeeded}/{actions.Count}"
            : "○ not started";
    }

    /// <summary>
    /// An empty action list returns a default view model before any grouping is done. Unlike
    /// Summarize, the outcome here also depends on whether automatic retry is allowed.
    /// </summary>
    public static ExternalActionViewModel Build(
        int attemptNumber,
        IReadOnlyList<ExternalActionRecord> actions,
        IReadOnlyList<ExternalActionAttemptRecord> attempts,
        AutomaticRetryDecision automaticRetry) {
        ArgumentNullException.ThrowIfNull(actions);
        ArgumentNullException.ThrowIfNull(attempts);
        ArgumentNullException.ThrowIfNull(automaticRetry);

        if (actions.Count == 0) {
            return new ExternalActionViewModel();
        }

        // When an action has several attempts, Last keeps the one that comes latest in the order
        // of the attempts list. Keys are compared ordinally, so ActionIds that differ only in case
        // stay separate.
        var attemptsByAction = attempts
            .GroupBy(item => item.ActionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);

        var rows = actions
            .OrderBy(item => item.InvocationIndex)
            .Select(action => CreateRow(
                action,
                attemptsByAction.GetValueOrDefault(action.ActionId),
                attemptNumber))
            .ToArray();

        // These flags read each action's own Status, while rows prefer the status of the latest
        // attempt. A row can therefore show a different status from the summary.
        var hasPending = actions.Any(item =>
            item.Status == ExternalActionExecutionStatus.OutcomeUnknown);
        // Manual review is needed only when an outcome is unknown and the retry decision forbids
        // automatic recovery.
        var requiresManual = hasPending && !automaticRetry.Allowed;
        var hasExecuting = actions.Any(item =>
            item.Status is ExternalActionExecutionStatus.Launching or ExternalActionExecutionStatus.Executing);

        var hasFailed = actions.Any(item => item.Status == ExternalActionExecutionStatus.Failed);
        var allSucceeded = actions.All(item => item.Status == ExternalActionExecutionStatus.Succeeded);
        // The summary, guidance and visual-state chains share one branch order. Any branch added
        // or reordered in one chain must be changed in all three, or the text and state will
        // disagree.
        var summary = requiresManual
            ? "! the external result cannot be confirmed automatically"
            : hasPending
                ? "◐ the external result is uncertain but safe for automatic recovery"
                : hasExecuting
                    ? "● external action executing"
                    : allSucceeded
                        ? $"✓ external actions completed {actions.Count}/{actions.Count}"
                        : hasFailed && !automaticRetry.Allowed
                            ? "× external action failed"
                            : hasFailed && automaticRetry.Allowed
                                ? "◐ external action failed but meets the conditions for safe automatic recovery"
                                : "○ external action not started yet";

        var guidance = requiresManual
            ? "This action may already have taken effect in the external system, and there is no sufficient idempotency proof. The system paused safely; this is the only step that needs manual intervention."
            : hasPending
                ? "No manual verification needed: the system reuses the same idempotency key and follows the retry policy configured for the task."
                : hasExecuting
                    ? "No manual action needed: the Agent is monitoring the execution process and the atomic receipt."
                    : allSucceeded
                        ? "The success receipts are complete; the task can continue with unattended submission."
                        : hasFailed && !automaticRetry.Allowed
                            ? "The failure is confirmed; there is no uncertainty about duplicate effects; the task failure policy handles what follows."
                            : hasFailed && automaticRetry.Allowed
                                ? "No manual action needed: the scheduler follows the retry policy configured for the task."
                                : "No manual action needed: the action is still inside the safe launch boundary, waiting for the scheduler.";

        // An uncertain outcome that can still be retried, and a failure that can still be retried,
        // both show as Active rather than Warning or Error.
        var visualState = requiresManual
            ? ExternalActionVisualState.Warning
            : hasPending
                ? ExternalActionVisualState.Active
                : hasExecuting
                    ? ExternalActionVisualState.Active
                    : allSucceeded
                        ? ExternalActionVisualState.Success
                        : hasFailed && !automaticRetry.Allowed
                            ? ExternalActionVisualState.Error
                            : hasFailed && automaticRetry.Allowed
                                ? ExternalActionVisualState.Active
                                : ExternalActionVisualState.Idle;

        return new ExternalActionViewModel {
            Summary = summary,
            Guidance = guidance,
            VisualState = visualState,
            RequiresHumanReview = requiresManual,
            Rows = rows,
            TechnicalDetails = BuildTechnicalDetails(actions, attemptsByAction)
        };
    }

    /// <summary>
    /// The row status comes from the attempt when one exists and from the action otherwise.
    /// </summary>
    private static ExternalActionViewRow CreateRow(
        ExternalActionRecord action,
        ExternalActionAttemptRecord? attempt,
        int attemptNumber) {
        var status = attempt?.Status ?? action.Status;
        // The candidates are, in order, the prefixed external reference, the message and the code.
        // The trailing "—" makes sure FirstNonEmpty always finds a value, so First never throws.
        var raw = FirstNonEmpty(
            Prefix("External reference", attempt?.ExternalReference),
            attempt?.ResultMessage,
            attempt?.ResultCode,
            "—");

        return new ExternalActionViewRow {
            Action = string.IsNullOrWhiteSpace(action.PluginActionId)
                ? $"Action {action.InvocationIndex}"
                : action.PluginActionId,
            Target = string.IsNullOrWhiteSpace(action.PluginVersion)
                ? action.PluginId
                : action.PluginId + " · v" + action.PluginVersion,
            Status = StatusText(status),
            Attempt = attempt is null ? "—" : $"Attempt {Math.Max(1, attemptNumber)}",
            Result = Compact(SecretRedactor.Redact(raw), 120)
        };
    }

    /// <summary>
    /// Builds one block of identifiers per action, in InvocationIndex order. A missing attempt
    /// shows "—" in place of each attempt field.
    /// </summary>
    private static string BuildTechnicalDetails(
        IReadOnlyList<ExternalActionRecord> actions,
        IReadOnlyDictionary<string, ExternalActionAttemptRecord> attempts) {
        var builder = new StringBuilder();

        foreach (var action in actions.OrderBy(item => item.InvocationIndex)) {
            attempts.TryGetValue(action.ActionId, out var attempt);
            // The separator goes in only before the second and later blocks, which leaves no gap
            // before the first.
            if (builder.Length > 0) {
                builder.AppendLine().AppendLine();
            }

            builder
                .AppendLine($"Action {action.InvocationIndex}/{action.InvocationTotal}")
                .AppendLine($"ActionId: {action.ActionId}")
                .AppendLine($"IdempotencyKey: {action.IdempotencyKey}")
                .AppendLine($"RequestHash: {action.RequestHash}")
                .AppendLine($"OperationType: {action.OperationType}")
                .AppendLine($"AttemptId: {attempt?.AttemptId.ToString("D") ?? "—"}")
                .AppendLine($"ProcessId: {attempt?.ProcessId?.ToString() ?? "—"}")
                .AppendLine($"EvidenceDigest: {attempt?.EvidenceDigest ?? "—"}");
        }

        // TrimEnd drops the trailing newline from the last block. Redaction is then applied to the
        // whole combined text.
        return SecretRedactor.Redact(builder.ToString().TrimEnd());
    }

    private static string StatusText(ExternalActionExecutionStatus status) {
        // The discard arm catches enum values that are not listed above, so a new status never
        // throws here.
        return status switch {
            ExternalActionExecutionStatus.Prepared => "○ prepared",
            ExternalActionExecutionStatus.Launching => "◐ launching",
            ExternalActionExecutionStatus.Executing => "● executing",
            ExternalActionExecutionStatus.Succeeded => "✓ succeeded",
            ExternalActionExecutionStatus.Failed => "× failed",
            ExternalActionExecutionStatus.NotExecuted => "○ not executed",
            ExternalActionExecutionStatus.OutcomeUnknown => "! result pending confirmation",
            _ => "? unknown status"
        };
    }

    private static string Prefix(string label, string? value) {
        // A blank value gives an empty string rather than a bare label, so FirstNonEmpty skips it.
        return string.IsNullOrWhiteSpace(value) ? "" : label + ": " + value;
    }

    private static string FirstNonEmpty(params string?[] values) {
        return values.First(value => !string.IsNullOrWhiteSpace(value))!;
    }

    /// <summary>
    /// For a 200-character value with a limit of 120, the output is the first 119 characters plus
    /// "…", which is 120 in total. Math.Max keeps at least one character when the limit is 1 or
    /// less.
    /// </summary>
    private static string Compact(string value, int maximumLength) {
        return value.Length <= maximumLength
            ? value
            : value[..Math.Max(1, maximumLength - 1)] + "…";
    }
}
