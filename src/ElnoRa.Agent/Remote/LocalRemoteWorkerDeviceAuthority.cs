using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Agent;

/// <summary>
/// Every member is required, so a snapshot cannot be built with a field left unset.
/// </summary>
public sealed record RemoteWorkerDeviceSnapshot
{
    /// <summary>The local signed queue projection captures the DeviceId value.</summary>
    public required string DeviceId { get; init; }

    /// <summary>The local signed queue projection captures the LicenseJws value.</summary>
    public required string LicenseJws { get; init; }

    /// <summary>The local signed queue projection captures the DeviceKeyId value.</summary>
    public required string DeviceKeyId { get; init; }

    /// <summary>The local signed queue projection captures the KeyProvider value.</summary>
    public required string KeyProvider { get; init; }

    /// <summary>The local signed queue projection captures the PublicJwk value.</summary>
    public required Es256PublicJwk PublicJwk { get; init; }
}

/// <summary>
/// Adapter over LocalLicenseDecisionSource. Decisions, snapshots and signatures are all delegated,
/// and no state is kept beyond the source reference.
/// </summary>
public sealed class LocalRemoteWorkerDeviceAuthority : IRemoteWorkerDeviceAuthority
{
    private readonly LocalLicenseDecisionSource _license;

    /// <summary>Wraps the local license decision source for the local signed queue projection.</summary>
    public LocalRemoteWorkerDeviceAuthority(LocalLicenseDecisionSource license) => _license = license;

    /// <summary>The local signed queue projection invokes GetCurrentDecision through the existing local authority.</summary>
    public LicensePolicyDecision GetCurrentDecision() => _license.GetCurrentDecision();

    /// <summary>The local signed queue projection invokes GetSnapshot through the existing local authority.</summary>
    public RemoteWorkerDeviceSnapshot GetSnapshot()
    {
        // DeviceId and LicenseJws come from one snapshot call, so they stay paired. The key id,
        // provider and public JWK are read from the source separately.
        var snapshot = _license.GetOnlineLicenseSnapshot();
        // Any provider other than TpmCng is reported as "SOFTWARE_DPAPI".
        return new RemoteWorkerDeviceSnapshot
        {
            DeviceId = snapshot.DeviceId,
            LicenseJws = snapshot.LicenseJws,
            DeviceKeyId = _license.DeviceKeyId,
            KeyProvider = _license.DeviceKeyProvider == DeviceKeyProvider.TpmCng ? "TPM_CNG" : "SOFTWARE_DPAPI",
            PublicJwk = _license.DevicePublicJwk,
        };
    }

    /// <summary>The local signed queue projection invokes Sign through the existing local authority.</summary>
    public byte[] Sign(ReadOnlySpan<byte> signingInput) => _license.SignDeviceProofInput(signingInput);
}
