/*
 * Result codes for matching a run intent against a template: Matched for success and one code for
 * each kind of mismatch.
 */
using System.Text.Json;

namespace ElnoRa.Core;

public static class OflIntentTemplateValidationCodes
{
    /// <summary>
    /// Every value starts with OFL_INTENT_, so none collides with OflValidationCodes.
    /// </summary>
    public const string Matched = "OFL_INTENT_TEMPLATE_MATCHED";
    public const string IntentMissing = "OFL_INTENT_MISSING";
    public const string IntentSealInvalid = "OFL_INTENT_SEAL_INVALID";
    /// <summary>
    /// The identity codes abbreviate to _ID_ in the value, as in OFL_INTENT_RUN_ID_MISMATCH, so
    /// search logs by the value rather than by the member name.
    /// </summary>
    public const string RunIdentityMismatch = "OFL_INTENT_RUN_ID_MISMATCH";
    public const string TaskIdentityMismatch = "OFL_INTENT_TASK_ID_MISMATCH";
    public const string WorkflowIdentityMismatch = "OFL_INTENT_WORKFLOW_ID_MISMATCH";
    public const string CapabilityMismatch = "OFL_INTENT_CAPABILITY_MISMATCH";
    public const string ActionMismatch = "OFL_INTENT_ACTION_MISMATCH";
    public const string ParameterSchemaMismatch = "OFL_INTENT_PARAMETER_SCHEMA_MISMATCH";
    public const string ParameterDigestMismatch = "OFL_INTENT_PARAMETER_DIGEST_MISMATCH";
    public const string InputDigestMismatch = "OFL_INTENT_INPUT_DIGEST_MISMATCH";
    public const string ConstraintsDigestMismatch = "OFL_INTENT_CONSTRAINTS_DIGEST_MISMATCH";
    public const string ExpectedOutcomeMismatch = "OFL_INTENT_EXPECTED_OUTCOME_MISMATCH";
    public const string RiskUnderstated = "OFL_INTENT_RISK_UNDERSTATED";
}
