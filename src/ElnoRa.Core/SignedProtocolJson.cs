/*
 * Parses signed protocol JSON into one of a closed set of root contract types. DeserializeStrict
 * checks the requested type against that set, canonicalizes the input, walks the parsed tree to
 * reject explicit nulls, binds it with the strict options, and hands the result to the validator
 * for its type. JSON binding failures are rewrapped as SignedProtocolException with the
 * contract-invalid code, so callers handle one exception type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

/// <summary>
/// Shared strict JSON boundary for signed protocol contracts.
/// </summary>
public static class SignedProtocolJson
{
    /// <summary>
    /// Explicit, closed set of root objects currently accepted by this boundary.
    /// New signed protocol roots must be added here deliberately before serializers can parse them.
    /// </summary>
    private static readonly IReadOnlySet<Type> SupportedRootContracts = new HashSet<Type>
    {
        typeof(ResourceSlotV1),
        typeof(PortableTaskDefinitionV1),
        typeof(TaskPackageManifestV1),
        typeof(SignedJobV1),
        typeof(SignedResultV1),
        typeof(SignedProtocolKeyReferenceV1),
        typeof(SignedTaskBindingProfileV1),
        typeof(SignedTaskAuthorizationV1),
        typeof(RemoteTaskRegistrationV1),
    };

    /// <summary>
    /// Import/export JSON uses camelCase and rejects unknown members so every signed object
    /// has one closed field set instead of accepting future fields that a signature may not cover.
    /// Null is representable in C#, so null contract properties are rejected explicitly on import.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        MaxDepth = 128,
    };

    public static T DeserializeStrict<T>(string json)
    {
        // The type check runs before any parsing, so a request for any other type throws without
        // reading the input.
        if (!SupportedRootContracts.Contains(typeof(T)))
        {
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "The requested type is not a SignedProtocolV1 root contract.");
        }

        // Accept structurally equivalent JSON on import; signatures still bind canonical bytes.
        string canonical = SignedProtocolCanonicalJson.CanonicalizeJson(json);

        try
        {
            // Nulls are checked on the canonical text before binding because JsonRequired only
            // demands that a member be present. An explicit null could otherwise bind to a
            // non-nullable string or list property.
            RejectExplicitContractNulls<T>(canonical);
            // Names are matched case-sensitively and unmapped members are disallowed. A member
            // spelled "Key" instead of "key" therefore counts as unknown and is rejected.
            T? contract = JsonSerializer.Deserialize<T>(canonical, Options);
            if (contract is null)
            {
                throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed protocol JSON did not contain the required contract.");
            }

            ValidateKnownContract(contract);
            return contract;
        }
        catch (SignedProtocolException)
        {
            // Errors raised by the null walk or the validators pass through with their own code
            // and message.
            throw;
        }
        catch (JsonException exception)
        {
            // Missing required members, unknown members and wrong value kinds surface here as
            // JsonException. They are reported under one code, with the original kept as the inner
            // exception.
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed protocol JSON does not match the closed contract.", exception);
        }
    }

    private static void RejectExplicitContractNulls<T>(string canonical)
    {
        // These are the same nine types as the supported set; any other type skips the null walk.
        if (typeof(T) != typeof(ResourceSlotV1)
            && typeof(T) != typeof(PortableTaskDefinitionV1)
            && typeof(T) != typeof(TaskPackageManifestV1)
            && typeof(T) != typeof(SignedJobV1)
            && typeof(T) != typeof(SignedResultV1)
            && typeof(T) != typeof(SignedProtocolKeyReferenceV1)
            && typeof(T) != typeof(SignedTaskBindingProfileV1)
            && typeof(T) != typeof(SignedTaskAuthorizationV1)
            && typeof(T) != typeof(RemoteTaskRegistrationV1))
        {
            return;
        }

        using JsonDocument document = JsonDocument.Parse(canonical);
        // The walk starts at the root with both allowances off.
        RejectNulls(document.RootElement, false, false);
    }

    private static void RejectNulls(JsonElement element, bool allowNull, bool allowPortableDefinition, string? propertyName = null)
    {
        // Null allowance is inherited: childAllowsNull is passed down as the next allowNull. Once
        // a property named definition is reached with allowPortableDefinition set, that value and
        // everything beneath it may be null. For example, with that flag set, {"definition": {"x":
        // null}} passes, while {"other": null} throws.
        bool childAllowsNull = allowNull || (allowPortableDefinition && propertyName == "definition");
        if (element.ValueKind == JsonValueKind.Null && !childAllowsNull)
        {
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Protocol contract properties must be omitted instead of set to null.");
        }

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                RejectNulls(property.Value, childAllowsNull, allowPortableDefinition, property.Name);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                // Array items reuse the array's property name, so elements of a list are judged as
                // if they were the named property itself.
                RejectNulls(item, childAllowsNull, allowPortableDefinition, propertyName);
            }
        }
    }

    private static void ValidateKnownContract<T>(T contract)
    {
        // Each root type goes to its own validator, so field rules beyond the JSON shape are
        // enforced before the contract is returned.
        switch (contract)
        {
            case PortableTaskDefinitionV1 definition:
                SignedProtocolValidator.Validate(definition);
                break;
            case ResourceSlotV1 resourceSlot:
                SignedProtocolValidator.Validate(resourceSlot);
                break;
            case TaskPackageManifestV1 manifest:
                SignedProtocolValidator.Validate(manifest);
                break;
            case SignedJobV1 job:
                SignedProtocolValidator.Validate(job);
                break;
            case SignedResultV1 result:
                SignedProtocolValidator.Validate(result);
                break;
            case SignedProtocolKeyReferenceV1 key:
                SignedProtocolValidator.Validate(key);
                break;
            case SignedTaskBindingProfileV1 profile:
                // Binding profiles and authorizations are validated with allowPlaceholderHash set
                // to true; registrations are validated without that argument.
                SignedTaskBindingAuthorizationValidator.Validate(profile, allowPlaceholderHash: true);
                break;
            case SignedTaskAuthorizationV1 authorization:
                SignedTaskBindingAuthorizationValidator.Validate(authorization, allowPlaceholderHash: true);
                break;
            case RemoteTaskRegistrationV1 registration:
                SignedTaskBindingAuthorizationValidator.Validate(registration);
                break;
            // Every type in the supported set has a case above, so this throws only for a contract
            // outside that set.
            default:
                throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "The requested type is not a SignedProtocolV1 root contract.");
        }
    }
}
