using System.Text.Json;

namespace ElnoRa.Contracts;

/// <summary>
/// The JSON form of ElnoRa's own documents (context.json, result.json, heartbeat.json, stored
/// *_json columns): camelCase names, enums as numbers, case-sensitive reading. Everything written
/// here is read back here; required members, [JsonIgnore] and extension data are honoured.
/// </summary>
public static class ElnoRaJson
{
    private static readonly JsonSerializerOptions Indented = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// No enum converter is configured, so enums are written as numbers. Renumbering an enum member
    /// changes the meaning of stored documents.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Indented);

    /// <summary>One line with a fixed member order; used where the text is hashed.</summary>
    public static string SerializeCompact<T>(T value) => JsonSerializer.Serialize(value, Compact);

    public static T Deserialize<T>(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Reading always uses Compact; indentation does not matter to the reader. Names match
        // case-sensitively by default.
        return JsonSerializer.Deserialize<T>(json, Compact)
            ?? throw new InvalidDataException($"The JSON document is null where {typeof(T).Name} is expected.");
    }
}
