using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Licensing.Windows;

/// <summary>
/// Opens or provisions the device key: a non-exportable P-256 key in the TPM (Microsoft Platform Crypto Provider)
/// when one is available, else a software key whose PKCS#8 form is kept under DPAPI. The record of which one was
/// made is itself DPAPI-protected in <c>device-key.bin</c>.
/// </summary>
public sealed class DeviceKeyStore
{
    private const string PlatformProviderName = "Microsoft Platform Crypto Provider";
    private readonly string _installationId;
    private readonly string _keyName;
    private readonly DpapiStateStore<DeviceKeyRecord> _record;

    public DeviceKeyStore(string directory, string installationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(installationId);
        _installationId = installationId;
        var fullDirectory = Path.GetFullPath(directory);
        var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installationId + "|" + fullDirectory.ToUpperInvariant())));
        _keyName = "ElnoRa.DeviceKey." + scope[..32];
        _record = new DpapiStateStore<DeviceKeyRecord>(Path.Combine(fullDirectory, "device-key.bin"), "DeviceKey");
    }

    public IDeviceSigningKey OpenOrCreate(bool createIfMissing)
    {
        var record = _record.Load();
        if (record is null)
        {
            if (!createIfMissing) throw new InvalidOperationException("The device key has not been provisioned.");
            return Create();
        }
        if (record.SchemaVersion != 1 || !string.Equals(record.InstallationId, _installationId, StringComparison.Ordinal))
            throw new ProtectedStateException("The device-key record belongs to another installation.");
        var key = record.Provider switch
        {
            DeviceKeyProvider.TpmCng => new DeviceSigningKey(OpenTpmKey(record.KeyName), DeviceKeyProvider.TpmCng),
            DeviceKeyProvider.SoftwareDpapi => new DeviceSigningKey(ImportSoftwareKey(record.Pkcs8PrivateKey), DeviceKeyProvider.SoftwareDpapi),
            _ => throw new ProtectedStateException("The device-key record names an unknown provider.")
        };
        if (!string.Equals(key.KeyId, record.KeyId, StringComparison.Ordinal))
        {
            key.Dispose();
            throw new ProtectedStateException("The device key does not match its recorded thumbprint.");
        }
        return key;
    }

    private DeviceSigningKey Create()
    {
        DeviceSigningKey key;
        string pkcs8 = "";
        try
        {
            var cngKey = CngKey.Exists(_keyName, new CngProvider(PlatformProviderName))
                ? CngKey.Open(_keyName, new CngProvider(PlatformProviderName))
                : CngKey.Create(CngAlgorithm.ECDsaP256, _keyName, new CngKeyCreationParameters
                {
                    Provider = new CngProvider(PlatformProviderName),
                    ExportPolicy = CngExportPolicies.None,
                    KeyCreationOptions = CngKeyCreationOptions.None
                });
            key = new DeviceSigningKey(new ECDsaCng(cngKey), DeviceKeyProvider.TpmCng);
        }
        catch (CryptographicException)
        {
            // No usable TPM: fall back to a software key protected by DPAPI.
            var software = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            pkcs8 = Convert.ToBase64String(software.ExportPkcs8PrivateKey());
            key = new DeviceSigningKey(software, DeviceKeyProvider.SoftwareDpapi);
        }
        _record.Save(new DeviceKeyRecord
        {
            SchemaVersion = 1,
            InstallationId = _installationId,
            Provider = key.Provider,
            KeyName = key.Provider == DeviceKeyProvider.TpmCng ? _keyName : "",
            Pkcs8PrivateKey = pkcs8,
            KeyId = key.KeyId
        });
        return key;
    }

    private static ECDsa OpenTpmKey(string keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName)) throw new ProtectedStateException("The device-key record has no TPM key name.");
        return new ECDsaCng(CngKey.Open(keyName, new CngProvider(PlatformProviderName)));
    }

    private static ECDsa ImportSoftwareKey(string pkcs8)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8), out _);
            return key;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            key.Dispose();
            throw new ProtectedStateException("The software device key cannot be read.", ex);
        }
    }

    private sealed record DeviceKeyRecord
    {
        public required int SchemaVersion { get; init; }
        public required string InstallationId { get; init; }
        public required DeviceKeyProvider Provider { get; init; }
        public required string KeyName { get; init; }
        public required string Pkcs8PrivateKey { get; init; }
        public required string KeyId { get; init; }
    }

    private sealed class DeviceSigningKey : IDeviceSigningKey
    {
        private readonly ECDsa _key;

        public DeviceSigningKey(ECDsa key, DeviceKeyProvider provider)
        {
            _key = key;
            Provider = provider;
            var anonymous = StrictJws.ExportPublicJwk("device", key);
            KeyId = Es256JwkThumbprints.Compute(anonymous);
            PublicJwk = anonymous with { KeyId = KeyId };
        }

        public string KeyId { get; }
        public DeviceKeyProvider Provider { get; }
        public Es256PublicJwk PublicJwk { get; }

        public byte[] Sign(ReadOnlySpan<byte> data) =>
            _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        public void Dispose() => _key.Dispose();
    }
}
