/*
 * Groups, as one immutable record with init-only properties, the facts a UI decision reads: two
 * process ids, a window handle, visibility and content flags, recovery options, and identifiers
 * for run, attempt, engine and digests.
 */
namespace ElnoRa.Core;

public sealed record DrareriaUiDecisionInput
{
    public int ExpectedProcessId { get; init; }
    public int EvidenceProcessId { get; init; }
    /// <summary>
    /// The handle is stored as a 64-bit integer, so either pointer size fits.
    /// </summary>
    public long WindowHandle { get; init; }
    public bool OfficeOwnershipVerified { get; init; }
    public bool DedicatedOfficeInstance { get; init; }
    public bool IsVisible { get; init; }
    public bool IsModal { get; init; }
    public bool AppearedAfterMacroStart { get; init; }
    public bool HasEditableValue { get; init; }
    public bool HasTree { get; init; }
    public bool HasList { get; init; }
    public bool CurrentFilePresent { get; init; }
    public bool AutomaticRetryConfigured { get; init; }
    public bool AutomaticRecoverySafe { get; init; }
    public bool CanIsolateCurrentInput { get; init; }
    public bool SameEngineRebindAvailable { get; init; }
    public bool CertifiedCrossEngineRebindAvailable { get; init; }
    public bool AllowCrossEngineRecovery { get; init; }
    /// <summary>
    /// Unset string properties read as empty text rather than null.
    /// </summary>
    public string ObservedFingerprint { get; init; } = "";
    /// <summary>
    /// Unset Guid properties hold Guid.Empty.
    /// </summary>
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public string Engine { get; init; } = "";
    public string ImplementationDigest { get; init; } = "";
    public string RuleCatalogDigest { get; init; } = "";
}
