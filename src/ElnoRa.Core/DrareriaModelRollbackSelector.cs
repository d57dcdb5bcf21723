/*
 * Chooses the model snapshot to roll back to: the newest candidate whose snapshot seal verifies
 * and whose promotion approval verifies against a trusted ES256 key and names that snapshot. Its
 * evidence cutoff must also be strictly earlier than the current model's. The result code says
 * whether the current model was invalid, no candidate qualified, or one was selected.
 */
namespace ElnoRa.Core;

public sealed record DrareriaModelRollbackSelection(bool Succeeded, string Code, DrareriaModelSnapshot? Model);

internal static class DrareriaModelRollbackSelector
{
    internal static DrareriaModelRollbackSelection SelectVerifiedPrevious(
        DrareriaModelSnapshot current,
        IReadOnlyList<DrareriaVerifiedModelCandidate> candidates,
        IReadOnlyDictionary<string, DrareriaTrustedEs256PublicKey> trustedKeysByIdentity)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (!VerifySeal(current))
            return new(false, "DRARERIA_MODEL_CURRENT_INVALID", null);
        var model = (candidates ?? Array.Empty<DrareriaVerifiedModelCandidate>())
            .Where(item => item is not null && VerifySeal(item.Model) &&
                trustedKeysByIdentity is not null &&
                trustedKeysByIdentity.TryGetValue(item.Promotion.Issuer + "|" + item.Promotion.KeyId, out var key) &&
                DrareriaModelGovernanceLedger.Verify(item.Promotion, key) &&
                item.Promotion.State == DrareriaModelPromotionState.Approved &&
                item.Promotion.ModelId == item.Model.ModelId && item.Promotion.ModelHash == item.Model.ContentHash &&
                item.Model.ContentHash != current.ContentHash &&
                item.Model.EvidenceCutoffUtc < current.EvidenceCutoffUtc)
            .Select(item => item.Model)
            .OrderByDescending(item => item.EvidenceCutoffUtc)
            .ThenBy(item => item.ModelId, StringComparer.Ordinal)
            .FirstOrDefault();
        return model is null
            ? new(false, "DRARERIA_MODEL_NO_VERIFIED_PREVIOUS", null)
            : new(true, "DRARERIA_MODEL_VERIFIED_PREVIOUS_SELECTED", model);
    }
    private static bool VerifySeal(DrareriaModelSnapshot model)
    {
        if (model is null) return false;
        try
        {
            // Re-seals with ModelId and ContentHash cleared and requires both to come back
            // unchanged; a throwing seal counts as unverified.
            var expected = DrareriaRouteDecisionAlgorithm.Seal(model with { ModelId = "", ContentHash = "" });
            return model.ModelId == expected.ModelId && model.ContentHash == expected.ContentHash;
        }
        catch (ArgumentException) { return false; }
    }
}
