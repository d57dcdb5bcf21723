/*
 * Seals run-intent snapshots, bound-run snapshots and environment fingerprints. Each is sealed by
 * blanking its id and hash, normalizing selected fields, hashing the canonical form and deriving a
 * prefixed id from the first 16 hex digits of that hash. Verify reseals a copy and compares the
 * stored id and hash ordinally, and for both snapshot kinds it also requires
 * LegacyEnginePolicyMapper.Verify to accept the engine policy.
 */
namespace ElnoRa.Core;

public static class DrareriaExecutionContractBuilder
{
    public static RunIntentSnapshot Seal(RunIntentSnapshot draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Id and hash are blanked before hashing so the digest never covers itself, which also
        // makes resealing an already sealed value give the same result.
        var unsigned = draft with { SnapshotId = "", ContentHash = "", UpstreamArtifactReceiptIds = Sorted(draft.UpstreamArtifactReceiptIds) };
        var hash = DrareriaCanonicalDigest.Sha256(unsigned);
        // The slice skips the 7-character "sha256:" prefix and keeps 16 hex digits, e.g.
        // "sha256:0123456789abcdef…" gives "intent-0123456789abcdef".
        return unsigned with { SnapshotId = "intent-" + hash["sha256:".Length..][..16], ContentHash = hash };
    }

    public static BoundRunSnapshot Seal(BoundRunSnapshot draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The embedded fingerprint is resealed first and its fresh id replaces
        // EnvironmentFingerprintId, so any change to the environment also changes the bound hash.
        var environment = Seal(draft.EnvironmentFingerprint with { FingerprintId = "", ContentHash = "" });
        var unsigned = draft with
        {
            SnapshotId = "",
            ContentHash = "",
            Engine = DrareriaEngineIds.Normalize(draft.Engine),
            EnvironmentFingerprintId = environment.FingerprintId,
            EnvironmentFingerprint = environment,
        };
        var hash = DrareriaCanonicalDigest.Sha256(unsigned);
        return unsigned with { SnapshotId = "bound-" + hash["sha256:".Length..][..16], ContentHash = hash };
    }

    public static EnvironmentFingerprint Seal(EnvironmentFingerprint draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var unsigned = draft with
        {
            FingerprintId = "",
            ContentHash = "",
            Engine = DrareriaEngineIds.Normalize(draft.Engine),
            FileExtensions = Sorted(draft.FileExtensions.Select(static item => item.Trim().ToLowerInvariant())),
            KnownAnomalyCategories = Sorted(draft.KnownAnomalyCategories),
        };
        var hash = DrareriaCanonicalDigest.Sha256(unsigned);
        return unsigned with { FingerprintId = "env-" + hash["sha256:".Length..][..16], ContentHash = hash };
    }

    public static bool Verify(RunIntentSnapshot value)
    {
        var clean = Seal(value with { SnapshotId = "", ContentHash = "" });
        // Because resealing normalizes first, a copy whose receipt ids differ only in order or
        // duplicates still verifies.
        return string.Equals(value.SnapshotId, clean.SnapshotId, StringComparison.Ordinal)
            && string.Equals(value.ContentHash, clean.ContentHash, StringComparison.Ordinal)
            && LegacyEnginePolicyMapper.Verify(value.EnginePolicy);
    }

    public static bool Verify(BoundRunSnapshot value)
    {
        var clean = Seal(value with { SnapshotId = "", ContentHash = "" });
        return string.Equals(value.SnapshotId, clean.SnapshotId, StringComparison.Ordinal)
            && string.Equals(value.ContentHash, clean.ContentHash, StringComparison.Ordinal)
            && LegacyEnginePolicyMapper.Verify(value.EnginePolicy);
    }

    public static bool Verify(EnvironmentFingerprint value)
    {
        var clean = Seal(value with { FingerprintId = "", ContentHash = "" });
        return string.Equals(value.FingerprintId, clean.FingerprintId, StringComparison.Ordinal)
            && string.Equals(value.ContentHash, clean.ContentHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Null input yields an empty array, and null, blank and repeated entries are dropped after
    /// trimming, e.g. [" b", "a", "b", ""] gives ["a", "b"].
    /// </summary>
    private static string[] Sorted(IEnumerable<string> values) => (values ?? [])
        .Select(static item => (item ?? "").Trim())
        .Where(static item => item.Length > 0)
        .Distinct(StringComparer.Ordinal)
        .OrderBy(item => item, StringComparer.Ordinal)
        .ToArray();
}
