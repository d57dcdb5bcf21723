/*
 * Loads the runtime licensing settings from license-runtime.json in the given directory. If the
 * file is missing, it returns placeholder endpoints. Otherwise it parses the file with exact
 * property names and rejects unknown members. It throws if the schema version is not 1, the
 * service URI is not absolute HTTPS, or the issuer is not an absolute URI.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ElnoRa.Licensing;

namespace ElnoRa.Licensing.Windows;

public sealed record LicenseRuntimeConfiguration
{
    public required int SchemaVersion { get; init; }
    public required string ServiceBaseUri { get; init; }
    public required string Issuer { get; init; }
    /// <summary>
    /// Keeps the product constant when the JSON omits Audience, and also in the fallback object.
    /// </summary>
    public string Audience { get; init; } = LicenseProductConstants.Audience;

    public static LicenseRuntimeConfiguration Load(string applicationDirectory)
    {
        var path = Path.Combine(applicationDirectory, "license-runtime.json");
        if (!File.Exists(path))
        {
            // This fallback skips the checks below and is used only when the file does not exist.
            return new()
            {
                SchemaVersion = 1,
                ServiceBaseUri = "https://license.invalid.example",
                Issuer = "https://license.invalid.example"
            };
        }
        var value = JsonSerializer.Deserialize<LicenseRuntimeConfiguration>(
            File.ReadAllText(path),
            new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = false,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            });
        if (value is null || value.SchemaVersion != 1
            || !Uri.TryCreate(value.ServiceBaseUri, UriKind.Absolute, out var service)
            || service.Scheme != Uri.UriSchemeHttps
            || !Uri.TryCreate(value.Issuer, UriKind.Absolute, out _))
        {
            throw new InvalidDataException("license-runtime.json is invalid.");
        }
        return value;
    }
}
