namespace ElnoRa.Contracts;

/// <summary>
/// Public ES256 key material embedded into the ExecutionTicket.
/// </summary>
public sealed record WorkerEs256PublicJwk
{
    /// <summary>Stable API device-key identifier represented by this public key.</summary>
    public string KeyId { get; init; } = "";

    /// <summary>Elliptic curve name. The protocol requires <c>P-256</c>.</summary>
    public string Curve { get; init; } = "";

    /// <summary>Base64url-encoded 32-byte X coordinate.</summary>
    public string X { get; init; } = "";

    /// <summary>Base64url-encoded 32-byte Y coordinate.</summary>
    public string Y { get; init; } = "";
}

/// <summary>
/// Private credential envelope sent from API to Worker after ticket consumption.
/// </summary>
public sealed record WorkerCredentialEnvelope
{
    /// <summary>Credential envelope protocol version.</summary>
    public int ProtocolVersion { get; init; }

    /// <summary>License JWS for the Worker device.</summary>
    public string LicenseJws { get; init; } = "";

    /// <summary>ValidationAssertion JWS bound to the ExecutionTicket.</summary>
    public string ValidationAssertionJws { get; init; } = "";

    /// <summary>One-time ExecutionTicket JWS.</summary>
    public string ExecutionTicketJws { get; init; } = "";

    /// <summary>Public key used as ticket <c>device_jwk</c>.</summary>
    public WorkerEs256PublicJwk DevicePublicJwk { get; init; } = new();

    /// <summary>Base64url SHA-256 of the ticket-bound RuntimeContext/FileManifest data without secrets.</summary>
    public string ContextSha256 { get; init; } = "";

    /// <summary>Office open password.</summary>
    public string OpenPassword { get; init; } = "";

    /// <summary>VBA project password.</summary>
    public string MacroPassword { get; init; } = "";

    /// <summary>Sensitive module parameters.</summary>
    public IReadOnlyDictionary<string, string> PluginSecrets { get; init; } = new Dictionary<string, string>();
}
