/*
 * Turns a legacy task's engine setting into a canonical engine policy and seals each policy with
 * an identifier computed from its own contents. Map picks the engine, and Seal normalizes, checks,
 * validates and hashes the policy. Verify reseals a policy and reports whether the result matches
 * field by field, so any edit after sealing changes the outcome. Every policy leaves Map through
 * Seal.
 */
namespace ElnoRa.Core;

/// <summary>Maps legacy task engine projections to canonical engine policy.</summary>
public static class LegacyEnginePolicyMapper
{
    /// <summary>Maps a known legacy task intent into a required policy.</summary>
    public static ExecutionEnginePolicy Map(TaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The task is checked for edition support before its engine is read, so an unsupported
        // task throws instead of getting a policy.
        EnglishEditionPolicy.EnsureSupported(task);
        var engine = EnglishEditionPolicy.ResolveEngine(task.Engine) switch
        {
            SpreadsheetEngineKind.Excel => "excel_vba",
            SpreadsheetEngineKind.Executable => "exe",
            _ => "",
        };
        // Engine kinds other than Excel or Executable fall through to an empty string and yield an
        // unresolved policy, which Validate accepts with no engines.
        if (engine.Length == 0)
        {
            return Seal(new ExecutionEnginePolicy
            {
                Mode = DrareriaEnginePolicyMode.Unresolved,
                Source = "legacy",
                UnresolvedReason = "engine_policy_unresolved",
            });
        }
        // A required policy lists its engine as the only allowed and preferred entry, which
        // Validate demands.
        return Seal(new ExecutionEnginePolicy
        {
            Mode = DrareriaEnginePolicyMode.Required,
            RequiredEngine = engine,
            AllowedEngines = new[] { engine },
            PreferredEngine = engine,
            Source = "legacy",
        });
    }

    /// <summary>Seals a policy and derives its content-addressed identifier.</summary>
    public static ExecutionEnginePolicy Seal(ExecutionEnginePolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var required = DrareriaEngineIds.Normalize(policy.RequiredEngine);
        // Empty ids are dropped and the rest are made distinct and sorted by ordinal, so equal
        // sets give the same digest whatever their input order. For example,
        // ["exe","excel_vba","exe"] becomes ["excel_vba","exe"], if Normalize leaves these ids as
        // they are.
        var allowed = policy.AllowedEngines
            .Select(DrareriaEngineIds.Normalize)
            .Where(item => item.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToArray();
        var preferred = DrareriaEngineIds.Normalize(policy.PreferredEngine);
        foreach (var engine in allowed.Append(required).Append(preferred).Where(item => item.Length > 0))
            EnglishEditionPolicy.EnsurePortableEngineSupported(engine);

        // PolicyId is cleared before hashing so the digest never depends on an earlier identifier.
        var candidate = policy with
        {
            PolicyId = "",
            RequiredEngine = required,
            AllowedEngines = allowed,
            PreferredEngine = preferred,
            Source = (policy.Source ?? "").Trim().ToLowerInvariant(),
        };
        Validate(candidate);
        var digest = DrareriaCanonicalDigest.Sha256(candidate);
        // The identifier is "policy-" followed by the 16 digest characters from index 7 up to
        // index 22.
        return candidate with { PolicyId = "policy-" + digest[7..23] };
    }

    /// <summary>Verifies that an already constructed policy equals its sealed form.</summary>
    public static bool Verify(ExecutionEnginePolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        try
        {
            // Clearing the stored id makes resealing independent of it, so a tampered or stale id
            // fails the comparison.
            var sealed_ = Seal(policy with { PolicyId = "" });
            return policy.SchemaVersion == sealed_.SchemaVersion
                && policy.PolicyId == sealed_.PolicyId
                && policy.Version == sealed_.Version
                && policy.Mode == sealed_.Mode
                && policy.RequiredEngine == sealed_.RequiredEngine
                && policy.AllowedEngines.SequenceEqual(sealed_.AllowedEngines)
                && policy.PreferredEngine == sealed_.PreferredEngine
                && policy.Source == sealed_.Source
                && policy.UnresolvedReason == sealed_.UnresolvedReason;
        }
        catch (ArgumentException)
        {
            // Only ArgumentException becomes false, and other exceptions propagate to the caller.
            return false;
        }
    }

    private static void Validate(ExecutionEnginePolicy policy)
    {
        if (policy.SchemaVersion < 1 || policy.Version < 1)
            throw new ArgumentException("Engine policy schema and version must be positive.");
        // This runs after deduplication, so a required "exe" with allowed ["exe","exe"] passes as
        // ["exe"].
        if (policy.Mode == DrareriaEnginePolicyMode.Required
            && (policy.RequiredEngine.Length == 0 || policy.AllowedEngines.Count != 1
                || policy.AllowedEngines[0] != policy.RequiredEngine))
            throw new ArgumentException("A required engine policy must contain exactly its required engine.");
        if (policy.Mode is DrareriaEnginePolicyMode.Allowed or DrareriaEnginePolicyMode.Auto && policy.AllowedEngines.Count == 0)
            throw new ArgumentException("An allowed or auto policy must contain at least one engine.");
        if (policy.PreferredEngine.Length > 0 && !policy.AllowedEngines.Contains(policy.PreferredEngine, StringComparer.Ordinal))
            throw new ArgumentException("The preferred engine must be in the allowed engine set.");
    }
}
