/*
 * Builds a SHA-256 fingerprint of what a task run executes: the task's identity and macro
 * settings, any inline VBA code, the resolved modules and the resolved plugin. Equal inputs give
 * the same uppercase hex string.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Core;

public static class DrareriaEvidenceBinding
{
    public static string ImplementationDigest(TaskRunSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Inline code counts only when the macro source is InlineVba; otherwise this field is
        // empty.
        var inline = snapshot.Task.MacroSource == MacroSourceKind.InlineVba ? Hash(snapshot.Task.InlineVbaCode) : "";
        // Modules are sorted by ModuleId and then Version, so the order of the input list does not
        // change the digest.
        var modules = string.Join(",", snapshot.ResolvedVbaModules.OrderBy(item => item.ModuleId)
            .ThenBy(item => item.Version)
            .Select(item => $"{item.ModuleId:D}:{item.Version}:{item.Sha256}:{item.IsEntry}"));
        var plugin = snapshot.ResolvedPlugin;
        // A missing plugin adds empty fields instead of failing.
        return Hash(string.Join("|", new object[]
        {
            snapshot.Task.Id, snapshot.Task.Version, snapshot.Task.Engine, snapshot.Task.MacroRuntime,
            snapshot.Task.MacroSource, snapshot.Task.MacroEntry, snapshot.Task.MacroInvocationMode,
            inline, modules,
            plugin?.Id ?? "", plugin?.Version ?? "", plugin?.ManifestHash ?? "",
            plugin?.ContentHash ?? "", plugin?.Manifest.EntryPoint ?? ""
        }));
    }

    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? "")));
}
