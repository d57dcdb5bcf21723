namespace ElnoRa.Contracts;

/// <summary>
/// Observed Office engine diagnostics for the current Worker machine.
/// </summary>
public sealed record EngineCheckResult
{
    /// <summary>Canonical engine name.</summary>
    public string EngineName { get; init; } = "";

    /// <summary>Whether the engine installation is discoverable.</summary>
    public bool Installed { get; init; }

    /// <summary>Whether COM automation registration is discoverable.</summary>
    public bool AutomationRegistered { get; init; }

    /// <summary>Whether VBA is likely available for macro execution.</summary>
    public bool VbaLikelyAvailable { get; init; }

    /// <summary>Observed Office COM ProgId.</summary>
    public string ProgId { get; init; } = "";

    /// <summary>Detected Office version string.</summary>
    public string Version { get; init; } = "";

    /// <summary>Detected Office process architecture, usually x86 or x64.</summary>
    public string Architecture { get; init; } = "";

    /// <summary>Human-readable diagnostic detail.</summary>
    public string Detail { get; init; } = "";
}
