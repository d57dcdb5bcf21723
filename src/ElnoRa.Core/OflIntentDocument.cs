/*
 * Converts an intent document into a text-only form state and back, and lists field-level
 * differences between two documents. ProjectToForm refuses a document whose root or engine policy
 * holds unknown JSON fields, since the form has no place for them. Otherwise it renders numbers in
 * invariant culture and lists as newline-joined text. CompileForm parses that text back, gathering
 * every integer and mode error before returning, and trims strings and splits lists. Diff renders
 * both sides of each known field as strings and compares them ordinally.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record OflIntentDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string CapabilityId { get; init; } = "";
    public string ActionId { get; init; } = "";
    public string ParameterSchemaVersion { get; init; } = "";
    public string ParameterDigest { get; init; } = "";
    public OflEnginePolicy EnginePolicy { get; init; } = new();
    public string InputDigest { get; init; } = "";
    public string ExpectedOutcome { get; init; } = "";
    public string ConstraintsDigest { get; init; } = "";
    public int RiskLevel { get; init; }
    public IReadOnlyList<string> UpstreamArtifactReceiptIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Receives every JSON property with no matching member on deserialization; if non-empty,
    /// ProjectToForm rejects the document rather than silently dropping the data.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public static class OflAdvancedAuthoring
{
    /// <summary>
    /// Root and engine-policy unknown fields are checked separately, so both issues can be reported
    /// together; on failure Form stays unset and Succeeded stays false.
    /// </summary>
    public static OflDraftFormProjectionResult ProjectToForm(OflIntentDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var issues = new List<OflValidationIssue>();
        if (document.ExtensionData?.Count > 0)
            issues.Add(Issue("OFL_FIELD_UNKNOWN", "$", "Unknown JSON fields cannot be represented by the Schema 1 form."));
        if (document.EnginePolicy.ExtensionData?.Count > 0)
            issues.Add(Issue("OFL_FIELD_UNKNOWN", "enginePolicy", "Unknown engine-policy fields cannot be represented by the form."));
        if (issues.Count > 0) return new OflDraftFormProjectionResult { Issues = issues };
        return new OflDraftFormProjectionResult
        {
            Succeeded = true,
            Form = new OflDraftFormState
            {
                SchemaVersion = document.SchemaVersion.ToString(CultureInfo.InvariantCulture),
                CapabilityId = document.CapabilityId,
                ActionId = document.ActionId,
                ParameterSchemaVersion = document.ParameterSchemaVersion,
                ParameterDigest = document.ParameterDigest,
                EnginePolicySchemaVersion = document.EnginePolicy.SchemaVersion.ToString(CultureInfo.InvariantCulture),
                EnginePolicyVersion = document.EnginePolicy.Version.ToString(CultureInfo.InvariantCulture),
                EngineMode = document.EnginePolicy.Mode,
                RequiredEngine = document.EnginePolicy.RequiredEngine,
                AllowedEngines = string.Join(Environment.NewLine, document.EnginePolicy.AllowedEngines),
                PreferredEngine = document.EnginePolicy.PreferredEngine,
                InputDigest = document.InputDigest,
                ExpectedOutcome = document.ExpectedOutcome,
                ConstraintsDigest = document.ConstraintsDigest,
                RiskLevel = document.RiskLevel.ToString(CultureInfo.InvariantCulture),
                UpstreamArtifactReceiptIds = string.Join(Environment.NewLine, document.UpstreamArtifactReceiptIds),
            },
        };
    }

    /// <summary>
    /// Parse errors are added to a list instead of thrown, so one call reports every bad field;
    /// string fields are only trimmed, not validated.
    /// </summary>
    public static OflDraftFormCompilationResult CompileForm(OflDraftFormState form)
    {
        ArgumentNullException.ThrowIfNull(form);
        var issues = new List<OflValidationIssue>();
        int schemaVersion = ParseInteger(form.SchemaVersion, "schemaVersion", issues);
        int policySchema = ParseInteger(form.EnginePolicySchemaVersion, "enginePolicy.schemaVersion", issues);
        int policyVersion = ParseInteger(form.EnginePolicyVersion, "enginePolicy.version", issues);
        int riskLevel = ParseInteger(form.RiskLevel, "riskLevel", issues);
        // Rejects numeric values cast to the enum that match no named member, which a bound form
        // could otherwise carry through.
        if (!Enum.IsDefined(form.EngineMode))
            issues.Add(Issue("OFL_ENGINE_POLICY_INVALID", "enginePolicy.mode", "Select a supported engine-policy mode."));
        // The zeros returned by failed parses are never used, because any issue returns before the
        // document is built.
        if (issues.Count > 0) return new OflDraftFormCompilationResult { Issues = issues };
        return new OflDraftFormCompilationResult
        {
            Succeeded = true,
            Document = new OflIntentDocument
            {
                SchemaVersion = schemaVersion,
                CapabilityId = form.CapabilityId.Trim(),
                ActionId = form.ActionId.Trim(),
                ParameterSchemaVersion = form.ParameterSchemaVersion.Trim(),
                ParameterDigest = form.ParameterDigest.Trim(),
                EnginePolicy = new OflEnginePolicy
                {
                    SchemaVersion = policySchema,
                    Version = policyVersion,
                    Mode = form.EngineMode,
                    RequiredEngine = form.RequiredEngine.Trim(),
                    AllowedEngines = SplitIdentifiers(form.AllowedEngines),
                    PreferredEngine = form.PreferredEngine.Trim(),
                },
                InputDigest = form.InputDigest.Trim(),
                ExpectedOutcome = form.ExpectedOutcome.Trim(),
                ConstraintsDigest = form.ConstraintsDigest.Trim(),
                RiskLevel = riskLevel,
                UpstreamArtifactReceiptIds = SplitIdentifiers(form.UpstreamArtifactReceiptIds),
            },
        };
    }

    /// <summary>
    /// Compares a fixed set of fields in this order and returns only the changed ones; extension
    /// data is not compared, so drafts differing only in unknown fields yield an empty list.
    /// </summary>
    public static IReadOnlyList<OflDraftDifference> Diff(OflIntentDocument template, OflIntentDocument draft)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(draft);
        var differences = new List<OflDraftDifference>();
        AddDiff(differences, "schemaVersion", template.SchemaVersion, draft.SchemaVersion);
        AddDiff(differences, "capabilityId", template.CapabilityId, draft.CapabilityId);
        AddDiff(differences, "actionId", template.ActionId, draft.ActionId);
        AddDiff(differences, "parameterSchemaVersion", template.ParameterSchemaVersion, draft.ParameterSchemaVersion);
        AddDiff(differences, "parameterDigest", template.ParameterDigest, draft.ParameterDigest);
        AddDiff(differences, "enginePolicy.schemaVersion", template.EnginePolicy.SchemaVersion, draft.EnginePolicy.SchemaVersion);
        AddDiff(differences, "enginePolicy.version", template.EnginePolicy.Version, draft.EnginePolicy.Version);
        AddDiff(differences, "enginePolicy.mode", template.EnginePolicy.Mode, draft.EnginePolicy.Mode);
        AddDiff(differences, "enginePolicy.requiredEngine", template.EnginePolicy.RequiredEngine, draft.EnginePolicy.RequiredEngine);
        // Lists are compared as their ", "-joined text, so order matters: ["a","b"] against
        // ["b","a"] gives "a, b" versus "b, a" and is reported.
        AddDiff(differences, "enginePolicy.allowedEngines", template.EnginePolicy.AllowedEngines, draft.EnginePolicy.AllowedEngines);
        AddDiff(differences, "enginePolicy.preferredEngine", template.EnginePolicy.PreferredEngine, draft.EnginePolicy.PreferredEngine);
        AddDiff(differences, "inputDigest", template.InputDigest, draft.InputDigest);
        AddDiff(differences, "expectedOutcome", template.ExpectedOutcome, draft.ExpectedOutcome);
        AddDiff(differences, "constraintsDigest", template.ConstraintsDigest, draft.ConstraintsDigest);
        AddDiff(differences, "riskLevel", template.RiskLevel, draft.RiskLevel);
        AddDiff(differences, "upstreamArtifactReceiptIds", template.UpstreamArtifactReceiptIds, draft.UpstreamArtifactReceiptIds);
        return differences;
    }

    /// <summary>
    /// Integer style allows surrounding whitespace and a leading sign, so " -3 " parses to -3,
    /// while "1,000" fails; the returned 0 is only a placeholder.
    /// </summary>
    static int ParseInteger(string value, string path, ICollection<OflValidationIssue> issues)
    {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)) return result;
        issues.Add(Issue("OFL_DOCUMENT_INVALID", path, "Enter a valid integer."));
        return 0;
    }

    /// <summary>
    /// Splits on line breaks, commas and semicolons, trims, drops empties and keeps the first of
    /// each ordinal duplicate: "a, b\r\nb;;c" gives ["a","b","c"], while "A" and "a" both stay.
    /// </summary>
    static string[] SplitIdentifiers(string value) =>
        value.Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Trim()).Where(item => item.Length > 0).Distinct(StringComparer.Ordinal).ToArray();

    static void AddDiff(ICollection<OflDraftDifference> differences, string path, object? template, object? draft)
    {
        string oldValue = Format(template);
        string newValue = Format(draft);
        if (!string.Equals(oldValue, newValue, StringComparison.Ordinal))
            differences.Add(new OflDraftDifference { Path = path, TemplateValue = oldValue, DraftValue = newValue });
    }

    /// <summary>
    /// Null becomes "", so a null value and an empty string compare equal in AddDiff; a string is
    /// not IEnumerable&lt;string&gt; nor IFormattable, so it falls to ToString, while enums and
    /// ints use invariant formatting.
    /// </summary>
    static string Format(object? value) => value switch
    {
        null => "",
        IEnumerable<string> strings => string.Join(", ", strings),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    static OflValidationIssue Issue(string code, string path, string message) => new()
    {
        Code = code, Path = path, Message = message,
    };
}
