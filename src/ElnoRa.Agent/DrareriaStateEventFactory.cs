/*
 * Turns a failure diagnostic into the pair of task events that record a state escalation: first
 * Suspect, then Quarantined. Create decides whether the diagnostic qualifies. Build fills one
 * event per state, copying the run identity and the diagnostic fields onto it.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Agent;

public static class DrareriaStateEventFactory
{
    public static IReadOnlyList<TaskEventRecord> Create(TaskRunRecord run, FailureDiagnosticDocument diagnostic)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(diagnostic);
        // Events are produced only when three conditions hold: the diagnostic uses schema version
        // 2, its hard gate passed, and its state path has at least three entries. Anything else
        // yields an empty list, not null.
        if (diagnostic.SchemaVersion != 2
            || !diagnostic.DrareriaHardGatePassed
            || diagnostic.DrareriaStatePath.Count < 3)
        {
            return [];
        }
        // The Quarantined event is stamped one tick after Suspect, so the two never share a
        // timestamp and sort in escalation order.
        return
        [
            Build(run, diagnostic, "DRARERIA_STATE_SUSPECT", "Suspect", diagnostic.DetectedAtUtc),
            Build(run, diagnostic, "DRARERIA_STATE_QUARANTINED", "Quarantined", diagnostic.DetectedAtUtc.AddTicks(1))
        ];
    }

    /// <summary>
    /// Level follows the state: Quarantined maps to Error and any other state to Warn. A
    /// non-positive OfficePid is stored as null. Action reads, for example, drareriaState=Suspect;
    /// decision= followed by the decision id.
    /// </summary>
    private static TaskEventRecord Build(TaskRunRecord run, FailureDiagnosticDocument diagnostic, string eventCode, string state, DateTimeOffset timestamp) =>
        new()
        {
            TimestampUtc = timestamp,
            Level = state == "Quarantined" ? EventLevel.Error : EventLevel.Warn,
            EventCode = eventCode,
            WorkflowRunId = run.WorkflowRunId,
            AttemptId = diagnostic.AttemptId,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            ErrorCode = diagnostic.ErrorCode,
            ErrorMessage = diagnostic.Summary,
            ErrorCategory = diagnostic.Category,
            ErrorPatternId = diagnostic.PatternId,
            ErrorFingerprint = diagnostic.Fingerprint,
            DrareriaDecisionId = diagnostic.DrareriaDecisionId,
            DrareriaPolicyVersion = diagnostic.DrareriaPolicyVersion,
            DrareriaScore = diagnostic.DrareriaScore,
            DrareriaHardGatePassed = diagnostic.DrareriaHardGatePassed,
            DrareriaStatePath = diagnostic.DrareriaStatePath,
            DrareriaReasonCodes = diagnostic.DrareriaReasonCodes,
            DrareriaSelectedRecovery = diagnostic.DrareriaSelectedRecovery,
            DrareriaAllowsAutomaticRetry = diagnostic.DrareriaAllowsAutomaticRetry,
            RecommendedState = state,
            RecommendedAction = diagnostic.RecommendedAction,
            CurrentFile = diagnostic.CurrentFile,
            OfficePid = diagnostic.OfficePid <= 0 ? null : diagnostic.OfficePid,
            Action = $"drareriaState={state}; decision={diagnostic.DrareriaDecisionId}"
        };
}
