/*
 * Turns a value or JSON text into one fixed canonical JSON string and hashes it with SHA-256, so
 * equal content gives the same digest. A value is first serialized with camelCase names, no
 * indentation and null properties left out, then parsed again. The parsed tree is written back
 * recursively: object properties are sorted by ordinal name and duplicates are rejected, strings
 * are re-escaped in one form, and numbers are limited to safe integers. Every rejection surfaces
 * as a SignedProtocolException carrying a stable code.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElnoRa.Core;

public static class SignedProtocolCanonicalJson
{
    public const string Profile = "ElnoRa.SignedProtocolV1";
    /// <summary>
    /// The limit is counted in UTF-8 bytes, not chars, so text made of non-ASCII characters reaches
    /// it at fewer characters than its Length suggests.
    /// </summary>
    public const int MaximumJsonBytes = 16 * 1024 * 1024;
    /// <summary>
    /// The bounds are ±(2^53 − 1), the widest range in which every integer is exactly representable
    /// as an IEEE 754 double, so readers that parse numbers as doubles see the same value.
    /// </summary>
    public const long MaximumSafeInteger = 9007199254740991;
    public const long MinimumSafeInteger = -9007199254740991;

    /// <summary>
    /// Used only by Canonicalize&lt;T&gt;; because nulls are omitted, a property set to null and
    /// one left out give the same canonical text and hash.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Serialized text goes through the same parse and rewrite as raw JSON, so the serializer's own
    /// key order and escaping never reach the output.
    /// </summary>
    public static string Canonicalize<T>(T value) => CanonicalizeJson(
        JsonSerializer.Serialize(value, SerializerOptions));

    public static string CanonicalizeJson(string json)
    {
        if (json is null)
            throw new SignedProtocolException("SIGNED_PROTOCOL_JSON_INVALID", "Signed protocol JSON is required.");
        // Checked before parsing, so oversized input is rejected without building a document.
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            throw new SignedProtocolException("SIGNED_PROTOCOL_JSON_INVALID", "Signed protocol JSON exceeds the v1 byte limit.");
        try
        {
            // Trailing commas, comments and nesting deeper than 128 levels make parsing throw
            // JsonException, which is mapped to SIGNED_PROTOCOL_JSON_INVALID below.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 128
            });
            var builder = new StringBuilder(json.Length);
            AppendCanonical(builder, document.RootElement);
            return builder.ToString();
        }
        catch (SignedProtocolException)
        {
            throw;
        }
        catch (JsonException exception)
        {
            throw new SignedProtocolException("SIGNED_PROTOCOL_JSON_INVALID", "Signed protocol JSON is invalid.", exception);
        }
        catch (InvalidOperationException exception)
        {
            // An InvalidOperationException raised while element values are read keeps the same
            // stable code but gets a Unicode message.
            throw new SignedProtocolException("SIGNED_PROTOCOL_JSON_INVALID", "Signed protocol JSON contains invalid Unicode.", exception);
        }
    }

    public static string Sha256<T>(T value) => Sha256CanonicalUtf8(Canonicalize(value));

    public static string Sha256Json(string json) => Sha256CanonicalUtf8(CanonicalizeJson(json));

    /// <summary>
    /// Unlike Sha256 and Sha256Json, this hashes its argument as given, so it must only receive
    /// text that is already canonical or two spellings of the same JSON would hash differently; the
    /// result is "sha256:" plus 64 lowercase hex digits, and null hashes like an empty string.
    /// </summary>
    public static string Sha256CanonicalUtf8(string canonicalJson) =>
        "sha256:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson ?? ""))).ToLowerInvariant();

    /// <summary>
    /// Each JSON kind maps to exactly one spelling, so inputs with the same content produce
    /// identical text; arrays keep their element order, and only object properties are reordered.
    /// </summary>
    private static void AppendCanonical(StringBuilder builder, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                AppendObject(builder, element);
                return;
            case JsonValueKind.Array:
                builder.Append('[');
                var first = true;
                foreach (var item in element.EnumerateArray())
                {
                    if (!first) builder.Append(',');
                    first = false;
                    AppendCanonical(builder, item);
                }
                builder.Append(']');
                return;
            case JsonValueKind.String:
                AppendJsonString(builder, element.GetString() ?? "");
                return;
            case JsonValueKind.Number:
                // The number is rewritten from the parsed long rather than copied, so an input of
                // -0 is written as 0.
                builder.Append(ParseSafeInteger(element).ToString(CultureInfo.InvariantCulture));
                return;
            case JsonValueKind.True:
                builder.Append("true");
                return;
            case JsonValueKind.False:
                builder.Append("false");
                return;
            case JsonValueKind.Null:
                builder.Append("null");
                return;
            default:
                throw new SignedProtocolException("SIGNED_PROTOCOL_JSON_INVALID", "Signed protocol JSON contains an unsupported value.");
        }
    }

    private static void AppendObject(StringBuilder builder, JsonElement element)
    {
        // Materialized once because the properties are walked twice: first for the duplicate
        // check, then for output.
        var properties = element.EnumerateObject().ToArray();
        // JsonDocument keeps both copies of a repeated name, so duplicates are caught here on
        // decoded names with ordinal comparison, rather than one copy being silently chosen.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in properties)
        {
            if (!names.Add(property.Name))
                throw new SignedProtocolException("SIGNED_PROTOCOL_JSON_DUPLICATE_PROPERTY", "Signed protocol JSON contains a duplicate property.");
        }

        builder.Append('{');
        var first = true;
        // Ordinal order compares UTF-16 code units, so uppercase sorts before lowercase: names b,
        // a, B are written as B, a, b.
        foreach (var property in properties.OrderBy(item => item.Name, StringComparer.Ordinal))
        {
            if (!first) builder.Append(',');
            first = false;
            AppendJsonString(builder, property.Name);
            builder.Append(':');
            AppendCanonical(builder, property.Value);
        }
        builder.Append('}');
    }

    private static void AppendJsonString(StringBuilder builder, string value)
    {
        builder.Append('"');
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            switch (character)
            {
                case '"':
                    builder.Append("\\\"");
                    continue;
                case '\\':
                    builder.Append("\\\\");
                    continue;
                case '\b':
                    builder.Append("\\b");
                    continue;
                case '\f':
                    builder.Append("\\f");
                    continue;
                case '\n':
                    builder.Append("\\n");
                    continue;
                case '\r':
                    builder.Append("\\r");
                    continue;
                case '\t':
                    builder.Append("\\t");
                    continue;
            }

            if (character < 0x20)
            {
                builder.Append("\\u");
                builder.Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                continue;
            }

            // A high surrogate must be followed directly by a low surrogate; the pair is copied
            // together, and the index skips the second half.
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                    throw new SignedProtocolException("SIGNED_PROTOCOL_JSON_INVALID", "Signed protocol strings must contain valid Unicode.");
                builder.Append(character);
                builder.Append(value[++index]);
                continue;
            }
            // A low surrogate reached here has no preceding high surrogate, since valid pairs were
            // consumed above.
            if (char.IsLowSurrogate(character))
                throw new SignedProtocolException("SIGNED_PROTOCOL_JSON_INVALID", "Signed protocol strings must contain valid Unicode.");
            builder.Append(character);
        }
        builder.Append('"');
    }

    private static long ParseSafeInteger(JsonElement element)
    {
        // The raw token may hold only an optional leading sign and digits, so 1.0 and 1e3 fail
        // even though they equal integers; 9007199254740992 parses as a long but fails the range
        // check.
        if (!long.TryParse(element.GetRawText(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ||
            value is < MinimumSafeInteger or > MaximumSafeInteger)
        {
            throw new SignedProtocolException(
                "SIGNED_PROTOCOL_NUMBER_UNSUPPORTED",
                "Signed protocol numbers must be safe base-10 integers.");
        }
        return value;
    }
}
