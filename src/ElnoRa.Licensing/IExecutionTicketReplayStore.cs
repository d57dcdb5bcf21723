namespace ElnoRa.Licensing;

/// <summary>Claims each execution-ticket JTI once until it expires.</summary>
public interface IExecutionTicketReplayStore
{
    /// <summary>Returns false when the JTI was already claimed.</summary>
    bool TryClaim(string jti, DateTimeOffset expiresAtUtc);
}
