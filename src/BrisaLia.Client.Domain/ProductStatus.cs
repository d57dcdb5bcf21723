using System.Text.Json.Serialization;

namespace BrisaLia.Client.Domain;

/// <summary>
/// Complete status record produced by the <c>status</c> command and served as the
/// payload of the local Status API.
/// </summary>
/// <param name="ClientVersion">Version of the running client binary.</param>
/// <param name="ProductId">Identifier of the active product profile (e.g. finance-mcp).</param>
/// <param name="DisplayName">Human-readable product name.</param>
/// <param name="InstalledVersion">Version of the designed software installed locally.</param>
/// <param name="Health">Overall test-mode installation health.</param>
/// <param name="Hosts">Per-host-family installation and readiness status.</param>
/// <param name="Dependencies">Per-dependency presence and version status.</param>
/// <param name="Registration">Whether the product is registered with the distribution manager.</param>
/// <param name="Problems">Actionable problems found on the last validation.</param>
/// <param name="LicenseStatus">License posture: valid dev license, missing, or production license.</param>
/// <param name="UpdateStatus">Update availability: up to date, update available, or unknown.</param>
/// <param name="LogDirectory">Directory holding local client logs.</param>
public sealed record ProductStatus(
    string ClientVersion,
    string ProductId,
    string DisplayName,
    string InstalledVersion,
    InstallationHealth Health,
    HostEnvironment Hosts,
    IReadOnlyList<DependencyStatus> Dependencies,
    RegistrationStatus Registration,
    IReadOnlyList<string> Problems,
    string LicenseStatus,
    string UpdateStatus,
    string LogDirectory);

/// <summary>Outcome of one internal client operation step (install, repair, validate, ...).</summary>
/// <param name="Name">Operational phase name.</param>
/// <param name="Succeeded">Whether the phase completed successfully.</param>
/// <param name="Detail">Human-readable summary or actionable failure reason.</param>
public sealed record OperationStep(string Name, bool Succeeded, string Detail);

/// <summary>
/// Result of an install, repair, or update operation.
/// </summary>
/// <remarks>
/// The <see cref="Succeeded"/>, <see cref="Code"/>, <see cref="Message"/>, <see cref="Details"/>,
/// <see cref="SuggestedAction"/>, <see cref="CorrelationId"/>, and <see cref="Steps"/> members are
/// required to construct.
/// </remarks>
public sealed record OperationResult
{
    /// <summary>Whether the operation completed successfully.</summary>
    [JsonPropertyName("succeeded")]
    public required bool Succeeded { get; init; }

    /// <summary>Machine-readable outcome code; maps to a process exit code.</summary>
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    /// <summary>End-user readable summary shown by the local app.</summary>
    [JsonPropertyName("message")]
    public required string Message { get; init; }

    /// <summary>Technical details (internal reason, step that failed).</summary>
    [JsonPropertyName("details")]
    public required string Details { get; init; }

    /// <summary>What the end user or admin should do next, when actionable.</summary>
    [JsonPropertyName("suggested_action")]
    public required string SuggestedAction { get; init; }

    /// <summary>Correlation id shared with client logs for support tracing.</summary>
    [JsonPropertyName("correlation_id")]
    public required string CorrelationId { get; init; }

    /// <summary>Whether a failed operation left the installation unchanged (rollback worked).</summary>
    [JsonPropertyName("rolled_back")]
    public bool RolledBack { get; init; }

    /// <summary>Per-step results for the detailed activity log.</summary>
    [JsonPropertyName("steps")]
    public required IReadOnlyList<OperationStep> Steps { get; init; }

    /// <summary>Process exit code derived from <see cref="Code"/> via <see cref="ExitCodes.For"/>.</summary>
    [JsonIgnore]
    public int ExitCode => ExitCodes.For(Code);
}
