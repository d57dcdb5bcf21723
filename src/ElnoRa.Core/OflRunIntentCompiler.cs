/*
 * Checks an OFL intent document and its compilation context against fixed rules. It collects every
 * problem as an issue instead of stopping at the first, and only when no issue is found does it
 * build a normalized document and a sealed RunIntent snapshot. Compile uses strict rules;
 * CompileLegacy, reached through OflLegacyTaskIntentAdapter, relaxes the identifier and outcome
 * checks, accepts an unresolved engine policy and keeps timestamps as given. The adapter turns a
 * legacy task snapshot into a context and document, passing parameters, input locations and
 * constraints only as SHA-256 digests.
 */
using System.Linq;
using System.Text.Json;

namespace ElnoRa.Core;

/// <summary>Deterministic, fail-closed compiler from OFL Intent to the RunIntent contract.</summary>
public sealed class OflRunIntentCompiler : IOflRunIntentCompiler
{
    /// <summary>
    /// Only documents whose SchemaVersion equals this value pass; any other value adds
    /// OFL_SCHEMA_UNSUPPORTED.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Ordinal lookup of engine ids after NormalizeEngine; an engine that is neither listed here
    /// nor flagged as legacy portable adds OFL_ENGINE_UNKNOWN.
    /// </summary>
    private static readonly HashSet<string> KnownEngines = new(StringComparer.Ordinal)
    {
        "excel_vba",
        "exe"
    };

    /// <summary>
    /// Matched against extension field names after NormalizeFieldName drops every
    /// non-letter-or-digit and lowercases, so "Working_Directory" becomes "workingdirectory" and
    /// matches; ValidateExtensionData widens this set with suffix and substring rules.
    /// </summary>
    private static readonly HashSet<string> ForbiddenExtensionFields = new(StringComparer.Ordinal)
    {
        "arguments",
        "command",
        "coraprivateweights",
        "coraweights",
        "credential",
        "credentials",
        "devicepolicyversion",
        "enterprisepolicyversion",
        "executable",
        "executablepath",
        "filepath",
        "hwnd",
        "implementationpath",
        "inputpaths",
        "localpath",
        "outputpath",
        "parameters",
        "password",
        "pid",
        "pluginpath",
        "policyid",
        "privateweights",
        "processid",
        "scoreweights",
        "scoringweights",
        "secret",
        "secrets",
        "shell",
        "source",
        "token",
        "unresolvedreason",
        "windowhandle",
        "workeradapter",
        "workingdirectory"
    };

    /// <summary>
    /// Instances come only from Shared; the compiler keeps no per-call state, so one instance
    /// serves every caller.
    /// </summary>
    private OflRunIntentCompiler()
    {
    }

    public static OflRunIntentCompiler Shared { get; } = new();

    /// <summary>
    /// Strict mode: identifiers and expected outcome are trimmed, lowercased and must be public
    /// identifiers, and timestamps are converted to UTC.
    /// </summary>
    public OflCompilationResult Compile(OflCompileRequest request)
        => CompileCore(request, false);

    /// <summary>
    /// Legacy mode keeps capability and action ids untrimmed and in their original case, limits
    /// them only to 256 characters, accepts an Unresolved engine policy and leaves timestamps
    /// unconverted.
    /// </summary>
    internal OflCompilationResult CompileLegacy(OflCompileRequest request)
        => CompileCore(request, true);

    private static OflCompilationResult CompileCore(
        OflCompileRequest request,
        bool legacyCompatibility)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null document or context is replaced by a default instance, so the checks below run
        // against default values instead of dereferencing null.
        var document = request.Document ?? new OflIntentDocument();
        var context = request.Context ?? new OflCompilationContext();
        // Every check appends here; compilation succeeds only if this list is still empty after
        // all checks have run.
        var issues = new List<OflValidationIssue>();

        ValidateContext(context, issues);
        if (document.SchemaVersion != CurrentSchemaVersion)
        {
            Add(issues, "OFL_SCHEMA_UNSUPPORTED", "schemaVersion",
                $"Only OFL intent schema {CurrentSchemaVersion} is supported.");
        }
        ValidateExtensionData(document.ExtensionData, issues);

        // In strict mode, a value longer than 256 characters becomes "" through
        // NormalizeBoundedText and is then rejected by IsPublicIdentifier. In legacy mode, null
        // becomes "" and the value is otherwise kept as is.
        var capabilityId = legacyCompatibility ? (document.CapabilityId ?? "") : NormalizeIdentifier(document.CapabilityId);
        var actionId = legacyCompatibility ? (document.ActionId ?? "") : NormalizeIdentifier(document.ActionId);
        if (legacyCompatibility)
        {
            // Legacy mode checks only length here, so an empty capability or action id passes.
            if (capabilityId.Length > 256 || actionId.Length > 256)
            {
                Add(issues, "OFL_DOCUMENT_TOO_LARGE", "legacyIntent",
                    "The legacy capability or action exceeds the compatibility limit.");
            }
        }
        else
        {
            if (!IsPublicIdentifier(capabilityId))
            {
                Add(issues, "OFL_CAPABILITY_INVALID", "capabilityId",
                    "Capability must be a stable public identifier.");
            }
            if (!IsPublicIdentifier(actionId))
            {
                Add(issues, "OFL_ACTION_INVALID", "actionId",
                    "Action must be a stable public identifier.");
            }
        }

        // Trimmed and lowercased before the check, so " V1 " becomes "v1" and passes
        // IsVersionToken.
        var parameterSchemaVersion = NormalizeToken(document.ParameterSchemaVersion);
        if (!IsVersionToken(parameterSchemaVersion))
        {
            Add(issues, "OFL_PARAMETER_SCHEMA_INVALID", "parameterSchemaVersion",
                "Parameter schema version is required and must be a stable token.");
        }
        // Digests are checked in normalized form, so a trimmed or uppercase "SHA256:" value
        // passes; the document below stores that same lowercased form.
        ValidateDigest(document.ParameterDigest, "parameterDigest", issues);
        ValidateDigest(document.InputDigest, "inputDigest", issues);
        ValidateDigest(document.ConstraintsDigest, "constraintsDigest", issues);

        // Legacy mode keeps case and allows up to 256 characters, rejecting only empty values or
        // values with control characters; strict mode requires a lowercase public identifier of at
        // most 128 characters.
        var expectedOutcome = legacyCompatibility
            ? NormalizeBoundedText(document.ExpectedOutcome, 256)
            : NormalizeIdentifier(document.ExpectedOutcome);
        var outcomeIsInvalid = legacyCompatibility
            ? expectedOutcome.Length is < 1 or > 256 || ContainsControl(expectedOutcome)
            : !IsPublicIdentifier(expectedOutcome);
        if (outcomeIsInvalid)
        {
            Add(issues, "OFL_EXPECTED_OUTCOME_INVALID", "expectedOutcome",
                "Expected outcome must be a bounded stable public identifier.");
        }

        // Levels 0 to 4 correspond to R0 to R4 in the message; the value is copied unchanged into
        // the snapshot.
        if (document.RiskLevel is < 0 or > 4)
        {
            Add(issues, "OFL_RISK_INVALID", "riskLevel",
                "Risk level must be between R0 and R4.");
        }

        var enterprisePolicyVersion = NormalizeToken(context.EnterprisePolicyVersion);
        var devicePolicyVersion = NormalizeToken(context.DevicePolicyVersion);
        if (!IsVersionToken(enterprisePolicyVersion))
        {
            Add(issues, "OFL_POLICY_VERSION_INVALID", "enterprisePolicyVersion",
                "Enterprise policy version is required and must be a stable token.");
        }
        if (!IsVersionToken(devicePolicyVersion))
        {
            Add(issues, "OFL_POLICY_VERSION_INVALID", "devicePolicyVersion",
                "Device policy version is required and must be a stable token.");
        }
        // These run even when issues already exist, so a single call reports every problem at
        // once.
        var receipts = NormalizeReceipts(document.UpstreamArtifactReceiptIds, issues);
        var enginePolicy = NormalizeEnginePolicy(document.EnginePolicy, legacyCompatibility, issues);
        // In the shown code, NormalizeEnginePolicy returns null only after it has added an issue;
        // this check also narrows the nullable type for the code below.
        if (issues.Count > 0 || enginePolicy is null)
        {
            return new OflCompilationResult { Issues = issues.ToArray() };
        }

        // The with-expression copies the document with normalized values. ExtensionData is
        // cleared, and the engine policy is replaced by the sealed form mapped back to the OFL
        // shape.
        var normalizedDocument = document with
        {
            CapabilityId = capabilityId,
            ActionId = actionId,
            ParameterSchemaVersion = parameterSchemaVersion,
            ParameterDigest = NormalizeDigest(document.ParameterDigest),
            EnginePolicy = ToOflEnginePolicy(enginePolicy),
            InputDigest = NormalizeDigest(document.InputDigest),
            ExpectedOutcome = expectedOutcome,
            ConstraintsDigest = NormalizeDigest(document.ConstraintsDigest),
            UpstreamArtifactReceiptIds = receipts,
            ExtensionData = null
        };
        // Run identity and policy versions come from the context, and the intent fields come from
        // the normalized document, so both outputs describe the same values.
        var candidate = new RunIntentSnapshot
        {
            RunId = context.RunId,
            TaskId = context.TaskId,
            WorkflowId = context.WorkflowId,
            TriggerSource = NormalizeToken(context.TriggerSource),
            ScheduledTimeUtc = legacyCompatibility
                ? context.ScheduledTimeUtc
                : context.ScheduledTimeUtc?.ToUniversalTime(),
            CapabilityId = normalizedDocument.CapabilityId,
            ActionId = normalizedDocument.ActionId,
            ParameterSchemaVersion = normalizedDocument.ParameterSchemaVersion,
            ParameterDigest = normalizedDocument.ParameterDigest,
            EnginePolicy = enginePolicy,
            InputDigest = normalizedDocument.InputDigest,
            ExpectedOutcome = normalizedDocument.ExpectedOutcome,
            ConstraintsDigest = normalizedDocument.ConstraintsDigest,
            RiskLevel = normalizedDocument.RiskLevel,
            EnterprisePolicyVersion = enterprisePolicyVersion,
            DevicePolicyVersion = devicePolicyVersion,
            UpstreamArtifactReceiptIds = normalizedDocument.UpstreamArtifactReceiptIds,
            CreatedAtUtc = legacyCompatibility ? context.CreatedAtUtc : context.CreatedAtUtc.ToUniversalTime()
        };
        // Seal is not wrapped in a try block, so any exception it throws propagates to the caller
        // instead of becoming an issue.
        var runIntent = DrareriaExecutionContractBuilder.Seal(candidate);
        return new OflCompilationResult
        {
            Succeeded = true,
            NormalizedDocument = normalizedDocument,
            RunIntent = runIntent
        };
    }

    /// <summary>
    /// Any failure here adds one combined OFL_CONTEXT_INVALID issue. ScheduledTimeUtc is nullable,
    /// so a missing value passes and only an explicit default(DateTimeOffset) is rejected. The
    /// trigger must be a version token after lowercasing.
    /// </summary>
    private static void ValidateContext(OflCompilationContext context, ICollection<OflValidationIssue> issues)
    {
        var trigger = NormalizeToken(context.TriggerSource);
        if (context.RunId == Guid.Empty ||
            context.TaskId == Guid.Empty ||
            context.WorkflowId == Guid.Empty ||
            context.CreatedAtUtc == default ||
            context.ScheduledTimeUtc == default(DateTimeOffset) ||
            !IsVersionToken(trigger))
        {
            Add(issues, "OFL_CONTEXT_INVALID", "context",
                "Run identity, task identity, trigger and creation time are required.");
        }
    }

    /// <summary>
    /// Returns a sealed policy, or null after adding an issue. Null comes only from an undefined
    /// mode, an Unresolved mode in strict mode, or a Seal exception; other problems are recorded
    /// but processing continues so that they are all reported.
    /// </summary>
    private static ExecutionEnginePolicy? NormalizeEnginePolicy(
        OflEnginePolicy? source,
        bool legacyCompatibility,
        ICollection<OflValidationIssue> issues)
    {
        // A missing policy is checked as a default OflEnginePolicy instead of being skipped.
        source ??= new OflEnginePolicy();
        ValidateExtensionData(source.ExtensionData, issues);
        if (source.SchemaVersion != 1 || source.Version < 1)
        {
            Add(issues, "OFL_ENGINE_POLICY_INVALID", "enginePolicy",
                "Engine policy schema 1 and a positive version are required.");
        }
        // Rejects mode values that are not defined members of the enum; the method returns early
        // because every branch below assumes a defined mode.
        if (!Enum.IsDefined<DrareriaEnginePolicyMode>(source.Mode))
        {
            Add(issues, "OFL_ENGINE_POLICY_INVALID", "enginePolicy.mode",
                "The engine policy mode is not supported.");
            return null;
        }
        if (source.Mode == DrareriaEnginePolicyMode.Unresolved)
        {
            if (legacyCompatibility)
            {
                // Legacy unresolved policies skip every engine-list check and carry a fixed
                // reason; any engines listed in the source are dropped.
                return LegacyEnginePolicyMapper.Seal(new ExecutionEnginePolicy
                {
                    SchemaVersion = source.SchemaVersion,
                    Version = source.Version,
                    Mode = DrareriaEnginePolicyMode.Unresolved,
                    Source = "legacy",
                    UnresolvedReason = "engine_policy_unresolved"
                });
            }

            Add(issues, "OFL_ENGINE_POLICY_INVALID", "enginePolicy.mode",
                "OFL requires an explicit required, allowed or auto engine policy.");
            return null;
        }

        var requiredEngine = NormalizeEngine(source.RequiredEngine);
        var allowedEngines = source.AllowedEngines ?? Array.Empty<string>();
        // More than 16 entries is reported, but at most 17 are examined below, which bounds the
        // work on oversized input.
        if (allowedEngines.Count > 16)
        {
            Add(issues, "OFL_DOCUMENT_TOO_LARGE", "enginePolicy.allowedEngines",
                "The engine policy contains too many engine references.");
        }
        // Over-long references are reported here because NormalizeEngine turns them into "", and
        // they would otherwise look only like empty entries.
        if ((source.RequiredEngine?.Length ?? 0) > 128 ||
            (source.PreferredEngine?.Length ?? 0) > 128 ||
            allowedEngines.Take(17)
                .Any(static item => (item?.Length ?? 0) > 128))
        {
            Add(issues, "OFL_ENGINE_POLICY_INVALID", "enginePolicy",
                "Engine references must be bounded identifiers.");
        }
        // Entries are normalized, empties are dropped, duplicates removed and the rest sorted
        // ordinally, so the same set given in any order gives an identical policy. For example,
        // entries normalizing to exe, excel_vba, exe become [excel_vba, exe].
        var allowed = allowedEngines
            .Take(17)
            .Select(NormalizeEngine)
            .Where(static item => item.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static item => item, StringComparer.Ordinal)
            .ToArray();
        // Empty entries, including null and over-long ones, were silently dropped above, so they
        // are reported separately here.
        if (allowedEngines
            .Take(17)
            .Any(static item => NormalizeEngine(item).Length == 0))
        {
            Add(issues, "OFL_ENGINE_POLICY_INVALID", "enginePolicy.allowedEngines",
                "Engine references cannot be empty.");
        }
        var preferred = NormalizeEngine(source.PreferredEngine);
        // A Required policy may repeat only the required engine in its allowed and preferred
        // fields; afterwards both are overwritten with that engine alone.
        if (source.Mode == DrareriaEnginePolicyMode.Required)
        {
            if (allowed.Any(item => item != requiredEngine) || (preferred.Length > 0 && preferred != requiredEngine))
            {
                Add(issues, "OFL_ENGINE_POLICY_INVALID", "enginePolicy",
                    "A required policy cannot declare a different allowed or preferred engine.");
            }
            allowed = requiredEngine.Length == 0 ? Array.Empty<string>() : new[] { requiredEngine };
            preferred = requiredEngine;
        }
        else
        {
            // Allowed and Auto policies must not name a required engine. Allowed also needs a
            // preferred engine, while Auto may leave it empty.
            if (requiredEngine.Length > 0)
            {
                Add(issues, "OFL_ENGINE_POLICY_INVALID", "enginePolicy.requiredEngine",
                    "Allowed and auto policies cannot declare a required engine.");
            }
            requiredEngine = "";
            if (source.Mode == DrareriaEnginePolicyMode.Allowed && preferred.Length == 0)
            {
                Add(issues, "OFL_ENGINE_POLICY_INVALID", "enginePolicy.preferredEngine",
                    "An allowed policy requires a preferred engine for fail-closed binding.");
            }
        }

        // Every distinct non-empty engine the policy references is checked once; a legacy portable
        // engine gets the edition code instead of OFL_ENGINE_UNKNOWN.
        foreach (var engine in allowed.Append(requiredEngine).Append(preferred).Where(static item => item.Length > 0).Distinct(StringComparer.Ordinal))
        {
            if (EnglishEditionPolicy.IsLegacyPortableEngine(engine))
            {
                Add(issues, "OF-EDITION-001",
                    "enginePolicy",
                    "Legacy WPS capabilities are not supported by the ElnoRa English edition.");
            }
            else if (!KnownEngines.Contains(engine))
            {
                Add(issues, "OFL_ENGINE_UNKNOWN", "enginePolicy",
                    "Engine policy contains an unknown engine identifier.");
            }
        }

        // Source records which compile mode produced the policy.
        var candidate = new ExecutionEnginePolicy
        {
            SchemaVersion = source.SchemaVersion,
            Version = source.Version,
            Mode = source.Mode,
            RequiredEngine = requiredEngine,
            AllowedEngines = allowed,
            PreferredEngine = preferred,
            Source = legacyCompatibility ? "legacy" : "ofl"
        };
        // ArgumentException and EnglishEditionCapabilityException thrown by Seal become issues, so
        // the compiler reports them instead of throwing; any other exception type propagates.
        try
        {
            return LegacyEnginePolicyMapper.Seal(candidate);
        }
        catch (EnglishEditionCapabilityException exception)
        {
            Add(issues, exception.Code, "enginePolicy", exception.Message);
            return null;
        }
        catch (ArgumentException exception)
        {
            Add(issues, "OFL_ENGINE_POLICY_INVALID", "enginePolicy",
                exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Maps the sealed policy back to the document shape; Source and UnresolvedReason are not
    /// copied.
    /// </summary>
    private static OflEnginePolicy ToOflEnginePolicy(ExecutionEnginePolicy source)
        => new()
        {
            SchemaVersion = source.SchemaVersion,
            Version = source.Version,
            Mode = source.Mode,
            RequiredEngine = source.RequiredEngine,
            AllowedEngines = source.AllowedEngines,
            PreferredEngine = source.PreferredEngine
        };

    /// <summary>
    /// Every extension field adds an issue, either forbidden or unknown, so any extension data
    /// makes compilation fail. At most 65 names are inspected, and they are sorted ordinally so
    /// that the order of issues does not depend on dictionary order.
    /// </summary>
    private static void ValidateExtensionData(
        IReadOnlyDictionary<string, JsonElement>? fields,
        ICollection<OflValidationIssue> issues)
    {
        if (fields is { Count: > 64 })
        {
            Add(issues, "OFL_DOCUMENT_TOO_LARGE", "extensionData",
                "The OFL document contains too many extension fields.");
        }
        foreach (var name in (fields?.Keys ?? Array.Empty<string>())
            .Take(65)
            .OrderBy(static item => item, StringComparer.Ordinal))
        {
            // Over-long names are reported as too large and are not classified further.
            if (name.Length > 128)
            {
                Add(issues, "OFL_DOCUMENT_TOO_LARGE", "extensionData",
                    "An OFL extension field name exceeds the supported limit.");
                continue;
            }
            var normalized = NormalizeFieldName(name);
            // The suffix and substring rules catch variants not in the set: "Backup-Path"
            // normalizes to "backuppath", which ends with "path", and "apiTokenId" contains
            // "token".
            var forbidden = ForbiddenExtensionFields.Contains(normalized) ||
                normalized.EndsWith("path", StringComparison.Ordinal) ||
                normalized.EndsWith("pid", StringComparison.Ordinal) ||
                normalized.EndsWith("hwnd", StringComparison.Ordinal) ||
                normalized.Contains("secret", StringComparison.Ordinal) ||
                normalized.Contains("password", StringComparison.Ordinal) ||
                normalized.Contains("token", StringComparison.Ordinal) ||
                normalized.Contains("workeradapter", StringComparison.Ordinal);
            Add(
                issues,
                forbidden ? "OFL_FIELD_FORBIDDEN" : "OFL_FIELD_UNKNOWN",
                "extensionData",
                forbidden
                    ? "OFL cannot contain local runtime, process, secret or private policy fields."
                    : "The field is not part of the supported OFL intent schema.");
        }
    }

    /// <summary>
    /// Each entry is trimmed and capped at 256 characters, then duplicates are removed and the rest
    /// sorted ordinally; an over-long entry becomes "", which then fails IsReferenceToken. The list
    /// is returned even when it is invalid, but the caller discards it because an issue was added.
    /// </summary>
    private static string[] NormalizeReceipts(
        IReadOnlyList<string>? values,
        ICollection<OflValidationIssue> issues)
    {
        var receipts = values ?? Array.Empty<string>();
        if (receipts.Count > 256)
        {
            Add(issues, "OFL_DOCUMENT_TOO_LARGE", "upstreamArtifactReceiptIds",
                "The OFL document contains too many artifact receipt references.");
        }
        var normalized = receipts
            .Take(257)
            .Select(static item => NormalizeBoundedText(item, 256))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static item => item, StringComparer.Ordinal)
            .ToArray();
        // More than 256 entries can remain when all 257 examined entries are distinct.
        if (normalized.Length > 256 ||
            normalized.Any(static item => !IsReferenceToken(item)))
        {
            Add(issues, "OFL_RECEIPT_REFERENCE_INVALID", "upstreamArtifactReceiptIds",
                "Artifact receipt references must be bounded stable identifiers.");
        }
        return normalized;
    }

    private static void ValidateDigest(string value, string path, ICollection<OflValidationIssue> issues)
    {
        if (!IsSha256(value))
        {
            Add(issues, "OFL_DIGEST_INVALID", path, "Only a SHA-256 digest may cross the OFL RunIntent boundary.");
        }
    }

    /// <summary>
    /// "sha256:" is 7 characters and 64 lowercase hex digits follow, making 71 in total; uppercase
    /// input passes because NormalizeDigest lowercases it first.
    /// </summary>
    private static bool IsSha256(string value)
    {
        var normalized = NormalizeDigest(value);
        return normalized.Length == 71 && normalized.StartsWith("sha256:", StringComparison.Ordinal) &&
               normalized[7..].All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static string NormalizeDigest(string value)
        => NormalizeBoundedText(value, 128).ToLowerInvariant();

    /// <summary>
    /// Behaves the same as NormalizeToken: trim, reduce to "" above 256 characters, then lowercase.
    /// </summary>
    private static string NormalizeIdentifier(string? value)
        => NormalizeBoundedText(value, 256).ToLowerInvariant();

    private static string NormalizeToken(string? value)
        => NormalizeBoundedText(value, 256).ToLowerInvariant();

    /// <summary>
    /// References longer than 128 characters become "" without being passed to
    /// DrareriaEngineIds.Normalize.
    /// </summary>
    private static string NormalizeEngine(string? value)
        => (value?.Length ?? 0) <= 128 ? DrareriaEngineIds.Normalize(value) : "";

    /// <summary>
    /// Null or over-limit input becomes "" instead of being truncated, so oversized values fail the
    /// emptiness checks rather than passing in shortened form.
    /// </summary>
    private static string NormalizeBoundedText(string? value, int maximumLength)
        => value is not null && value.Length <= maximumLength ? value.Trim() : "";

    /// <summary>
    /// The first character must be a lowercase letter or a digit, and later ones may also be ':',
    /// '_', '-' or '.'. Uppercase fails, so strict mode depends on lowercasing first;
    /// "Plugin:Export.V2" normalizes to "plugin:export.v2" and passes.
    /// </summary>
    private static bool IsPublicIdentifier(string value)
        => value.Length is >= 1 and <= 128 &&
           value[0] is >= 'a' and <= 'z' or >= '0' and <= '9' &&
           value.All(static character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or ':' or '_' or '-' or '.');

    /// <summary>
    /// Like IsPublicIdentifier but also allows '/', as long as there is no ".." and no trailing
    /// '/'; "local-enterprise-policy/1" passes.
    /// </summary>
    private static bool IsVersionToken(string value)
        => value.Length is >= 1 and <= 128 &&
           value[0] is >= 'a' and <= 'z' or >= '0' and <= '9' &&
           !value.Contains("..", StringComparison.Ordinal) &&
           !value.EndsWith("/", StringComparison.Ordinal) &&
           value.All(static character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or ':' or '_' or '-' or '.' or '/');

    /// <summary>
    /// Allows uppercase and up to 256 characters, but not '/'.
    /// </summary>
    private static bool IsReferenceToken(string value)
        => value.Length is >= 1 and <= 256 &&
           value[0] is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' &&
           value.All(static character => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or ':' or '-' or '.');

    private static bool ContainsControl(string value)
        => value.Any(char.IsControl);

    /// <summary>
    /// Null is tolerated and yields an empty name.
    /// </summary>
    private static string NormalizeFieldName(string value)
        => new((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static void Add(ICollection<OflValidationIssue> issues, string code, string path, string message)
        => issues.Add(new OflValidationIssue { Code = code, Path = path, Message = message });
}

/// <summary>Legacy compatibility adapter. It does not feed private legacy weights into OFL.</summary>
public static class OflLegacyTaskIntentAdapter
{
    /// <summary>
    /// Builds the context and document from a legacy task snapshot and compiles them in legacy
    /// mode.
    /// </summary>
    public static OflCompilationResult Compile(TaskRunSnapshot snapshot, Guid? scheduleId, DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var task = snapshot.Task;
        // The mapped policy may be Unresolved, which only legacy mode accepts.
        var policy = LegacyEnginePolicyMapper.Map(task);
        // The trigger source is "schedule" when scheduleId is given, otherwise "workflow" when a
        // workflow run exists, otherwise "manual". The policy versions are fixed, and
        // ScheduledTimeUtc is left unset, which ValidateContext allows.
        var context = new OflCompilationContext
        {
            RunId = snapshot.TaskRunId,
            TaskId = snapshot.TaskDefinitionId,
            WorkflowId = snapshot.WorkflowRunId,
            TriggerSource = scheduleId.HasValue ? "schedule" : snapshot.WorkflowRunId.HasValue ? "workflow" : "manual",
            CreatedAtUtc = createdAtUtc,
            EnterprisePolicyVersion = "local-enterprise-policy/1",
            DevicePolicyVersion = "elnora-device-policy/1"
        };
        // Legacy mode does not require public-identifier form, so a macro entry in any case passes
        // as long as the combined id is at most 256 characters; a null plugin action becomes "".
        var actionId = task.TaskKind == AutomationTaskKind.ExecutablePlugin ? task.PluginActionId : "macro:" + task.MacroEntry;
        var capabilityId = task.TaskKind == AutomationTaskKind.ExecutablePlugin ? "plugin:" + task.PluginId : "office:macro";
        // Task parameters, inputs and constraints enter the document only as digests. RiskLevel is
        // 2 when the backup policy is BackupBeforeInPlace and 1 otherwise.
        var document = new OflIntentDocument
        {
            CapabilityId = capabilityId,
            ActionId = actionId,
            ParameterSchemaVersion = "1",
            ParameterDigest = DrareriaCanonicalDigest.Sha256(new
            {
                task.Parameters,
                task.PluginParameters,
                task.InputIterationMode,
                task.InputPathHandlingMode
            }),
            EnginePolicy = new OflEnginePolicy
            {
                SchemaVersion = policy.SchemaVersion,
                Version = policy.Version,
                Mode = policy.Mode,
                RequiredEngine = policy.RequiredEngine,
                AllowedEngines = policy.AllowedEngines,
                PreferredEngine = policy.PreferredEngine
            },
            InputDigest = DrareriaCanonicalDigest.Sha256(new
            {
                task.InputPaths,
                task.WorkbookPath,
                task.InputFilePatterns,
                task.RecurseInputDirectories
            }),
            ExpectedOutcome = "validated-artifact-receipt-or-explicit-failure",
            ConstraintsDigest = DrareriaCanonicalDigest.Sha256(new
            {
                task.BackupPolicy,
                task.InactivityTimeoutMinutes,
                task.MaxRuntimeMinutes,
                task.AllowParallel,
                task.RetryCount
            }),
            RiskLevel = task.BackupPolicy == BackupPolicy.BackupBeforeInPlace ? 2 : 1
        };
        // Goes through the shared instance's internal legacy path.
        return OflRunIntentCompiler.Shared.CompileLegacy(new OflCompileRequest
        {
            Context = context,
            Document = document
        });
    }
}
