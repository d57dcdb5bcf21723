/*
 * Update service that never updates. GetStatus wording depends on whether the manifest enables
 * updates, with a null manifest treated as not enabled; CheckForUpdates always returns a failed
 * result with no steps.
 */
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Application;

public sealed class DisabledUpdateService : IUpdateService
{
    public string GetStatus(ProductManifest manifest)
        => manifest?.Update.Enabled == true ? "Update service not configured" : "Online updates are not enabled yet";
    public OperationResult CheckForUpdates(ProductManifest manifest, string correlationId)
        => new() { Succeeded = false, Code = "UPDATE_NOT_CONFIGURED", Message = "Online updates are not enabled in this version.", Details = "update.enabled=false or no update provider", SuggestedAction = "You can use a local release package to upgrade.", CorrelationId = correlationId, RolledBack = false, Steps = Array.Empty<OperationStep>() };
}
