/*
 * Builds a draft intent document from a task run snapshot, and checks a sealed run intent against
 * that same snapshot. The draft takes a capability and action identity from the task, plus SHA-256
 * digests of its parameters, inputs and constraints. ValidateCompiledIntent rebuilds the identity
 * and the draft from the snapshot and compares them with the intent field by field, so CreateDraft
 * decides what a matching intent must hold. The first mismatch returns a coded rejection;
 * acceptance comes only after every check passes. Two records at the end hold model health figures
 * and drift thresholds.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoRa.Core;

public sealed record OflTaskTemplateIdentity(string CapabilityId, string ActionId);

public sealed record OflIntentTemplateValidationResult(bool Succeeded, string Code)
{
    /// <summary>
    /// The acceptance code is fixed; callers tell outcomes apart by Succeeded and by the rejection
    /// codes passed to Reject.
    /// </summary>
    internal static OflIntentTemplateValidationResult Accept() => new(true, "OFL_INTENT_TEMPLATE_MATCHED");
    internal static OflIntentTemplateValidationResult Reject(string code) => new(false, code);
}

public static class OflRuntimeClosure
{
    /// <summary>
    /// Fills the identity fields from GetTemplateIdentity and groups the task's settings into three
    /// digests. Each digest covers one anonymous object, so adding, removing or renaming a member
    /// changes what gets hashed, and intents built from earlier drafts then fail validation.
    /// RiskLevel is 3 when the task backs up before working in place, and 1 otherwise.
    /// </summary>
    public static OflIntentDocument CreateDraft(TaskRunSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var task = snapshot.Task;
        var policy = LegacyEnginePolicyMapper.Map(task);
        var identity = GetTemplateIdentity(snapshot);
        return new OflIntentDocument
        {
            CapabilityId = identity.CapabilityId,
            ActionId = identity.ActionId,
            ParameterSchemaVersion = "1",
            ParameterDigest = DrareriaCanonicalDigest.Sha256(new
            {
                Parameters = task.Parameters,
                PluginParameters = task.PluginParameters,
                InputIterationMode = task.InputIterationMode,
                InputPathHandlingMode = task.InputPathHandlingMode
            }),
            EnginePolicy = new OflEnginePolicy
            {
                SchemaVersion = policy.SchemaVersion,
                Version = policy.Version,
                Mode = policy.Mode,
                RequiredEngine = policy.RequiredEngine,
                AllowedEngines = policy.AllowedEngines.ToArray(),
                PreferredEngine = policy.PreferredEngine
            },
            InputDigest = DrareriaCanonicalDigest.Sha256(new
            {
                InputPaths = task.InputPaths,
                WorkbookPath = task.WorkbookPath,
                InputFilePatterns = task.InputFilePatterns,
                RecurseInputDirectories = task.RecurseInputDirectories
            }),
            ExpectedOutcome = "validated-artifact-receipt",
            ConstraintsDigest = DrareriaCanonicalDigest.Sha256(new
            {
                BackupPolicy = task.BackupPolicy,
                InactivityTimeoutMinutes = task.InactivityTimeoutMinutes,
                MaxRuntimeMinutes = task.MaxRuntimeMinutes,
                AllowParallel = task.AllowParallel,
                RetryCount = task.RetryCount,
                FailurePolicy = task.FailurePolicy
            }),
            RiskLevel = task.BackupPolicy == BackupPolicy.BackupBeforeInPlace ? 3 : 1
        };
    }

    /// <summary>
    /// Plugin tasks use their plugin and action ids, normalized or digested. Every other task kind
    /// gets the fixed capability "office:macro" and an action of "draft:macro:" followed by 32
    /// digest characters of MacroEntry. So two macro tasks share a capability, and only their entry
    /// points tell them apart.
    /// </summary>
    public static OflTaskTemplateIdentity GetTemplateIdentity(TaskRunSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var task = snapshot.Task;
        if (task.TaskKind == AutomationTaskKind.ExecutablePlugin)
        {
            return new OflTaskTemplateIdentity(
                PortableOrDigest("plugin", task.PluginId),
                PortableOrDigest("action", task.PluginActionId));
        }
        return new OflTaskTemplateIdentity("office:macro", "draft:macro:" + ShortDigest(task.MacroEntry));
    }

    public static OflIntentTemplateValidationResult ValidateCompiledIntent(
        TaskRunSnapshot snapshot,
        RunIntentSnapshot? intent)
    {
        // A null intent is a normal rejection, but a null snapshot throws, because the snapshot is
        // the reference everything else is checked against.
        ArgumentNullException.ThrowIfNull(snapshot);
        if (intent is null) return OflIntentTemplateValidationResult.Reject("OFL_INTENT_MISSING");
        // The seal is verified before any field is read, so an altered intent is rejected before
        // any id or digest comparison runs.
        if (!DrareriaExecutionContractBuilder.Verify(intent))
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_SEAL_INVALID");
        if (intent.RunId != snapshot.TaskRunId)
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_RUN_ID_MISMATCH");
        // The snapshot's own task must also carry the definition id, so a snapshot whose embedded
        // task differs from its definition is rejected even when the intent agrees with the
        // definition.
        if (intent.TaskId != snapshot.TaskDefinitionId || snapshot.Task.Id != snapshot.TaskDefinitionId)
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_TASK_ID_MISMATCH");
        if (intent.WorkflowId != snapshot.WorkflowRunId)
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_WORKFLOW_ID_MISMATCH");

        var expected = GetTemplateIdentity(snapshot);
        if (!string.Equals(intent.CapabilityId, expected.CapabilityId, StringComparison.Ordinal))
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_CAPABILITY_MISMATCH");
        if (!string.Equals(intent.ActionId, expected.ActionId, StringComparison.Ordinal))
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_ACTION_MISMATCH");

        // The draft is rebuilt from the snapshot, not read from storage, so any change to the
        // task's parameters, inputs or constraints since compilation shows up as a digest
        // mismatch.
        var template = CreateDraft(snapshot);
        if (!string.Equals(intent.ParameterSchemaVersion, template.ParameterSchemaVersion, StringComparison.Ordinal))
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_PARAMETER_SCHEMA_MISMATCH");
        if (!string.Equals(intent.ParameterDigest, template.ParameterDigest, StringComparison.Ordinal))
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_PARAMETER_DIGEST_MISMATCH");
        if (!string.Equals(intent.InputDigest, template.InputDigest, StringComparison.Ordinal))
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_INPUT_DIGEST_MISMATCH");
        if (!string.Equals(intent.ConstraintsDigest, template.ConstraintsDigest, StringComparison.Ordinal))
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_CONSTRAINTS_DIGEST_MISMATCH");
        if (!string.Equals(intent.ExpectedOutcome, template.ExpectedOutcome, StringComparison.Ordinal))
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_EXPECTED_OUTCOME_MISMATCH");
        // An intent may state more risk than the draft but not less. For a backup-before-in-place
        // task the draft has 3, so an intent with 2 is rejected and one with 3 or 5 passes.
        if (intent.RiskLevel < template.RiskLevel)
            return OflIntentTemplateValidationResult.Reject("OFL_INTENT_RISK_UNDERSTATED");

        return OflIntentTemplateValidationResult.Accept();
    }

    /// <summary>
    /// Returns the trimmed, lower-cased value when it is 1 to 96 characters long, starts with a
    /// letter or digit, and uses only a-z, 0-9, '.', '_', '-' and ':'. For example, " Excel.Export
    /// " becomes "excel.export". Anything else, including null or empty, becomes "draft:" plus the
    /// prefix plus a short digest. That digest is taken of the raw value, not the normalized one,
    /// so "A B" and "a b" give different ids.
    /// </summary>
    private static string PortableOrDigest(string prefix, string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        if (normalized is { Length: >= 1 and <= 96 } &&
            normalized[0] is >= 'a' and <= 'z' or >= '0' and <= '9' &&
            normalized.All(character => character is
                    >= 'a' and <= 'z' or
                    >= '0' and <= '9' or
                    '.' or '_' or '-' or ':')) return normalized;
        return "draft:" + prefix + ":" + ShortDigest(value);
    }

    /// <summary>
    /// Takes the 32 characters from index 7 through 38 of the digest string; a null value is hashed
    /// as the empty string.
    /// </summary>
    private static string ShortDigest(string? value) => DrareriaCanonicalDigest.Sha256(value ?? "")[7..39];
}

public sealed record DrareriaModelHealthSummary
{
    public int SchemaVersion { get; init; } = 1;
    public string SummaryId { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public string ModelId { get; init; } = "";
    public string ModelHash { get; init; } = "";
    public string EvidenceSetDigest { get; init; } = "";
    public int CompletedEvidenceCount { get; init; }
    public double CalibrationError { get; init; }
    public double TimeoutFalseKillRate { get; init; }
    public double EvidenceCompleteness { get; init; }
    public int EnginePolicyViolationCount { get; init; }
    public DateTimeOffset EvidenceCutoffUtc { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
}

/// <summary>
/// Default thresholds are 100 evidence items, a calibration error increase of 0.02, a timeout
/// false-kill rate of 0.001, and evidence completeness of 0.999.
/// </summary>
public sealed record DrareriaModelDriftPolicy
{
    public int MinimumEvidenceCount { get; init; } = 100;
    public double MaximumCalibrationErrorIncrease { get; init; } = 0.02;
    public double MaximumTimeoutFalseKillRate { get; init; } = 0.001;
    public double MinimumEvidenceCompleteness { get; init; } = 0.999;
}
