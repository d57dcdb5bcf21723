/*
 * Defines the closed set of signing roles, a trust record that ties a key identifier and
 * public-key thumbprint to one role and issuer, and a check over a whole trust set.
 * ValidateSeparatedRoles validates each record's fields. It then indexes records by key identifier
 * and by thumbprint, and rejects any later record that differs from an earlier one under either
 * index.
 */
namespace ElnoRa.Core;

/// <summary>
/// Logical signing domain.
/// </summary>
public static class SignedProtocolKeyRoles
{
    public const string Publisher = "Publisher";
    public const string ControllerCommand = "ControllerCommand";
    public const string DeviceIdentity = "DeviceIdentity";
    public const string ApplicationIntegrity = "ApplicationIntegrity";

    /// <summary>
    /// Membership uses ordinal comparison, so a role must match one of these four strings exactly,
    /// including case; "publisher" is rejected.
    /// </summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(
    [
        Publisher,
        ControllerCommand,
        DeviceIdentity,
        ApplicationIntegrity,
    ], StringComparer.Ordinal);
}

public sealed record SignedProtocolKeyReferenceV1
{
    [System.Text.Json.Serialization.JsonRequired]
    public int SchemaVersion { get; init; } = 1;

    [System.Text.Json.Serialization.JsonRequired]
    public string KeyId { get; init; } = "";

    [System.Text.Json.Serialization.JsonRequired]
    public string PublicKeyThumbprint { get; init; } = "";

    [System.Text.Json.Serialization.JsonRequired]
    public string Role { get; init; } = "";

    /// <summary>
    /// This default applies only to records built in code. On import the algorithm must be present,
    /// and the trust check accepts only ES256.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string Algorithm { get; init; } = "ES256";

    [System.Text.Json.Serialization.JsonRequired]
    public string IssuerId { get; init; } = "";
}

public static class SignedProtocolTrustValidator
{
    /// <summary>
    /// A valid metadata document cannot grant command authority by itself: one key identifier and
    /// one public-key thumbprint may each resolve to only one logical role in a trust set.
    /// </summary>
    public static void ValidateSeparatedRoles(IEnumerable<SignedProtocolKeyReferenceV1> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        Dictionary<string, SignedProtocolKeyReferenceV1> byKeyId = new(StringComparer.Ordinal);
        Dictionary<string, SignedProtocolKeyReferenceV1> byThumbprint = new(StringComparer.Ordinal);
        // Records are checked one at a time in order, so an invalid record throws even if earlier
        // ones were accepted. Nothing is returned on success.
        foreach (SignedProtocolKeyReferenceV1 key in keys)
        {
            SignedProtocolValidator.RequireSchemaV1(key.SchemaVersion, "SIGNED_PROTOCOL_CONTRACT_INVALID");
            SignedProtocolValidator.RequireText(key.KeyId, nameof(key.KeyId));
            SignedProtocolValidator.RequireText(key.IssuerId, nameof(key.IssuerId));
            SignedProtocolValidator.RequireSha256Digest(key.PublicKeyThumbprint, nameof(key.PublicKeyThumbprint));
            if (!SignedProtocolKeyRoles.All.Contains(key.Role) || key.Algorithm != "ES256")
            {
                throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed protocol key role or algorithm is unsupported.");
            }
            // An exact repeat of a record is allowed. A record that shares a key identifier or
            // thumbprint with an earlier one but differs in any field throws
            // SIGNED_PROTOCOL_KEY_ROLE_REUSE, for example the same KeyId with Role Publisher and
            // then ControllerCommand.
            if (byKeyId.TryGetValue(key.KeyId, out SignedProtocolKeyReferenceV1? existingByKey) && !SameKeyReference(existingByKey, key))
            {
                throw new SignedProtocolException("SIGNED_PROTOCOL_KEY_ROLE_REUSE", "One key identifier cannot resolve to multiple trust records.");
            }
            if (byThumbprint.TryGetValue(key.PublicKeyThumbprint, out SignedProtocolKeyReferenceV1? existingByThumbprint) && !SameKeyReference(existingByThumbprint, key))
            {
                throw new SignedProtocolException("SIGNED_PROTOCOL_KEY_ROLE_REUSE", "One public key cannot resolve to multiple trust records.");
            }
            // Overwriting changes nothing, because any record that reaches here under an existing
            // key is field-for-field equal to the stored one.
            byKeyId[key.KeyId] = key;
            byThumbprint[key.PublicKeyThumbprint] = key;
        }
    }

    /// <summary>
    /// Compares all six fields, using ordinal string equality to match the ordinal comparers of
    /// both indexes.
    /// </summary>
    private static bool SameKeyReference(SignedProtocolKeyReferenceV1 left, SignedProtocolKeyReferenceV1 right)
    {
        return left.SchemaVersion == right.SchemaVersion
            && left.KeyId == right.KeyId
            && left.PublicKeyThumbprint == right.PublicKeyThumbprint
            && left.Role == right.Role
            && left.Algorithm == right.Algorithm
            && left.IssuerId == right.IssuerId;
    }
}
