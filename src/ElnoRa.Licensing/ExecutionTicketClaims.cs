/*
 * Declares the claim set of an execution ticket and maps each property to its exact JSON member
 * name for System.Text.Json. The record only carries data and checks none of it.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Licensing;

public sealed record ExecutionTicketClaims
{
    /// <summary>
    /// Every property is marked required, so an object initializer that leaves any of them out does
    /// not compile. The iat, nbf, exp and jti names follow the JWT registered claim names.
    /// </summary>
    [JsonPropertyName("licenseId")]
    public required string LicenseId { get; init; }
    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }
    [JsonPropertyName("taskRunId")]
    public required string TaskRunId { get; init; }
    [JsonPropertyName("attemptId")]
    public required string AttemptId { get; init; }
    [JsonPropertyName("engine")]
    public required string Engine { get; init; }
    [JsonPropertyName("features")]
    public required string[] Features { get; init; }
    [JsonPropertyName("contextSha256")]
    public required string ContextSha256 { get; init; }
    [JsonPropertyName("workerPid")]
    public required int WorkerPid { get; init; }
    [JsonPropertyName("workerStartTicks")]
    public required long WorkerStartTicks { get; init; }
    [JsonPropertyName("iat")]
    public required long IssuedAt { get; init; }
    [JsonPropertyName("nbf")]
    public required long NotBefore { get; init; }
    [JsonPropertyName("exp")]
    public required long ExpiresAt { get; init; }
    [JsonPropertyName("jti")]
    public required string Jti { get; init; }
    [JsonPropertyName("protocolVersion")]
    public required int ProtocolVersion { get; init; }
}
