namespace ElnoRa.Infrastructure;

/// <summary>
/// Members have explicit values, so reordering them does not renumber them.
/// </summary>
public enum AgentHandoffOutcome
{
    NoExistingAgent = 0,
    ReplacedStaleAgent = 1,
    AlreadyCurrent = 2,
    ExistingAgentBusy = 3,
    ReplacementFailed = 4,
    UnsafeCandidate = 5
}
