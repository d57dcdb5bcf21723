/*
 * Reads an optional JSON file beside the application into an immutable record for a remote worker
 * controller and admin portal, validating addresses as it loads. A missing file gives defaults
 * with FilePresent false. A file that cannot be read, parsed or validated gives a record holding
 * only FilePresent and the error message. All address checks use one helper that takes absolute
 * HTTPS URIs without user info, query or fragment.
 */
using System.IO;
using System.Text.Json;

namespace ElnoRa.Desktop;

internal sealed record RemoteWorkerDesktopConfiguration {
    public bool Enabled { get; init; }
    public string ServiceBaseUri { get; init; } = "";
    public string AdminPortalUri { get; init; } = "";
    public string ControllerId { get; init; } = "";
    public bool FilePresent { get; init; }
    public string ValidationError { get; init; } = "";

    public bool HasValidAdminPortal => TryHttpsUri(AdminPortalUri, requireAdminPath: true, out _);

    public static RemoteWorkerDesktopConfiguration Load(string applicationDirectory) {
        string file = Path.Combine(applicationDirectory, "remote-worker-runtime.json");
        if (!File.Exists(file)) return new RemoteWorkerDesktopConfiguration();
        try {
            // Names must match camelCase exactly, so "serviceBaseUri" binds but "ServiceBaseUri"
            // does not.
            var options = new JsonSerializerOptions {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = false
            };
            var value = JsonSerializer.Deserialize<RemoteWorkerDesktopConfiguration>(File.ReadAllText(file), options)
                ?? throw new InvalidDataException("The remote Worker runtime configuration is empty.");
            // Service and controller are only checked when Enabled is true, so a disabled file may
            // leave them blank.
            if (value.Enabled
                && (!TryHttpsUri(value.ServiceBaseUri, requireAdminPath: false, out _)
                    || string.IsNullOrWhiteSpace(value.ControllerId)))
                throw new InvalidDataException("The remote Worker controller configuration is invalid.");
            if (!string.IsNullOrWhiteSpace(value.AdminPortalUri)
                && !TryHttpsUri(value.AdminPortalUri, requireAdminPath: true, out _))
                throw new InvalidDataException("The remote Worker admin portal must be an HTTPS /admin address.");
            // Forces FilePresent to true, overriding any value in the JSON.
            return value with { FilePresent = true };
        } catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // Discards all parsed values, so Enabled falls back to false.
            return new RemoteWorkerDesktopConfiguration { FilePresent = true, ValidationError = ex.Message };
        }
    }

    public bool TryGetAdminPortal(out Uri uri) => TryHttpsUri(AdminPortalUri, requireAdminPath: true, out uri);

    private static bool TryHttpsUri(string value, bool requireAdminPath, out Uri uri) {
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)) {
            uri = null!;
            return false;
        }

        string path = uri.AbsolutePath.TrimEnd('/');
        if ((requireAdminPath && path != "/admin") || (!requireAdminPath && path.Length > 0)) {
            uri = null!;
            return false;
        }
        return true;
    }
}
