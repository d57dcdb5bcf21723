namespace ElnoRa.Licensing.Windows;

/// <summary>The device's ES256 key. KeyId is the RFC 7638 thumbprint of <see cref="PublicJwk"/>.</summary>
public interface IDeviceSigningKey : IDisposable
{
    /// <summary>
    /// Compared ordinally against the stored envelope's DeviceKeyId before every license decision.
    /// </summary>
    string KeyId { get; }
    DeviceKeyProvider Provider { get; }
    Es256PublicJwk PublicJwk { get; }

    /// <summary>Returns a 64-byte P1363 ES256 signature over the input.</summary>
    byte[] Sign(ReadOnlySpan<byte> data);
}
