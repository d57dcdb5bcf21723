using ElnoRa.Core;

namespace ElnoRa.Contracts;

/// <summary>
/// Diagnostic évolué d'un échec Office sûr.
///
/// Le schéma reste lisible par les schemaVersion déjà écrits (1/2)
/// grâce à des valeurs par défaut explicites.
/// </summary>
public sealed record FailureDiagnosticDocument
{
    /// <summary>
    /// New documents are written as version 2 unless set otherwise.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    /// <summary>
    /// Defaults to when the instance is created, not when the failure was seen; set it when the
    /// detection time is known.
    /// </summary>
    public DateTimeOffset DetectedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Category { get; init; } = "";
    public string ErrorCode { get; init; } = "";
    public string Summary { get; init; } = "";
    public string PatternId { get; init; } = "";
    public int PatternVersion { get; init; } = 1;
    /// <summary>
    /// Persisted as a string, so renaming a value already written makes older documents no longer
    /// match it.
    /// </summary>
    public string Confidence { get; init; } = ""; // string stable persistée
    public string DrareriaDecisionId { get; init; } = "";
    public string DrareriaInputDigest { get; init; } = "";
    public int DrareriaPolicyVersion { get; init; }
    public int DrareriaScore { get; init; }
    public bool DrareriaHardGatePassed { get; init; }
    /// <summary>
    /// List properties default to empty arrays, so readers can enumerate them without null checks
    /// when a field was never set.
    /// </summary>
    public IReadOnlyList<string> DrareriaStatePath { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DrareriaReasonCodes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<DrareriaRecoveryCandidateDocument> DrareriaRecoveryCandidates { get; init; } = Array.Empty<DrareriaRecoveryCandidateDocument>();
    public string DrareriaSelectedRecovery { get; init; } = "";
    public bool DrareriaAllowsAutomaticRetry { get; init; }
    /// <summary>
    /// Defaults to a new instance, so it is not null when left unset.
    /// </summary>
    public DrareriaUiDecisionInput DrareriaInput { get; init; } = new();
    public string RecommendedState { get; init; } = "";
    public string Fingerprint { get; init; } = "";

    public int OfficePid { get; init; }
    public string WindowTitle { get; init; } = "";
    public string WindowClass { get; init; } = "";
    public IReadOnlyList<string> AvailableButtons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ObservedTexts { get; init; } = Array.Empty<string>();
    public string CurrentFile { get; init; } = "";
    public IReadOnlyList<string> MatchedSignals { get; init; } = Array.Empty<string>();

    /// <summary>Action Drareria de base avant politique applicative.</summary>
    public string DrareriaBaseRecommendedAction { get; init; } = "";
    /// <summary>Action effectivement appliquée par la politique finale.</summary>
    public string RecommendedAction { get; init; } = "";
    /// <summary>
    /// Vrai si l'action contrôlée persistée a passé toutes les barrières tierces
    /// au moment de la décision. Ne signifie pas que l'action a déjà été exécutée.
    /// </summary>
    public bool DrareriaControlledActionAuthorized { get; init; }
    public string DrareriaControlledAction { get; init; } = "";
    public IReadOnlyList<string> DrareriaControlledGateReasons { get; init; } = Array.Empty<string>();
}

public sealed record DrareriaRecoveryCandidateDocument
{
    public string ActionId { get; init; } = "";
    public bool Eligible { get; init; }
    public bool Automatic { get; init; }
    /// <summary>
    /// Nullable so a candidate with no score stays distinct from one scored zero.
    /// </summary>
    public int? Score { get; init; }
    public string Reason { get; init; } = "";
}
