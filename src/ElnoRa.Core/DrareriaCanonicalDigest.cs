/*
 * Produces a stable SHA-256 digest of a serializable value. The value is serialized to JSON with
 * camelCase names and then rewritten with each object's properties sorted by ordinal name at every
 * depth. The compact UTF-8 text is hashed into a "sha256:"-prefixed lowercase hex string, so
 * values whose JSON differs only in property order give the same digest.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoRa.Core;

public static class DrareriaCanonicalDigest
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static string Sha256<T>(T value) => Sha256Utf8(Canonicalize(value));

    /// <summary>
    /// A null string hashes the same as an empty one.
    /// </summary>
    public static string Sha256Utf8(string value) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value ?? ""))).ToLowerInvariant();

    public static string Canonicalize<T>(T value)
    {
        using var document = JsonSerializer.SerializeToDocument(value, SerializerOptions);
        using var stream = new MemoryStream();
        // The writer's using block ends before the stream is read, because disposing the writer
        // flushes its buffered output.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
            WriteCanonical(writer, document.RootElement);
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Ordinal order compares character codes, so "Zeta" sorts before "alpha" whatever
                // the current culture.
                foreach (var property in element.EnumerateObject().OrderBy(static item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                // Array order is kept, so a collection meant as a set must be sorted before
                // hashing.
                foreach (var item in element.EnumerateArray())
                    WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}
