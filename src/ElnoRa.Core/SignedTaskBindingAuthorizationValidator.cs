/*
 * Checks binding profiles, binding entries, task authorizations and remote registrations against
 * fixed shape rules, and throws a SignedProtocolException with a stable code at the first rule
 * broken. Identities must match one identifier pattern and timestamps must be UTC with a Z suffix.
 * Digests go through SignedProtocolValidator, and enumerated fields must be one of a fixed set of
 * exact-case names. For profiles and authorizations, the stored hash is recomputed through
 * SignedTaskBindingAuthorizationDigests and compared, unless the caller allows a placeholder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public static partial class SignedTaskBindingAuthorizationValidator
{
    /// <summary>
    /// All sets compare ordinally, so casing must match exactly: "read" is rejected where "Read" is
    /// expected.
    /// </summary>
    private static readonly HashSet<string> BindingKinds =
        new(["File", "Directory", "ManagedAsset", "CredentialReference", "PluginAction", "ExternalActionProfile", "OfficeEngine"], StringComparer.Ordinal);
    private static readonly HashSet<string> AccessKinds = new(["Read", "Write", "ReadWrite", "Execute"], StringComparer.Ordinal);
    private static readonly HashSet<string> RiskLevels = new(["Low", "Medium", "High", "Critical"], StringComparer.Ordinal);

    /// <summary>
    /// Format checks run first, then each entry, then the hash comparison, so a malformed profile
    /// reports SIGNED_PROTOCOL_CONTRACT_INVALID rather than TASK_BINDING_HASH_MISMATCH.
    /// </summary>
    public static void Validate(SignedTaskBindingProfileV1 value, bool allowPlaceholderHash = false)
    {
        ArgumentNullException.ThrowIfNull(value);
        RequireIdentity(value.BindingProfileId);
        RequireIdentity(value.DeviceId);
        RequireIdentity(value.DeviceKeyId);
        RequireIdentity(value.PackageId);
        RequireIdentity(value.TaskDefinitionId);
        SignedProtocolValidator.RequireSha256Digest(value.PackageHash, nameof(value.PackageHash));
        SignedProtocolValidator.RequireSha256Digest(value.TaskDefinitionHash, nameof(value.TaskDefinitionHash));
        SignedProtocolValidator.RequireSha256Digest(value.BindingProfileHash, nameof(value.BindingProfileHash));
        RequireTimestamp(value.CreatedAt);
        RequireTimestamp(value.ValidatedAt);
        // At most 128 entries with slot keys unique under ordinal comparison; a null entry list
        // fails here, before the loop below would dereference it.
        if (value.SchemaVersion != 1 || value.Entries is null || value.Entries.Count > 128 ||
            value.Entries.Select(entry => entry.SlotKey).Distinct(StringComparer.Ordinal).Count() != value.Entries.Count ||
            string.IsNullOrWhiteSpace(value.TaskVersion) || string.IsNullOrWhiteSpace(value.ValidationCode))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "BindingProfile is invalid.");
        }
        foreach (var entry in value.Entries)
            Validate(entry);
        // Recomputes the canonical hash and requires an exact string match with the stored value.
        if (!allowPlaceholderHash &&
            SignedTaskBindingAuthorizationDigests.ComputeBindingProfileHash(value) != value.BindingProfileHash)
        {
            Fail("TASK_BINDING_HASH_MISMATCH", "BindingProfileHash is invalid.");
        }
    }

    public static void Validate(SignedTaskBindingEntryV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RequireIdentity(value.SlotKey);
        // An entry flagged as having a reparse point is rejected whatever its other fields hold.
        if (value.SchemaVersion != 1 || !BindingKinds.Contains(value.Kind) ||
            !AccessKinds.Contains(value.Access) || value.HasReparsePoint ||
            string.IsNullOrWhiteSpace(value.ValidationCode))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Binding entry is invalid.");
        }
        SignedProtocolValidator.RequireSha256Digest(value.LocalReferenceHash, nameof(value.LocalReferenceHash));
        SignedProtocolValidator.RequireSha256Digest(value.TargetContentHash, nameof(value.TargetContentHash));
        SignedProtocolValidator.RequireSha256Digest(value.VolumeIdentityHash, nameof(value.VolumeIdentityHash));
        SignedProtocolValidator.RequireSha256Digest(value.PermissionFingerprint, nameof(value.PermissionFingerprint));
        RequireTimestamp(value.ValidatedAt);
    }

    public static void Validate(SignedTaskAuthorizationV1 value, bool allowPlaceholderHash = false)
    {
        ArgumentNullException.ThrowIfNull(value);
        foreach (var id in new[] { value.AuthorizationId, value.DeviceId, value.DeviceKeyId, value.PackageId, value.TaskDefinitionId, value.BindingProfileId, value.RequiredEngine })
            RequireIdentity(id);
        // All four digests are passed the same field name, authorizationHash.
        foreach (var hash in new[] { value.PackageHash, value.TaskDefinitionHash, value.BindingProfileHash, value.AuthorizationSealHash })
            SignedProtocolValidator.RequireSha256Digest(hash, "authorizationHash");
        ValidateSet(value.RequiredPlugins);
        ValidateSet(value.RequiredPluginActions);
        ValidateSet(value.AllowedExternalActionScopes);
        RequireTimestamp(value.ValidFrom);
        RequireTimestamp(value.ValidUntil);
        RequireTimestamp(value.CreatedAt);
        // At least one run mode must be on, MaxRuns must be 1 to 1,000,000, and ValidUntil must be
        // strictly after ValidFrom. Remote use needs both unattended and manual use, so
        // RemoteAllowed true with ManualAllowed false fails. Parse does not throw here because
        // both timestamps already passed RequireTimestamp.
        if (value.SchemaVersion != 1 || !RiskLevels.Contains(value.MaximumRiskLevel) ||
            string.IsNullOrWhiteSpace(value.TaskVersion) || string.IsNullOrWhiteSpace(value.CreatedBy) ||
            (!value.ManualAllowed && !value.ScheduledAllowed && !value.UnattendedAllowed && !value.RemoteAllowed) ||
            value.MaxRuns is <= 0 or > 1_000_000 ||
            DateTimeOffset.Parse(value.ValidUntil) <= DateTimeOffset.Parse(value.ValidFrom) ||
            value.RemoteAllowed && (!value.UnattendedAllowed || !value.ManualAllowed))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "TaskAuthorization is invalid.");
        }
        // Any change to a list, mode, limit or other sealed field after sealing fails here as
        // TASK_AUTHORIZATION_SCOPE_MISMATCH.
        if (!allowPlaceholderHash &&
            SignedTaskBindingAuthorizationDigests.ComputeAuthorizationSeal(value) != value.AuthorizationSealHash)
        {
            Fail("TASK_AUTHORIZATION_SCOPE_MISMATCH", "Authorization seal is invalid.");
        }
    }

    /// <summary>
    /// Registrations get shape checks only; no digest is recomputed here.
    /// </summary>
    public static void Validate(RemoteTaskRegistrationPayloadV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        foreach (var id in new[] { value.RegistrationId, value.DeviceId, value.DeviceSignerKeyId, value.TaskDefinitionId, value.AuthorizationId })
            RequireIdentity(id);
        // BindingProfileId is optional: null or blank is accepted, and any other value must be a
        // valid identity.
        if (!string.IsNullOrWhiteSpace(value.BindingProfileId))
            RequireIdentity(value.BindingProfileId);
        foreach (var hash in new[] { value.TaskDefinitionHash, value.BindingProfileHash, value.RequirementSummaryHash })
            SignedProtocolValidator.RequireSha256Digest(hash, "registrationHash");
        RequireTimestamp(value.ValidUntil);
        RequireTimestamp(value.RegisteredAt);
        if (value.SchemaVersion != 1 || !RiskLevels.Contains(value.RiskLevel) ||
            string.IsNullOrWhiteSpace(value.DisplayName) || string.IsNullOrWhiteSpace(value.TaskVersion) ||
            string.IsNullOrWhiteSpace(value.ReasonCode))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "RemoteTaskRegistration is invalid.");
        }
    }

    public static void Validate(RemoteTaskRegistrationV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Validate(value.Payload);
        // An ES256 signature in P-1363 form is 64 bytes, which encodes to exactly 86 unpadded
        // base64url characters; "=" padding and the standard-alphabet "+" and "/" are rejected.
        if (string.IsNullOrWhiteSpace(value.Signature) || value.Signature.Length != 86 ||
            value.Signature.Any(character => !char.IsLetterOrDigit(character) && character != '-' && character != '_'))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Remote task registration signature must be ES256 P-1363 base64url.");
        }
    }

    private static void ValidateSet(IReadOnlyList<string> values)
    {
        // An empty set passes. A null set fails, as do more than 256 items, a blank item, an item
        // over 256 characters, or an ordinal duplicate.
        if (values is null || values.Count > 256 || values.Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 256) ||
            values.Distinct(StringComparer.Ordinal).Count() != values.Count)
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Authorization set is invalid.");
    }

    private static void RequireIdentity(string value)
    {
        // An identity must start with an ASCII letter, followed by letters, digits or _ . : @ / -,
        // so "device-01" passes while "1device" or a name with a space fails.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || !IdentityPattern().IsMatch(value))
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed binding identity is invalid.");
    }

    private static void RequireTimestamp(string value)
    {
        // Both checks are needed: the pattern enforces the UTC Z form with up to seven fraction
        // digits, and the parse rejects impossible values, such as month 13, that the pattern
        // alone would admit.
        if (!DateTimeOffset.TryParse(value, out _) || !TimestampPattern().IsMatch(value))
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed binding timestamp is invalid.");
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_.:@/-]{0,255}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex IdentityPattern();
    [System.Text.RegularExpressions.GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?Z$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex TimestampPattern();
    /// <summary>
    /// Every failure raises SignedProtocolException, so callers branch on its Code rather than on
    /// the message text.
    /// </summary>
    private static void Fail(string code, string message) => throw new SignedProtocolException(code, message);
}

/// <summary>
/// Derives from ArgumentException, so handlers for ArgumentException also catch protocol failures;
/// Code carries the stable identifier, such as SIGNED_PROTOCOL_CONTRACT_INVALID.
/// </summary>
public sealed class SignedProtocolException(string code, string message, Exception? innerException = null)
    : ArgumentException(message, innerException)
{
    public string Code { get; } = code;
}
