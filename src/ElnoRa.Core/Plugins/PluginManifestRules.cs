/*
 * Validates plugin manifests and the parameter values a task supplies, and works out which action,
 * parameters, automation, timeout and retry safety one invocation uses. ResolveAction is the hub:
 * a manifest without actions acts as one unnamed action built from its top-level members, while a
 * multi-action manifest needs a case-insensitively matching id, and the Effective methods add
 * inheritance on top of it. The validation methods collect ValidationIssue entries instead of
 * throwing, turning an action-resolution error into a single issue. Versions are parsed by a
 * semantic-version pattern into three-part Version values, with pre-release text compared
 * separately.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElnoRa.Core;

/// <summary>
/// Rules of the plugin manifest: versions, action lookup, the parameters, automation, timeout and
/// retry safety that apply to one invocation, and validation of a manifest and of a task's values.
/// A multi-action manifest shares its top-level parameters with every action.
/// </summary>
public static partial class PluginManifestRules
{
    /// <summary>
    /// The pattern requires a letter or digit first, followed by up to 127 letters, digits, '.',
    /// '_' or '-', so at most 128 characters; parameter keys are checked with this method too.
    /// </summary>
    public static bool IsValidActionId(string? value) =>
        !string.IsNullOrWhiteSpace(value) && IdentifierPattern().IsMatch(value);

    public static bool TryParseVersion(string? value, out Version version)
    {
        // The out value is set to 0.0.0 first, so it is defined even when parsing fails.
        version = new Version(0, 0, 0);
        // Null is treated as empty text and fails, and surrounding whitespace is ignored; only
        // major, minor and patch go into the Version, so "2.1.0-beta+7" gives 2.1.0 and its
        // suffixes are matched but dropped.
        var match = SemanticVersionPattern().Match(value?.Trim() ?? "");
        if (!match.Success) return false;
        // Each group is limited to nine digits by the pattern, so int.Parse cannot overflow.
        version = new Version(
            int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
            int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>Semantic-version order; a pre-release sorts before its release. Unparsable values sort first.</summary>
    public static int CompareVersions(string? left, string? right)
    {
        var leftValid = TryParseVersion(left, out var leftVersion);
        var rightValid = TryParseVersion(right, out var rightVersion);
        // If only one side parses, that side sorts after the other, e.g. ("abc", "1.0.0") returns
        // -1; if neither parses, the raw text is compared ordinally with null as empty.
        if (!leftValid || !rightValid)
            return leftValid == rightValid
                ? string.CompareOrdinal(left ?? "", right ?? "")
                : leftValid ? 1 : -1;
        var result = leftVersion.CompareTo(rightVersion);
        if (result != 0) return result;
        // Both values parsed, so neither is null here.
        var leftPre = PreRelease(left!);
        var rightPre = PreRelease(right!);
        // A side without pre-release text ranks higher: "1.0.0" against "1.0.0-rc" returns 1
        // because true.CompareTo(false) is 1, and two plain releases return 0.
        if (leftPre.Length == 0 || rightPre.Length == 0) return (leftPre.Length == 0).CompareTo(rightPre.Length == 0);
        // Two pre-release tags compare ordinally as whole strings rather than by dot-separated
        // parts, so "rc.10" sorts before "rc.2".
        return string.CompareOrdinal(leftPre, rightPre);
    }

    public static bool IsMultiAction(PluginManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // An empty Actions list counts as a single-action manifest, the same as null.
        return manifest.Actions is { Count: > 0 };
    }

    /// <summary>The action one invocation runs; a single-action manifest is its own (empty-id) action.</summary>
    public static PluginActionDefinition ResolveAction(PluginManifest manifest, string? actionId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The id is trimmed and null becomes empty before any check.
        var id = (actionId ?? "").Trim();
        if (!IsMultiAction(manifest))
        {
            // Naming an action on a manifest without actions is an error rather than being
            // ignored.
            if (id.Length > 0)
                throw new InvalidDataException($"Plugin {manifest.Id} has no actions; action {id} cannot be selected.");
            // The synthesized action copies the manifest's members and replaces null automation,
            // retry safety and parameters with defaults.
            return new PluginActionDefinition
            {
                Id = "",
                Name = manifest.Name,
                Description = manifest.Description,
                TimeoutSeconds = manifest.TimeoutSeconds,
                Automation = manifest.Automation ?? new(),
                RetrySafety = manifest.RetrySafety ?? new(),
                Parameters = manifest.Parameters ?? []
            };
        }
        if (id.Length == 0)
            throw new InvalidDataException($"Plugin {manifest.Id} has several actions; an action must be selected.");
        // Matching is case-insensitive, the same comparison ValidateManifest uses for its
        // uniqueness check; an unknown id throws.
        return manifest.Actions.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"Plugin {manifest.Id} does not declare action {id}.");
    }

    public static IReadOnlyList<PluginParameterDefinition> EffectiveParameters(PluginManifest manifest, string? actionId)
    {
        var action = ResolveAction(manifest, actionId);
        // A multi-action invocation gets the shared top-level parameters followed by the action's
        // own; a single-action manifest's parameters already are the top-level ones, so they are
        // not added twice.
        return IsMultiAction(manifest)
            ? [.. manifest.Parameters ?? [], .. action.Parameters ?? []]
            : action.Parameters;
    }

    public static PluginAutomationCapabilities EffectiveAutomation(PluginManifest manifest, string? actionId) =>
        ResolveAction(manifest, actionId).Automation ?? new();

    /// <summary>An action without its own timeout or retry declaration inherits the manifest's.</summary>
    public static int EffectiveTimeoutSeconds(PluginManifest manifest, string? actionId)
    {
        var action = ResolveAction(manifest, actionId);
        // A zero or negative action timeout falls back to the manifest's, e.g. an action with 0
        // under a manifest with 300 gives 300.
        return action.TimeoutSeconds > 0 ? action.TimeoutSeconds : manifest.TimeoutSeconds;
    }

    public static PluginRetrySafety EffectiveRetrySafety(PluginManifest manifest, string? actionId)
    {
        var action = ResolveAction(manifest, actionId);
        // The action's declaration is used only when it exists and names an OperationType other
        // than Unspecified; otherwise the manifest's applies, or a default when that is null.
        return action.RetrySafety is { OperationType: not PluginOperationType.Unspecified }
            ? action.RetrySafety
            : manifest.RetrySafety ?? new();
    }

    public static IReadOnlyList<ValidationIssue> ValidateManifest(
        PluginManifest manifest,
        string pluginDirectory,
        Version hostVersion,
        bool allowNoCapabilities)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(hostVersion);
        var issues = new List<ValidationIssue>();
        if (!IsValidPluginId(manifest.Id)) issues.Add(Issue("id", "The plugin ID may only contain letters, digits, '.', '_' and '-'."));
        if (string.IsNullOrWhiteSpace(manifest.Name)) issues.Add(Issue("name", "The plugin name must not be empty."));
        if (!TryParseVersion(manifest.Version, out _)) issues.Add(Issue("version", "The plugin version must be a semantic version, for example 1.0.0."));
        // Requiring Path.GetFileName to equal the whole value refuses directory parts such as
        // "bin\\tool.exe"; the file's existence is checked only once the name is well formed.
        if (string.IsNullOrWhiteSpace(manifest.EntryPoint) || Path.GetFileName(manifest.EntryPoint) != manifest.EntryPoint)
            issues.Add(Issue("entryPoint", "The entry point must be a file name inside the plugin directory."));
        else if (!File.Exists(Path.Combine(pluginDirectory, manifest.EntryPoint)))
            issues.Add(Issue("entryPoint", "The entry point does not exist: " + manifest.EntryPoint));
        if (!TryParseVersion(manifest.MinimumHostVersion, out var minimumHost))
            issues.Add(Issue("minimumHostVersion", "The minimum host version must be a semantic version."));
        else if (new Version(hostVersion.Major, hostVersion.Minor, Math.Max(0, hostVersion.Build)) < minimumHost)
            issues.Add(Issue("minimumHostVersion", $"The plugin requires ElnoRa {manifest.MinimumHostVersion} or later."));
        // The top-level timeout must be positive, while an action timeout may be 0 and then
        // inherits it through EffectiveTimeoutSeconds.
        if (manifest.TimeoutSeconds < 1) issues.Add(Issue("timeoutSeconds", "The plugin timeout must be at least 1 second."));
        ValidateParameterDefinitions(manifest.Parameters ?? [], "parameters", issues);
        if (manifest.Actions is not null)
        {
            // Ids compare case-insensitively, as in ResolveAction, so "Run" and "run" collide.
            if (manifest.Actions.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Actions.Count)
                issues.Add(Issue("actions", "Action IDs must be unique."));
            foreach (var action in manifest.Actions)
            {
                if (!IsValidActionId(action.Id)) issues.Add(Issue("actions", "The plugin action ID format is invalid: " + action.Id));
                if (string.IsNullOrWhiteSpace(action.Name)) issues.Add(Issue("actions", "Every action must have a name."));
                if (action.TimeoutSeconds < 0) issues.Add(Issue("actions", "An action timeout must not be negative."));
                // Each action's combined list is checked, so an action key that repeats a shared
                // key is reported as a duplicate under that action's field.
                ValidateParameterDefinitions([.. manifest.Parameters ?? [], .. action.Parameters ?? []], "actions." + action.Id + ".parameters", issues);
            }
        }
        // Unless allowNoCapabilities is set, a manifest must offer top-level parameters, at least
        // one action, or folder-selection-queue automation.
        if (!allowNoCapabilities && (manifest.Parameters ?? []).Count == 0 && !IsMultiAction(manifest)
            && manifest.Automation?.FolderSelectionQueue != true)
            issues.Add(Issue("automation", "The plugin manifest declares no capabilities: no parameters, actions or automation."));
        return issues;
    }

    /// <summary>
    /// Checks a task's parameter values against the invocation's parameters. Password parameters
    /// are only accepted as credential references; with <paramref name="requirePaths"/> file and
    /// folder values must exist.
    /// </summary>
    public static IReadOnlyList<ValidationIssue> ValidateParameterValues(
        PluginManifest manifest,
        string? actionId,
        IReadOnlyDictionary<string, JsonElement> values,
        IReadOnlyDictionary<string, string> credentialIds,
        bool requirePaths = true)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(credentialIds);
        IReadOnlyList<PluginParameterDefinition> parameters;
        try
        {
            // A missing, unexpected or unknown action becomes the only issue returned.
            parameters = EffectiveParameters(manifest, actionId);
        }
        catch (InvalidDataException exception)
        {
            return [new ValidationIssue("pluginActionId", "OF-PLUGIN-001", exception.Message)];
        }
        var issues = new List<ValidationIssue>();
        var known = parameters.Select(item => item.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys compare case-insensitively, and an undeclared key is reported once even when it
        // appears both as a value and as a credential reference.
        foreach (var key in values.Keys.Concat(credentialIds.Keys).Where(key => !known.Contains(key)).Distinct(StringComparer.OrdinalIgnoreCase))
            issues.Add(Issue("pluginParameters." + key, "The plugin does not declare parameter " + key + "."));
        foreach (var parameter in parameters)
        {
            var field = "pluginParameters." + parameter.Key;
            // A password may only arrive as a credential id: a plain value is an error, and a
            // required password needs a non-blank credential id.
            if (parameter.Type == PluginParameterType.Password)
            {
                if (values.ContainsKey(parameter.Key))
                    issues.Add(Issue(field, parameter.Label + ": a password must be stored as a Windows credential, not as a plain value."));
                if (parameter.Required && (!credentialIds.TryGetValue(parameter.Key, out var credentialId) || string.IsNullOrWhiteSpace(credentialId)))
                    issues.Add(new ValidationIssue(field, "OF-CRED-001", parameter.Label + ": a credential is required."));
                continue;
            }
            // A missing, null or undefined value fails only when the parameter is required and has
            // no default value.
            if (!values.TryGetValue(parameter.Key, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                if (parameter.Required && parameter.DefaultValue is null)
                    issues.Add(Issue(field, parameter.Label + " is required."));
                continue;
            }
            var message = ValidateValue(parameter, value, requirePaths);
            if (message is not null) issues.Add(Issue(field, parameter.Label + ": " + message));
        }
        return issues;
    }

    /// <summary>The folder selection queue may only drive a plugin invocation that declares it.</summary>
    public static IReadOnlyList<ValidationIssue> ValidateTaskAutomation(PluginManifest manifest, TaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Only tasks driven by the folder selection queue are checked; every other mode returns no
        // issues.
        if (task.InputPathHandlingMode != InputPathHandlingMode.FolderSelectionQueue) return [];
        try
        {
            return EffectiveAutomation(manifest, task.PluginActionId).FolderSelectionQueue
                ? []
                : [new ValidationIssue("inputPathHandlingMode", "OF-PLUGIN-001",
                    "The plugin manifest does not declare automation.folderSelectionQueue, so the folder selection queue cannot drive it.")];
        }
        catch (InvalidDataException exception)
        {
            return [new ValidationIssue("pluginActionId", "OF-PLUGIN-001", exception.Message)];
        }
    }

    private static string? ValidateValue(PluginParameterDefinition parameter, JsonElement value, bool requirePaths)
    {
        // Boolean and Number are judged by JSON kind alone; every other type must be a JSON
        // string.
        switch (parameter.Type)
        {
            case PluginParameterType.Boolean:
                return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : "must be true or false.";
            case PluginParameterType.Number:
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number)) return "must be a number.";
                // Bounds are inclusive: with minimum 1 and maximum 10, 0 and 11 fail while 1 and
                // 10 pass.
                if (parameter.Minimum is { } minimum && number < minimum) return $"must be at least {minimum.ToString(CultureInfo.InvariantCulture)}.";
                if (parameter.Maximum is { } maximum && number > maximum) return $"must be at most {maximum.ToString(CultureInfo.InvariantCulture)}.";
                return null;
        }
        if (value.ValueKind != JsonValueKind.String) return "must be text.";
        var text = value.GetString() ?? "";
        // Blank text is refused for required parameters here, because an empty string is present
        // and passes the missing-value test in ValidateParameterValues.
        if (parameter.Required && string.IsNullOrWhiteSpace(text)) return "is required.";
        switch (parameter.Type)
        {
            case PluginParameterType.Select:
                // Options must match exactly, with case-sensitive comparison.
                return parameter.Options.Contains(text, StringComparer.Ordinal) ? null : "must be one of " + string.Join(", ", parameter.Options) + ".";
            case PluginParameterType.File:
                // Each listed extension is normalized and compared case-insensitively with the
                // value's extension, so "xlsx", ".xlsx" and "*.xlsx" all accept "report.XLSX"; an
                // empty list accepts any extension.
                if (parameter.Extensions.Count > 0 && !parameter.Extensions.Any(item =>
                        string.Equals(NormalizeExtension(item), Path.GetExtension(text), StringComparison.OrdinalIgnoreCase)))
                    return "the file type must be " + string.Join(", ", parameter.Extensions) + ".";
                // With requirePaths false only the extension is checked, not whether the file
                // exists.
                return requirePaths && !File.Exists(text) ? "the file does not exist: " + text : null;
            case PluginParameterType.Folder:
                return requirePaths && !Directory.Exists(text) ? "the folder does not exist: " + text : null;
            default:
                return null;
        }
    }

    private static void ValidateParameterDefinitions(IReadOnlyList<PluginParameterDefinition> parameters, string field, ICollection<ValidationIssue> issues)
    {
        // Parameter keys follow the same identifier pattern as action ids.
        if (parameters.Any(item => !IsValidActionId(item.Key)))
            issues.Add(Issue(field, "Every parameter needs a key of letters, digits, '.', '_' or '-'."));
        if (parameters.Select(item => item.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != parameters.Count)
            issues.Add(Issue(field, "Parameter keys must be unique."));
        // Every non-password parameter must name a command-line argument; passwords are exempt.
        if (parameters.Any(item => item.Type != PluginParameterType.Password && string.IsNullOrWhiteSpace(item.ArgumentName)))
            issues.Add(Issue(field, "Every non-password parameter needs a command-line argument name."));
        if (parameters.Any(item => item.Type == PluginParameterType.Select && (item.Options ?? []).Count == 0))
            issues.Add(Issue(field, "A select parameter must list its options."));
        // A comparison involving a missing bound is false under C#'s lifted operators, so this
        // applies only when both bounds are set.
        if (parameters.Any(item => item.Minimum > item.Maximum))
            issues.Add(Issue(field, "A parameter minimum must not exceed its maximum."));
    }

    /// <summary>
    /// Adds an explicit 128-character cap, which the pattern's own length limit already matches.
    /// </summary>
    private static bool IsValidPluginId(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && IdentifierPattern().IsMatch(value);

    /// <summary>
    /// A leading '*' is dropped and a missing dot added, e.g. "*.csv" and "csv" both become ".csv".
    /// </summary>
    private static string NormalizeExtension(string value) =>
        value.Trim().TrimStart('*').StartsWith('.') ? value.Trim().TrimStart('*') : "." + value.Trim();

    private static string PreRelease(string value)
    {
        var text = value.Trim();
        // Build metadata after the first '+' is removed before the first '-' is searched for, so
        // "1.0.0-rc.1+build-7" yields "rc.1".
        var plus = text.IndexOf('+');
        if (plus >= 0) text = text[..plus];
        var dash = text.IndexOf('-');
        return dash < 0 ? "" : text[(dash + 1)..];
    }

    private static ValidationIssue Issue(string field, string message) => new(field, "OF-PLUGIN-001", message);

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierPattern();

    [GeneratedRegex(@"^(\d{1,9})\.(\d{1,9})\.(\d{1,9})(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex SemanticVersionPattern();
}
