namespace ElnoRa.Licensing.Windows;

/// <summary>What the worker received from the Agent and what it knows about itself.</summary>
public sealed record WorkerExecutionAuthorizationRequest
{
    public required string LicenseJws { get; init; }
    public required string ValidationAssertionJws { get; init; }
    public required string ExecutionTicketJws { get; init; }
    public required Es256PublicJwk DevicePublicJwk { get; init; }
    public required string TaskRunId { get; init; }
    public required string AttemptId { get; init; }
    public required string Engine { get; init; }
    public required string RequiredFeature { get; init; }
    public required string ContextSha256 { get; init; }
    public required int WorkerPid { get; init; }
    public required long WorkerStartTicks { get; init; }
    public required int ProtocolVersion { get; init; }
}
