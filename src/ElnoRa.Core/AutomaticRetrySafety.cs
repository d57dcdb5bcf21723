namespace ElnoRa.Core;

/// <summary>One immutable plugin version snapshot bound to a task before execution.</summary>
public sealed record PluginExecutionSnapshot
{
    public string Id { get; init; } = "";
    public string Version { get; init; } = "";
    public string InstallPath { get; init; } = "";
    public string ManifestHash { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public PluginSourceType SourceType { get; init; }
    public PluginManifest Manifest { get; init; } = new();
}

/// <summary>The decision is conservative: the default is no automatic retry.</summary>
public sealed record AutomaticRetryDecision(bool Allowed, string Reason);

/// <summary>
/// Rules are applied in order: spreadsheet macros are always refused, then a missing or malformed
/// declaration is refused, read-only operations are allowed, and writes or destructive operations
/// need an idempotency key.
/// </summary>
public static class AutomaticRetrySafetyPolicy
{
    public static AutomaticRetryDecision Evaluate(TaskRunSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // An Office macro can mutate arbitrary workbook/document state and cannot declare retry safety.
        if (snapshot.Task.TaskKind == AutomationTaskKind.SpreadsheetAutomation)
        {
            return new AutomaticRetryDecision(
                false,
                "An Office macro may produce external side effects that cannot be proven idempotent, so unattended automatic retry is not allowed.");
        }

        PluginRetrySafety? retrySafety;
        try
        {
            // With no resolved plugin, the declaration counts as absent and retry is refused.
            retrySafety = snapshot.ResolvedPlugin is null
                ? null
                : PluginManifestRules.EffectiveRetrySafety(snapshot.ResolvedPlugin.Manifest, snapshot.Task.PluginActionId);
        }
        catch (InvalidDataException)
        {
            // A malformed declaration is treated the same as no declaration by retry policy.
            retrySafety = null;
        }

        if (retrySafety is null || !retrySafety.SafeToRetry)
        {
            return new AutomaticRetryDecision(
                false,
                "The plugin does not explicitly declare that the current operation is safe to retry automatically.");
        }

        if (retrySafety.OperationType == PluginOperationType.ReadOnly)
        {
            return new AutomaticRetryDecision(true, "The plugin is declared as a read-only operation that is safe to retry.");
        }

        if (retrySafety.OperationType is PluginOperationType.Write or PluginOperationType.Destructive)
        {
            return retrySafety.SupportsIdempotencyKey
                ? new AutomaticRetryDecision(true, "The plugin declares support for the ElnoRa stable idempotency key.")
                : new AutomaticRetryDecision(
                    false,
                    "A write or destructive operation does not declare support for a stable idempotency key.");
        }

        // Any other operation type, including an unset one, is refused.
        return new AutomaticRetryDecision(false, "The plugin operation type is not explicitly declared.");
    }
}

/// <summary>
/// Stable retry identity shared across all retry attempts for the same TaskRun and execution target.
/// </summary>
public static class PluginIdempotency
{
    public const string EnvironmentVariableName = "ELNORA_IDEMPOTENCY_KEY";

    /// <summary>
    /// Example: "of-" followed by 32 hex digits without hyphens, 35 characters in all.
    /// </summary>
    public static string ForTaskRun(Guid taskRunId)
        => $"of-{taskRunId:N}";

    /// <summary>
    /// A single invocation keeps the bare run key, so the key is the same whether or not the run is
    /// split. Otherwise a zero-padded index is appended, e.g. index 3 becomes "-000003"; indexes
    /// above 999,999 get more digits.
    /// </summary>
    public static string ForInvocation(string taskRunKey, int executionIndex, int executionTotal)
        => executionTotal <= 1 ? taskRunKey : $"{taskRunKey}-{executionIndex:D6}";
}
