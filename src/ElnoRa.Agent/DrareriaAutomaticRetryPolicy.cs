/*
 * Decides whether an automatic retry may follow a failure, using the DRARERIA UI diagnostic and
 * the current task snapshot. The checks run in a fixed order and the first failing one returns a
 * denial with its reason; passing all of them allows the retry.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Agent;

/// <summary>
/// Decides whether the DRARERIA diagnostic authorizes an automatic retry.
/// </summary>
public static class DrareriaAutomaticRetryPolicy
{
    public static AutomaticRetryDecision Evaluate(
        FailureDiagnosticDocument? diagnostic,
        TaskRunSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A missing diagnostic returns allowed, but this only hands the decision to the task's
        // existing retry safety policy.
        if (diagnostic is null)
        {
            return new AutomaticRetryDecision(
                true,
                "This failure has no DRARERIA UI diagnostic; falling back to the task's existing retry safety policy.");
        }
        // Only schema version 2 is accepted, so versions 1 and 3 are both refused.
        if (diagnostic.SchemaVersion != 2)
        {
            return new AutomaticRetryDecision(
                false,
                "The DRARERIA UI diagnostic is not the replay-verifiable v2 version; automatic recovery is not allowed.");
        }
        if (!diagnostic.DrareriaHardGatePassed)
        {
            return new AutomaticRetryDecision(
                false,
                "The DRARERIA UI evidence did not pass the hard gate; automatic recovery is not allowed.");
        }
        if (!diagnostic.DrareriaAllowsAutomaticRetry)
        {
            return new AutomaticRetryDecision(
                false,
                "DRARERIA recovery decision " + diagnostic.DrareriaSelectedRecovery
                + " does not authorize an automatic retry.");
        }

        // Re-validate the current task snapshot so retry authorization does
        // not rely only on the diagnostic.
        var macroSafety = DrareriaOfficeMacroRecoveryPolicy.Evaluate(snapshot.Task);
        // Even when the diagnostic allows a retry, the current task must pass the macro policy and
        // DrareriaInput must be present and marked safe. The message always cites
        // macroSafety.Reason, even when the input check is what failed.
        if (!macroSafety.Allowed
            || diagnostic.DrareriaInput is null
            || !diagnostic.DrareriaInput.AutomaticRecoverySafe)
        {
            return new AutomaticRetryDecision(
                false,
                "After re-validation the Agent confirmed this Office macro lacks an R0/R1 automatic recovery safety boundary: "
                + macroSafety.Reason);
        }

        return new AutomaticRetryDecision(
            true,
            "DRARERIA has authorized recovery path " + diagnostic.DrareriaSelectedRecovery + ".");
    }
}
