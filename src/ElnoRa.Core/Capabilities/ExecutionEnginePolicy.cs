namespace ElnoRa.Core;

/// <summary>Engine-selection policy compiled into a plan and enforced by every host.</summary>
public sealed record ExecutionEnginePolicy
{
    /// <summary>Schema version.</summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>Self-binding policy identifier.</summary>
    public string PolicyId { get; init; } = "";
    /// <summary>Monotonic policy version.</summary>
    public int Version { get; init; } = 1;
    /// <summary>Selection mode.</summary>
    public DrareriaEnginePolicyMode Mode { get; init; } = DrareriaEnginePolicyMode.Unresolved;
    /// <summary>Required engine for required mode.</summary>
    public string RequiredEngine { get; init; } = "";
    /// <summary>Allowed canonical engines in deterministic order.</summary>
    public IReadOnlyList<string> AllowedEngines { get; init; } = Array.Empty<string>();
    /// <summary>Preferred auto engine.</summary>
    public string PreferredEngine { get; init; } = "";
    /// <summary>Source that produced the policy.</summary>
    public string Source { get; init; } = "legacy";
    /// <summary>Structured reason when mode is unresolved.</summary>
    public string UnresolvedReason { get; init; } = "";

    /// <summary>Whether the mode can deterministically derive an engine.</summary>
    public bool IsResolved => Mode != DrareriaEnginePolicyMode.Unresolved;
    /// <summary>Canonical membership test. Auto is not a membership rule.</summary>
    public bool Allows(string engine)
    {
        // The argument and every stored engine go through the same normalization, so only
        // canonical ids decide membership.
        var normalized = DrareriaEngineIds.Normalize(engine);
        // An empty id never matches a required engine. Auto uses the allowed-list rule, so the
        // preferred engine adds nothing; unresolved or unknown modes allow no engine.
        return Mode switch
        {
            DrareriaEnginePolicyMode.Required => normalized.Length > 0 && normalized == DrareriaEngineIds.Normalize(RequiredEngine),
            DrareriaEnginePolicyMode.Allowed or DrareriaEnginePolicyMode.Auto => AllowedEngines.Any(item => DrareriaEngineIds.Normalize(item) == normalized),
            _ => false,
        };
    }
}
