using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrisaLia.Client.Application;

/// <summary>One JSON setting for manifests, state files, signatures and diagnostic exports.</summary>
public static class JsonSupport
{
    public static readonly JsonSerializerOptions Strict = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Strict);

    public static T Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Strict) ?? throw new JsonException("The JSON document is empty.");
}
