/*
 * Builds the canonical texts and SHA-256 digests for a binding profile, a task authorization and a
 * remote task registration payload. Each record is validated, its own hash field is removed and
 * its order-free lists are sorted. It is then wrapped with a domain string and passed through
 * SignedProtocolCanonicalJson. Equal content therefore gives equal text whatever the list order,
 * and the same payload under a different domain hashes differently.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElnoRa.Core;

public static class SignedTaskBindingAuthorizationDigests
{
    /// <summary>
    /// Swapped into the hash field only so the copy stays well formed; the property is removed
    /// before canonicalizing, so its value never reaches the output.
    /// </summary>
    private const string Placeholder =
        "sha256:0000000000000000000000000000000000000000000000000000000000000000";

    public static string ComputeBindingProfileHash(SignedTaskBindingProfileV1 profile) =>
        SignedProtocolCanonicalJson.Sha256CanonicalUtf8(CanonicalizeBindingProfile(profile));

    public static string CanonicalizeBindingProfile(SignedTaskBindingProfileV1 profile)
    {
        // The placeholder allowance is needed because the hash being computed cannot be checked
        // against itself; the validator calls back into this method only when that allowance is
        // off, which ends the cycle.
        SignedTaskBindingAuthorizationValidator.Validate(profile, allowPlaceholderHash: true);
        var unsigned = JsonSerializer.SerializeToNode(profile with
        {
            BindingProfileHash = Placeholder,
            Entries = profile.Entries.OrderBy(entry => entry.SlotKey, StringComparer.Ordinal).ToArray()
        }, SignedProtocolJson.Options)!.AsObject();
        // Removing the hash property makes the digest independent of whatever hash the record
        // currently carries.
        unsigned.Remove("bindingProfileHash");
        return SignedProtocolCanonicalJson.Canonicalize(new SignedProtocolDigestEnvelopeV1<JsonNode>
        {
            Domain = "ElnoRa.SignedProtocolV1/BindingProfile",
            Payload = unsigned
        });
    }

    public static string ComputeAuthorizationSeal(SignedTaskAuthorizationV1 authorization) =>
        SignedProtocolCanonicalJson.Sha256CanonicalUtf8(CanonicalizeAuthorization(authorization));

    public static string CanonicalizeAuthorization(SignedTaskAuthorizationV1 authorization)
    {
        SignedTaskBindingAuthorizationValidator.Validate(authorization, allowPlaceholderHash: true);
        // Plugin, action and scope lists are sorted ordinally, so two authorizations listing the
        // same items in a different order get the same seal.
        var unsigned = JsonSerializer.SerializeToNode(authorization with
        {
            AuthorizationSealHash = Placeholder,
            RequiredPlugins = authorization.RequiredPlugins.Order(StringComparer.Ordinal).ToArray(),
            RequiredPluginActions = authorization.RequiredPluginActions.Order(StringComparer.Ordinal).ToArray(),
            AllowedExternalActionScopes = authorization.AllowedExternalActionScopes.Order(StringComparer.Ordinal).ToArray()
        }, SignedProtocolJson.Options)!.AsObject();
        unsigned.Remove("authorizationSealHash");
        return SignedProtocolCanonicalJson.Canonicalize(new SignedProtocolDigestEnvelopeV1<JsonNode>
        {
            Domain = "ElnoRa.SignedProtocolV1/TaskAuthorization",
            Payload = unsigned
        });
    }

    /// <summary>
    /// Unlike the other two records, this payload is canonicalized as given: no field is removed
    /// and no list is sorted.
    /// </summary>
    public static string CanonicalizeRemoteRegistration(RemoteTaskRegistrationPayloadV1 payload)
    {
        SignedTaskBindingAuthorizationValidator.Validate(payload);
        return SignedProtocolCanonicalJson.Canonicalize(
            new SignedProtocolDigestEnvelopeV1<RemoteTaskRegistrationPayloadV1>
            {
                Domain = "ElnoRa.SignedProtocolV1/RemoteTaskRegistration",
                Payload = payload
            });
    }
}
