/*
 * Holds the server's verification keys indexed by key id, and defines the exception whose
 * ReasonCode tags licensing failures. GetRequired fetches a key by id and throws that exception
 * when the id is unknown.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Licensing;

public sealed class LicenseTokenException : Exception
{
    public LicenseTokenException(string reasonCode, string message) : base(message) => ReasonCode = reasonCode;
    public string ReasonCode { get; }
}

public sealed record Es256PublicJwk(
    string KeyId,
    string Curve,
    string X,
    string Y);

public sealed class Es256KeySet
{
    readonly IReadOnlyDictionary<string, Es256PublicJwk> _keys;

    public Es256KeySet(IEnumerable<Es256PublicJwk> keys)
    {
        // Key ids compare ordinally, so they are case-sensitive. ToDictionary throws
        // ArgumentException when two keys share an id, so duplicates are rejected here.
        _keys = keys.ToDictionary(item => item.KeyId, StringComparer.Ordinal);
        if (_keys.Count == 0)
        {
            throw new ArgumentException("At least one verification key is required.", nameof(keys));
        }
    }

    public Es256PublicJwk GetRequired(string keyId)
    {
        if (!_keys.TryGetValue(keyId, out var key))
        {
            throw new LicenseTokenException("OF-LIC-KEY-001", "Unknown signing key.");
        }
        return key;
    }
}
