/*
 * Two immutable records: one describes a matched error pattern with its signals and advice, the
 * other one recovery action's eligibility and score.
 */
namespace ElnoRa.Core;

public sealed record DrareriaUiErrorDescriptor
{
    public string Category { get; init; } = "";
    public string ErrorCode { get; init; } = "";
    public string PatternId { get; init; } = "";
    public int PatternVersion { get; init; }
    public string Fingerprint { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so an unset list enumerates as empty instead of null.
    /// </summary>
    public IReadOnlyList<string> MatchedSignals { get; init; } = Array.Empty<string>();
    public string RecommendedAction { get; init; } = "";
}

public sealed record DrareriaUiRecoveryCandidateDecision
{
    public string ActionId { get; init; } = "";
    public bool Eligible { get; init; }
    public bool Automatic { get; init; }
    /// <summary>
    /// Nullable, so "no score" stays distinct from a score of zero.
    /// </summary>
    public int? Score { get; init; }
    public string Reason { get; init; } = "";
}
