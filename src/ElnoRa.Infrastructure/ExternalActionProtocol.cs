using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Plans each external (plugin) invocation of a run before the Worker starts, and seals the
/// evidence the Worker reports for it.
/// </summary>
public static class ExternalActionProtocol
{
    /// <summary>
    /// With no plugin the result is an empty plan list. The i-th plan, 1-based, gets ActionId
    /// "ea-{run id without dashes}-" followed by i padded to six digits, for example "...-000003"
    /// for the third folder.
    /// </summary>
    public static RuntimeContext AttachPlans(RuntimeContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (context.Plugin is null) return context with { ExternalActions = [] };
        PluginRetrySafety? retrySafety;
        try
        {
            retrySafety = PluginManifestRules.EffectiveRetrySafety(context.Plugin.Manifest, context.PluginActionId);
        }
        catch (InvalidDataException)
        {
            retrySafety = null;
        }
        // A folder-selection queue invokes the plugin once per folder; every other plugin run once.
        IReadOnlyList<string> discriminators = context.InputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue
            ? [.. context.InputPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => Path.GetFullPath(path.Trim()))]
            : [""];
        var total = discriminators.Count;
        var plans = discriminators.Select((discriminator, offset) =>
        {
            var index = offset + 1;
            var plan = new ExternalActionPlanDocument
            {
                ActionId = $"ea-{context.TaskRunId:N}-{index:D6}",
                TaskRunId = context.TaskRunId,
                InvocationIndex = index,
                InvocationTotal = total,
                InvocationDiscriminator = discriminator,
                PluginId = context.Plugin.Id,
                PluginVersion = context.Plugin.Version,
                PluginActionId = context.PluginActionId,
                OperationType = retrySafety?.OperationType ?? PluginOperationType.Unspecified,
                SafeToRetry = retrySafety?.SafeToRetry ?? false,
                SupportsIdempotencyKey = retrySafety?.SupportsIdempotencyKey ?? false,
                IdempotencyKey = PluginIdempotency.ForInvocation(context.IdempotencyKey, index, total)
            };
            // Besides the plan fields, the hash also covers the manifest hash and the plugin
            // parameters. Changing either one produces a different RequestHash for the same index.
            return plan with
            {
                RequestHash = DrareriaCanonicalDigest.Sha256(new
                {
                    plan.TaskRunId,
                    plan.InvocationIndex,
                    plan.InvocationTotal,
                    plan.InvocationDiscriminator,
                    plan.PluginId,
                    plan.PluginVersion,
                    context.Plugin.ManifestHash,
                    plan.PluginActionId,
                    plan.OperationType,
                    plan.IdempotencyKey,
                    context.PluginParameters
                })
            };
        }).ToArray();
        return context with { ExternalActions = plans };
    }

    /// <summary>
    /// The digest is computed with EvidenceDigest blanked. Resealing sealed evidence therefore
    /// gives the same value, and a check must blank the field before recomputing it.
    /// </summary>
    public static ExternalActionEvidenceDocument SealEvidence(ExternalActionEvidenceDocument evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var unsealed = evidence with { EvidenceDigest = "" };
        return unsealed with { EvidenceDigest = DrareriaCanonicalDigest.Sha256(unsealed) };
    }
}
