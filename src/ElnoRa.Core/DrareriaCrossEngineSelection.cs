namespace ElnoRa.Core;

/// <summary>
/// Fail-closed R2 authorization request. Booleans represent already re-verified
/// configuration, licensing, policy, checkpoint or contractual decisions; this contract
/// does not read EndPoint or Desktop and contains no engine fallback authority.
/// </summary>
public sealed record DrareriaCrossEngineSelectionRequest
{
    public DrareriaControlMode RouteMode { get; init; }
    public bool ShadowEnabled { get; init; }
    public bool ControlledEnabled { get; init; }
    /// <summary>
    /// Defaults to engaged, unlike the global switch, so a request that never sets it keeps the
    /// cross-engine path switched off.
    /// </summary>
    public bool CrossEngineKillSwitchEngaged { get; init; } = true;
    public bool GlobalKillSwitchEngaged { get; init; }
    public bool R2Enabled { get; init; }
    /// <summary>
    /// Defaults to 100 rather than zero, so an unset threshold still demands shadow evidence.
    /// </summary>
    public int MinimumShadowObservations { get; init; } = 100;
    public int SuccessfulShadowObservations { get; init; }
    public bool PolicyScopeAuthorized { get; init; }
    public bool LicenseAuthorized { get; init; }
    public bool LiveEvidenceReverified { get; init; }
    public bool RecoveryPointReceiptVerified { get; init; }
    /// <summary>
    /// Nested records default to new instances and are non-null unless a caller assigns null.
    /// </summary>
    public RunIntentSnapshot Intent { get; init; } = new();
    public DrareriaDecisionRecord Decision { get; init; } = new();
    public DrareriaCandidateRoute Candidate { get; init; } = new();
}

/// <summary>Result exposed separately for the R2 observation and execution gates.</summary>
public sealed record DrareriaCrossEngineSelectionResult(
    bool ShadowPermitted,
    bool ExecutionPermitted,
    string Code,
    IReadOnlyList<string> ReasonCodes);
