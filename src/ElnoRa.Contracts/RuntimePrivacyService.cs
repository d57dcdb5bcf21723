using System.Text;

namespace ElnoRa.Contracts;

/// <summary>
/// Removes inline VBA code and module source text from an attempt's context.json once the attempt is
/// over (the database twin is <c>ElnoRaRepository.RedactInlineSourceFromCompletedRun</c>). The hashes
/// and everything else the Agent re-reads at completion stay as they are.
/// </summary>
public static class RuntimePrivacyService
{
    /// <summary>
    /// Does nothing when the runtime directory is blank, context.json is absent, or no source text
    /// is left; otherwise it rewrites the file with only the source fields blanked.
    /// </summary>
    public static void RedactInlineSource(RuntimeContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (string.IsNullOrWhiteSpace(context.RuntimeDirectory))
        {
            return;
        }
        var path = Path.Combine(context.RuntimeDirectory, "context.json");
        if (!File.Exists(path))
        {
            return;
        }
        // The file may have been rewritten during the attempt (resolved inputs): redact what is stored.
        var stored = ElnoRaJson.Deserialize<RuntimeContext>(File.ReadAllText(path, Encoding.UTF8));
        // Returning here when everything is already empty makes a second call a no-op that never
        // touches the file.
        if (string.IsNullOrEmpty(stored.InlineVbaCode)
            && stored.VbaModules.All(item => string.IsNullOrEmpty(item.SourceCode)))
        {
            return;
        }
        var redacted = stored with
        {
            InlineVbaCode = "",
            VbaModules = [.. stored.VbaModules.Select(item => item with { SourceCode = "" })]
        };
        // A uniquely named sibling file is written first and then moved over context.json, so the
        // original is only replaced by a fully written file.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        // The encoding is UTF-8 without a byte-order mark.
        File.WriteAllText(temporary, ElnoRaJson.Serialize(redacted), new UTF8Encoding(false));
        File.Move(temporary, path, overwrite: true);
    }
}
