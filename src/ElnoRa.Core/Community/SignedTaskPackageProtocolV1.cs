/*
 * Writes and reads the requirements and signature entries of a task package in canonical JSON and
 * rejects any value that breaks their contract. Writing runs Validate before canonicalizing, so
 * invalid values never become text; reading canonicalizes the input, rejects explicit nulls,
 * deserializes with the shared SignedProtocolJson options and validates again. Every rule failure
 * surfaces as SignedProtocolException with a code, and the signature payload accepts only the
 * fixed type and algorithm constants.
 */
using System.Text.Json;

namespace ElnoRa.Core;

/// <summary>
/// The .oftask entries outside the SignedProtocolV1 root set: requirements.json and signature.json.
/// Both use the closed camelCase form of <see cref="SignedProtocolJson"/>; the publisher signs the
/// canonical JSON of the signature payload.
/// </summary>
public static class SignedTaskPackageProtocolV1
{
    public const string PayloadType = "ElnoRa.Oftask.V1";
    public const string Algorithm = "ES256";

    /// <summary>
    /// Validate throws for any type other than the requirements, signature and signature payload
    /// records, so this cannot canonicalize arbitrary objects.
    /// </summary>
    public static string SerializeCanonical<T>(T value)
    {
        Validate(value);
        return SignedProtocolCanonicalJson.Canonicalize(value);
    }

    /// <summary>
    /// Produces the text the publisher signs; any change to its output changes the signed bytes.
    /// </summary>
    public static string CanonicalizeSignaturePreimage(TaskPackageSignaturePayloadV1 payload)
    {
        Validate(payload);
        return SignedProtocolCanonicalJson.Canonicalize(payload);
    }

    public static T DeserializeStrict<T>(string json)
    {
        // Only the two package entries can be read; a payload is read only as part of a signature,
        // and asking for it directly is refused.
        if (typeof(T) != typeof(TaskPackageRequirementsV1) && typeof(T) != typeof(TaskPackageSignatureV1))
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "The requested type is not a task package entry.");
        // The null scan and the deserializer both work on this canonical text rather than on the
        // input as given.
        var canonical = SignedProtocolCanonicalJson.CanonicalizeJson(json);
        T? value;
        try
        {
            // An explicit null anywhere in the tree is refused before binding, so an omitted
            // member and a null member are never confused; the parsed document is disposed right
            // after the scan.
            using (var document = JsonDocument.Parse(canonical))
                RejectNulls(document.RootElement);
            value = JsonSerializer.Deserialize<T>(canonical, SignedProtocolJson.Options);
        }
        catch (JsonException exception)
        {
            // A deserialization failure is reported as a contract violation that carries the
            // original exception.
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Task package JSON does not match the closed contract.", exception);
        }
        if (value is null)
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Task package JSON did not contain the required contract.");
        // Binding checks only the JSON shape; the field rules for text, digests, sets and
        // timestamps run here.
        Validate(value);
        return value;
    }

    /// <summary>
    /// Dispatches on the runtime type of the value.
    /// </summary>
    private static void Validate<T>(T value)
    {
        switch (value)
        {
            case TaskPackageRequirementsV1 requirements:
                SignedProtocolValidator.RequireSchemaV1(requirements.SchemaVersion);
                SignedProtocolValidator.RequireText(requirements.RequiredElnoRaVersion, nameof(requirements.RequiredElnoRaVersion));
                SignedProtocolValidator.RequireText(requirements.RequiredEngine, nameof(requirements.RequiredEngine));
                RequireSet(requirements.RequiredCapabilities, nameof(requirements.RequiredCapabilities));
                RequireSet(requirements.RequiredPlugins, nameof(requirements.RequiredPlugins));
                RequireSet(requirements.RequiredPluginActions, nameof(requirements.RequiredPluginActions));
                RequireSet(requirements.RequiredExternalActionScopes, nameof(requirements.RequiredExternalActionScopes));
                break;
            case TaskPackageSignatureV1 signature:
                // A signature validates its nested payload first, so a bad payload is reported
                // before a missing signature string.
                Validate(signature.Payload);
                SignedProtocolValidator.RequireText(signature.Signature, nameof(signature.Signature));
                break;
            case TaskPackageSignaturePayloadV1 payload:
                SignedProtocolValidator.RequireSchemaV1(payload.SchemaVersion);
                // Both must equal the constants exactly under ordinal string comparison, e.g. an
                // algorithm of "es256" is refused.
                if (payload.Type != PayloadType || payload.Algorithm != Algorithm)
                    throw new SignedProtocolException("TASK_PACKAGE_SIGNATURE_INVALID", "The signature payload type or algorithm is not supported.");
                SignedProtocolValidator.RequireText(payload.PublisherId, nameof(payload.PublisherId));
                SignedProtocolValidator.RequireText(payload.PublisherKeyId, nameof(payload.PublisherKeyId));
                SignedProtocolValidator.RequireText(payload.PackageId, nameof(payload.PackageId));
                SignedProtocolValidator.RequireText(payload.TaskDefinitionId, nameof(payload.TaskDefinitionId));
                SignedProtocolValidator.RequireText(payload.TaskVersion, nameof(payload.TaskVersion));
                SignedProtocolValidator.RequireSha256Digest(payload.TaskDefinitionHash, nameof(payload.TaskDefinitionHash));
                SignedProtocolValidator.RequireSha256Digest(payload.PackageHash, nameof(payload.PackageHash));
                if (!SignedProtocolValidator.IsIso8601Timestamp(payload.SignedAt))
                    throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "SignedAt is not an ISO 8601 timestamp.");
                break;
            default:
                throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "The value is not a task package entry.");
        }
    }

    private static void RequireSet(IReadOnlyList<string>? values, string fieldName)
    {
        // A set must be non-null, hold no blank entries and contain no ordinal duplicates; e.g.
        // ["a","A"] passes, ["a","a"] fails, and an empty list passes.
        if (values is null || values.Any(string.IsNullOrWhiteSpace) || values.Distinct(StringComparer.Ordinal).Count() != values.Count)
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", $"{fieldName} is invalid.");
    }

    private static void RejectNulls(JsonElement element)
    {
        // Recurses through object members and array items; strings, numbers and booleans end the
        // walk.
        if (element.ValueKind == JsonValueKind.Null)
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "Task package properties must be omitted instead of set to null.");
        if (element.ValueKind == JsonValueKind.Object)
            foreach (var property in element.EnumerateObject()) RejectNulls(property.Value);
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectNulls(item);
    }
}
