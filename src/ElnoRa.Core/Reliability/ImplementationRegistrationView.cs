/*
 * Immutable snapshot of one implementation's registration: identity, version, capability and
 * action, engine, asset and manifest hashes, signature and authorization status, enabled flag, and
 * last verification time.
 */
namespace ElnoRa.Core;

public sealed record ImplementationRegistrationView
{
    public string ImplementationId { get; init; } = "";
    public string Version { get; init; } = "";
    public string CapabilityId { get; init; } = "";
    public string ActionId { get; init; } = "";
    public string Engine { get; init; } = "";
    public string AssetHash { get; init; } = "";
    public string ManifestHash { get; init; } = "";
    public string SignatureStatus { get; init; } = "";
    public string AuthorizationStatus { get; init; } = "";
    public bool Enabled { get; init; }
    public DateTimeOffset LastVerifiedAtUtc { get; init; }
}
