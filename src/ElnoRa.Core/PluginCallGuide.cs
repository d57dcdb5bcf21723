/*
 * Renders a Markdown usage guide for a plugin manifest: a title with metadata bullets, then one
 * invocation block for a single-action plugin or one block per action for a multi-action plugin.
 * Build writes the headings and hands each block to AppendInvocation, which asks
 * PluginManifestRules for the effective parameters, timeout and retry safety. Each
 * manifest-supplied text goes through one of three escapers, chosen by where it lands: plain
 * Markdown, inline code spans or table cells.
 */
using System;
using System.Linq;
using System.Text;

namespace ElnoRa.Core;

public static class PluginCallGuide
{
    public static string Build(PluginManifest manifest, string? actionId = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var output = new StringBuilder(4096);
        output.Append("# ").Append(Escape(manifest.Name)).AppendLine(" usage guide");
        output.AppendLine();
        output.Append("- Plugin ID: `").Append(EscapeCode(manifest.Id)).AppendLine("`");
        output.Append("- Version: `").Append(EscapeCode(manifest.Version)).AppendLine("`");
        output.Append("- Main EXE: `").Append(EscapeCode(manifest.EntryPoint)).AppendLine("`");
        output.Append("- Manifest: `").Append(EscapeCode(manifest.SchemaVersion)).AppendLine("`");
        output.AppendLine();
        if (!string.IsNullOrWhiteSpace(manifest.Description))
        {
            output.AppendLine(Escape(manifest.Description));
            output.AppendLine();
        }

        // For a single-action plugin the actionId argument is ignored, and AppendInvocation gets a
        // null action, so the rules are queried with an empty action id.
        if (!PluginManifestRules.IsMultiAction(manifest))
        {
            AppendInvocation(output, manifest, action: null);
            return output.ToString();
        }

        // With no actionId, the declared actions are documented in manifest order, and a null
        // Actions list yields only the header. With an actionId, only the action returned by
        // ResolveAction is documented.
        var actions = string.IsNullOrWhiteSpace(actionId)
            ? (manifest.Actions ?? Array.Empty<PluginActionDefinition>()).ToArray()
            : [PluginManifestRules.ResolveAction(manifest, actionId)];
        foreach (var action in actions)
        {
            output.Append("## ").Append(Escape(action.Name)).Append(" (`")
                .Append(EscapeCode(action.Id)).AppendLine("`)");
            output.AppendLine();
            if (!string.IsNullOrWhiteSpace(action.Description))
            {
                output.AppendLine(Escape(action.Description));
                output.AppendLine();
            }

            AppendInvocation(output, manifest, action);
        }

        return output.ToString();
    }

    private static void AppendInvocation(
        StringBuilder output,
        PluginManifest manifest,
        PluginActionDefinition? action)
    {
        var actionId = action?.Id ?? string.Empty;
        var parameters = PluginManifestRules.EffectiveParameters(manifest, actionId);
        output.AppendLine("### ElnoRa integration");
        output.AppendLine();
        output.AppendLine(action is null
            ? "Select this plugin in \"Plugin task\" and configure the parameters."
            : "Select the action `" + EscapeCode(action.Id) + "` in \"Plugin task\" " +
              "and configure the parameters.");
        output.AppendLine();
        output.AppendLine("### Invocation format");
        output.AppendLine();
        // The whole command line is one code span. For example, a text parameter with argument
        // name --out and key path adds " --out <path>". A Boolean in Flag style named --verbose
        // adds only " --verbose", because its presence alone carries the value.
        output.Append('`').Append(EscapeCode(manifest.EntryPoint));
        if (action is not null)
        {
            output.Append(' ').Append("--elnora-action")
                .Append(' ').Append(EscapeCode(action.Id));
        }

        // Password parameters stay off the command line, but the table below still lists them as
        // passed over the secure pipeline.
        foreach (var parameter in parameters.Where(item => item.Type != PluginParameterType.Password))
        {
            output.Append(' ').Append(EscapeCode(parameter.ArgumentName));
            if (parameter.Type != PluginParameterType.Boolean ||
                parameter.BooleanStyle != PluginBooleanStyle.Flag)
            {
                output.Append(" <").Append(EscapeCode(parameter.Key)).Append('>');
            }
        }

        output.AppendLine("`");
        output.AppendLine();
        output.AppendLine("### Parameters");
        output.AppendLine();
        // The count includes password parameters, so the no-parameters sentence appears only when
        // there are none at all.
        if (parameters.Count == 0)
        {
            output.AppendLine("This invocation has no business parameters.");
        }
        else
        {
            output.AppendLine("| Key | Command line | Type | Required | Description |");
            output.AppendLine("|---|---|---|---|---|");
            foreach (var parameter in parameters)
            {
                var commandLine = parameter.Type == PluginParameterType.Password
                    ? "Passed over the secure pipeline"
                    : "`" + EscapeCode(parameter.ArgumentName) + "`";
                output.Append("| `").Append(EscapeCode(parameter.Key)).Append("` | ")
                    .Append(commandLine).Append(" | ")
                    .Append(parameter.Type).Append(" | ")
                    .Append(parameter.Required ? "Yes" : "No").Append(" | ")
                    .Append(EscapeTable(parameter.Description)).AppendLine(" |");
            }
        }

        // The timeout and retry facts use the same action id as the parameters, so each block
        // reports what the rules compute for that action.
        var safety = PluginManifestRules.EffectiveRetrySafety(manifest, actionId);
        output.AppendLine();
        output.Append("- Effective timeout: ")
            .Append(PluginManifestRules.EffectiveTimeoutSeconds(manifest, actionId))
            .AppendLine(" seconds");
        output.Append("- Operation type: ").AppendLine(safety.OperationType.ToString());
        output.Append("- Automatic retry: ").AppendLine(safety.SafeToRetry
            ? "Allowed (still bound by the ElnoRa policy)"
            : "Not allowed");
        output.Append("- Idempotency key: ").AppendLine(safety.SupportsIdempotencyKey
            ? "Reads ELNORA_IDEMPOTENCY_KEY"
            : "Not declared");
        output.AppendLine();
    }

    /// <summary>
    /// The ampersand is replaced first, because replacing it later would turn a freshly produced
    /// "&amp;lt;" into "&amp;amp;lt;". For example, "A &amp; &lt;B&gt;" becomes "A &amp;amp;
    /// &amp;lt;B&amp;gt;". The '#' is backslash-escaped, and null becomes empty.
    /// </summary>
    private static string Escape(string? value) => (value ?? string.Empty)
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("#", "\\#", StringComparison.Ordinal);

    /// <summary>
    /// Backticks become apostrophes, so a value cannot close its surrounding code span early.
    /// </summary>
    private static string EscapeCode(string? value) => (value ?? string.Empty)
        .Replace("`", "'", StringComparison.Ordinal);

    /// <summary>
    /// A pipe would split the row into extra cells and a line break would end it, so both are
    /// neutralized after general escaping. A CRLF becomes two spaces.
    /// </summary>
    private static string EscapeTable(string? value) => Escape(value)
        .Replace("|", "\\|", StringComparison.Ordinal)
        .Replace("\r", " ", StringComparison.Ordinal)
        .Replace("\n", " ", StringComparison.Ordinal);
}
