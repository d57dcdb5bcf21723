/*
 * Converts OFL intent documents to and from camelCase JSON, with enums written as camelCase
 * strings, and holds the outcome of parsing and draft validation. Parse runs a fixed sequence of
 * checks and stops at the first failure with a single issue: size, strict syntax, object root, a
 * recursive duplicate-property scan, the required shape of the root and its enginePolicy, and only
 * then typed deserialization. Each later step indexes or enumerates elements that earlier steps
 * have proved present and of the right kind. OflDraftLifecycle maps draft states to the string
 * codes they are stored under and back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public static class OflAuthoringDocumentCodec
{
    /// <summary>
    /// The limit is counted in UTF-8 bytes of the whole text, not in characters, so non-ASCII
    /// content reaches it sooner.
    /// </summary>
    public const int MaximumUtf8Bytes = 65536;
    /// <summary>
    /// Serialize and Parse share these options, so a serialized document reads back under the same
    /// property names. When reading, enums are accepted either as camelCase names or as integers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    /// <summary>
    /// Every name listed must be present on the root object, and ValidateShape then checks each
    /// one's JSON kind. Names that are not listed are not rejected by the shape check.
    /// </summary>
    private static readonly string[] RequiredRootProperties =
    {
        "schemaVersion",
        "capabilityId",
        "actionId",
        "parameterSchemaVersion",
        "parameterDigest",
        "enginePolicy",
        "inputDigest",
        "expectedOutcome",
        "constraintsDigest",
        "riskLevel",
        "upstreamArtifactReceiptIds"
    };

    private static readonly string[] RequiredEnginePolicyProperties =
    {
        "schemaVersion",
        "version",
        "mode",
        "requiredEngine",
        "allowedEngines",
        "preferredEngine"
    };

    public static string Serialize(OflIntentDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return JsonSerializer.Serialize(document, Options);
    }

    public static OflDocumentParseResult Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Reject("OFL_DOCUMENT_INVALID", "$", "An OFL JSON document is required.");
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumUtf8Bytes)
            return Reject("OFL_DOCUMENT_TOO_LARGE", "$", $"The OFL document exceeds {MaximumUtf8Bytes} UTF-8 bytes.");

        try
        {
            // The settings are strict: trailing commas and comments are errors, and nesting beyond
            // 16 levels throws JsonException, which the catch below turns into an issue.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16
            });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return Reject("OFL_DOCUMENT_INVALID", "$", "The OFL document root must be an object.");

            // The duplicate scan must run before ValidateShape, whose dictionary construction
            // would throw on a repeated name instead of reporting it.
            var duplicate = FindDuplicateProperty(document.RootElement, "$", 0);
            if (duplicate is not null)
                return new OflDocumentParseResult { Issues = [duplicate] };

            var shape = ValidateShape(document.RootElement);
            if (shape is not null) return new OflDocumentParseResult { Issues = [shape] };

            // The text is parsed a second time here, now into the typed document. Conversion
            // errors surface as JsonException and land in the catch.
            var decoded = JsonSerializer.Deserialize<OflIntentDocument>(json, Options);
            return decoded is null
                ? Reject("OFL_DOCUMENT_INVALID", "$", "The OFL document could not be decoded.")
                : new OflDocumentParseResult { Succeeded = true, Document = decoded };
        }
        catch (JsonException exception)
        {
            return Reject("OFL_DOCUMENT_INVALID", NormalizeJsonPath(exception.Path), "The OFL document is not valid strict JSON.");
        }
    }

    /// <summary>
    /// Returns the first shape problem found, or null. Presence is checked before kinds because
    /// RequireKinds indexes the dictionary directly. enginePolicy is proved an object before its
    /// properties are enumerated, and both arrays are proved arrays before their items are checked.
    /// </summary>
    private static OflValidationIssue? ValidateShape(JsonElement root)
    {
        var rootProperties = RequireProperties(root, RequiredRootProperties, "$", out var properties);
        if (rootProperties is not null) return rootProperties;

        var rootKinds = RequireKinds(properties, "$",
            ("schemaVersion", JsonValueKind.Number),
            ("capabilityId", JsonValueKind.String),
            ("actionId", JsonValueKind.String),
            ("parameterSchemaVersion", JsonValueKind.String),
            ("parameterDigest", JsonValueKind.String),
            ("enginePolicy", JsonValueKind.Object),
            ("inputDigest", JsonValueKind.String),
            ("expectedOutcome", JsonValueKind.String),
            ("constraintsDigest", JsonValueKind.String),
            ("riskLevel", JsonValueKind.Number),
            ("upstreamArtifactReceiptIds", JsonValueKind.Array));
        if (rootKinds is not null) return rootKinds;

        var policyProperties = RequireProperties(properties["enginePolicy"], RequiredEnginePolicyProperties, "$.enginePolicy", out var policy);
        if (policyProperties is not null) return policyProperties;

        var policyKinds = RequireKinds(policy, "$.enginePolicy",
            ("schemaVersion", JsonValueKind.Number),
            ("version", JsonValueKind.Number),
            ("mode", JsonValueKind.String),
            ("requiredEngine", JsonValueKind.String),
            ("allowedEngines", JsonValueKind.Array),
            ("preferredEngine", JsonValueKind.String));
        if (policyKinds is not null) return policyKinds;

        // Receipt ids are checked before allowed engines, so when both are wrong only the
        // receipt-id issue is reported.
        return RequireStringArray(properties["upstreamArtifactReceiptIds"], "$.upstreamArtifactReceiptIds")
            ?? RequireStringArray(policy["allowedEngines"], "$.enginePolicy.allowedEngines");
    }

    private static OflValidationIssue? RequireProperties(
        JsonElement value,
        IEnumerable<string> requiredNames,
        string path,
        out IReadOnlyDictionary<string, JsonElement> properties)
    {
        // Keys compare ordinally, so property names match case-sensitively. A missing name is
        // reported by the first absent entry in requiredNames order, with a path such as
        // $.enginePolicy.mode.
        var dictionary = value.EnumerateObject().ToDictionary(item => item.Name, item => item.Value, StringComparer.Ordinal);
        properties = dictionary;
        foreach (var name in requiredNames)
        {
            if (!dictionary.ContainsKey(name))
            {
                return Issue(
                    "OFL_DOCUMENT_INVALID",
                    path + "." + name,
                    "A required OFL property is missing.");
            }
        }
        return null;
    }

    private static OflValidationIssue? RequireKinds(
        IReadOnlyDictionary<string, JsonElement> properties,
        string path,
        params (string Name, JsonValueKind Kind)[] requirements)
    {
        foreach (var requirement in requirements)
        {
            // Every name passed in must already be in properties, or the indexer throws
            // KeyNotFoundException. The message lowercases the kind name, giving for example "must
            // be a JSON array".
            if (properties[requirement.Name].ValueKind != requirement.Kind)
            {
                return Issue(
                    "OFL_DOCUMENT_INVALID",
                    path + "." + requirement.Name,
                    "The OFL property must be a JSON " + requirement.Kind.ToString().ToLowerInvariant() + ".");
            }
        }
        return null;
    }

    private static OflValidationIssue? RequireStringArray(JsonElement value, string path)
    {
        // The index counts items so that the issue path points at the offending element, for
        // example $.enginePolicy.allowedEngines[2] for the third item. An empty array passes.
        var index = 0;
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                return Issue("OFL_DOCUMENT_INVALID", $"{path}[{index}]", "OFL identifier arrays may contain strings only.");
            }
            index++;
        }
        return null;
    }

    private static OflValidationIssue? FindDuplicateProperty(JsonElement value, string path, int depth)
    {
        // Depth is 0 at the root, and each object property or array item below it adds one.
        if (depth > 16)
            return Issue("OFL_DOCUMENT_INVALID", path, "The OFL document exceeds the supported nesting depth.");

        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                var propertyPath = path + "." + property.Name;
                // Names compare ordinally, so "a" and "A" are distinct. The check runs per object,
                // so the same name may appear in sibling objects. The first duplicate in document
                // order is returned with its full path.
                if (!names.Add(property.Name))
                {
                    return Issue(
                        "OFL_DOCUMENT_DUPLICATE_FIELD",
                        propertyPath,
                        "Duplicate JSON properties are not allowed in OFL documents.");
                }
                var issue = FindDuplicateProperty(property.Value, propertyPath, depth + 1);
                if (issue is not null) return issue;
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
            {
                var issue = FindDuplicateProperty(item, $"{path}[{index}]", depth + 1);
                if (issue is not null) return issue;
                index++;
            }
        }

        return null;
    }

    private static OflDocumentParseResult Reject(string code, string path, string message)
        => new() { Issues = [Issue(code, path, message)] };

    private static OflValidationIssue Issue(string code, string path, string message)
        => new() { Code = code, Path = path, Message = message };

    /// <summary>
    /// Falls back to the root path when the serializer's exception carries no path.
    /// </summary>
    private static string NormalizeJsonPath(string? path)
        => string.IsNullOrWhiteSpace(path) ? "$" : path;
}

/// <summary>
/// As built by Parse, Succeeded is true only alongside a decoded Document. On failure Document is
/// null and Issues holds the single reason.
/// </summary>
public sealed record OflDocumentParseResult
{
    public bool Succeeded { get; init; }
    public OflIntentDocument? Document { get; init; }
    public IReadOnlyList<OflValidationIssue> Issues { get; init; } = [];
}

public sealed record OflDraftValidationResult
{
    public bool Succeeded { get; init; }
    public OflIntentDocument? NormalizedDocument { get; init; }
    public IReadOnlyList<OflValidationIssue> Issues { get; init; } = [];
}

public static class OflDraftLifecycle
{
    public const string BusinessDraftCode = "business-draft";
    public const string ValidatedNotAuthorizedCode = "validated-not-authorized";
    public const string ReviewedDraftCode = "reviewed-draft";

    /// <summary>
    /// Code and Parse are inverses over the three defined states, so a state survives being stored
    /// as text. An undefined enum value throws ArgumentOutOfRangeException.
    /// </summary>
    public static string Code(OflDraftLifecycleState state) => state switch
    {
        OflDraftLifecycleState.BusinessDraft => BusinessDraftCode,
        OflDraftLifecycleState.ValidatedNotAuthorized => ValidatedNotAuthorizedCode,
        OflDraftLifecycleState.ReviewedDraft => ReviewedDraftCode,
        _ => throw new ArgumentOutOfRangeException(nameof(state))
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Any other text, including null, throws
    /// InvalidDataException rather than defaulting to a state.
    /// </summary>
    public static OflDraftLifecycleState Parse(string code) => code switch
    {
        BusinessDraftCode => OflDraftLifecycleState.BusinessDraft,
        ValidatedNotAuthorizedCode => OflDraftLifecycleState.ValidatedNotAuthorized,
        ReviewedDraftCode => OflDraftLifecycleState.ReviewedDraft,
        _ => throw new InvalidDataException("Recorded OFL draft lifecycle state is unsupported.")
    };
}
