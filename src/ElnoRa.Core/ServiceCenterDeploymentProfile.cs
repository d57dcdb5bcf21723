/*
 * Decides which Service Center origins the application uses. Load reads an endpoint profile beside
 * the application and rejects duplicate names, any extra or missing field, or a wrong schema
 * version, then passes the values to Validate. An absent file falls back to the built-in staging
 * profile unless an integrity marker file is present. Validate accepts staging only with the
 * pinned constants, and production only with two distinct custom HTTPS origins, returned in
 * normalized form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ElnoRa.Core;

public sealed record ServiceCenterDeploymentProfile(
    string Environment,
    string PublicSiteOrigin,
    string ServiceApiOrigin)
{
    public const string FileName = "service-center-endpoints.json";

    public const string DevelopmentPublicSiteOrigin =
        "https://staging-web.example";

    public const string DevelopmentServiceApiOrigin =
        "https://staging-api.example";

    public static ServiceCenterDeploymentProfile DevelopmentPreview { get; } = new(
        "staging",
        DevelopmentPublicSiteOrigin,
        DevelopmentServiceApiOrigin);

    /// <summary>
    /// These values are computed on each access. FeedRoot and the request endpoint append paths
    /// directly, relying on origins without a trailing slash, which both the staging constants and
    /// production normalization keep.
    /// </summary>
    public string PublicHost => new Uri(PublicSiteOrigin).Host;

    public Uri FeedRoot => new(
        PublicSiteOrigin + "/feeds/v2/",
        UriKind.Absolute);

    public Uri NativeServiceRequestEndpoint => new(
        ServiceApiOrigin + "/api/v1/service-requests/native",
        UriKind.Absolute);

    public static ServiceCenterDeploymentProfile Load(string applicationDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        var root = Path.GetFullPath(applicationDirectory);
        var path = Path.Combine(root, FileName);
        if (!File.Exists(path))
        {
            // In an integrity-managed installation, a missing profile is an error rather than a
            // silent switch to staging.
            if (File.Exists(Path.Combine(root, "app-integrity.jws")))
            {
                throw new InvalidDataException(
                    "The integrity-managed installation is missing its Service Center endpoint profile.");
            }

            return DevelopmentPreview;
        }

        var file = new FileInfo(path);
        // The size is checked from file metadata before reading, so anything under 64 bytes or
        // over 16 KiB is refused without being loaded.
        if (file.Length is < 64 or > 16 * 1024)
        {
            throw new InvalidDataException(
                "The packaged Service Center endpoint profile has an invalid size.");
        }

        var bytes = File.ReadAllBytes(path);
        // This runs on the raw bytes before parsing, so a repeated name cannot slip through when
        // fields are read by name below.
        RejectDuplicateJsonProperties(bytes);
        using var document = JsonDocument.Parse(bytes);
        var rootEndpoint = document.RootElement;
        var expectedProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            "schemaVersion",
            "environment",
            "publicSiteOrigin",
            "serviceApiOrigin"
        };
        var properties = rootEndpoint.ValueKind == JsonValueKind.Object
            ? rootEndpoint.EnumerateObject().Select(item => item.Name).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        // The file must contain exactly the four expected names, no more and no fewer, with
        // schemaVersion equal to the number 1. A root that is not an object fails the first test.
        if (rootEndpoint.ValueKind != JsonValueKind.Object ||
            !properties.SetEquals(expectedProperties) ||
            !rootEndpoint.TryGetProperty("schemaVersion", out var schema) ||
            schema.ValueKind != JsonValueKind.Number || schema.GetInt32() != 1)
        {
            throw new InvalidDataException(
                "The packaged Service Center endpoint profile has an unexpected shape.");
        }

        return Validate(new ServiceCenterDeploymentProfile(
            RequiredString(rootEndpoint, "environment"),
            RequiredString(rootEndpoint, "publicSiteOrigin"),
            RequiredString(rootEndpoint, "serviceApiOrigin")));
    }

    public static ServiceCenterDeploymentProfile Validate(
        ServiceCenterDeploymentProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The comparison is ordinal and case-sensitive, so "Staging" falls through to the
        // unknown-environment error.
        if (profile.Environment == "staging")
        {
            if (profile.PublicSiteOrigin != DevelopmentPublicSiteOrigin ||
                profile.ServiceApiOrigin != DevelopmentServiceApiOrigin)
            {
                throw new InvalidDataException(
                    "The staging endpoint profile does not match the pinned preview services.");
            }

            return profile;
        }

        if (profile.Environment != "production")
        {
            throw new InvalidDataException(
                "The Service Center endpoint environment is not accepted.");
        }

        var publicSite = CustomHttpsOrigin(profile.PublicSiteOrigin, "public site");
        var serviceApi = CustomHttpsOrigin(profile.ServiceApiOrigin, "service API gateway");
        if (publicSite.Host.Equals(serviceApi.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The production public site and service API gateway origins must be distinct.");
        }

        // GetLeftPart(Authority) drops the root path, so an origin written with a trailing "/" is
        // stored without it, and appending "/feeds/v2/" produces no double slash.
        return new ServiceCenterDeploymentProfile(
            "production",
            publicSite.GetLeftPart(UriPartial.Authority),
            serviceApi.GetLeftPart(UriPartial.Authority));
    }

    private static Uri CustomHttpsOrigin(string value, string description)
    {
        // An origin passes only as an https scheme plus a DNS host on port 443. It may have no
        // user info, query, fragment or path beyond "/", no IP literal, and its host must contain
        // at least one dot.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/" ||
            uri.HostNameType != UriHostNameType.Dns ||
            !uri.Host.Contains('.', StringComparison.Ordinal) || IsForbiddenHost(uri.Host))
        {
            throw new InvalidDataException(
                $"The production Service Center {description} is not an approved custom HTTPS origin.");
        }

        return uri;
    }

    private static bool IsForbiddenHost(string host)
    {
        // A trailing root dot is trimmed and the case folded before matching, so "LOCALHOST." is
        // caught. A label equal to preview, placeholder or example fails anywhere in the host.
        var normalized = host.TrimEnd('.').ToLowerInvariant();
        return normalized is "localhost" or "example.com" ||
               normalized.EndsWith(".pages.dev", StringComparison.Ordinal) ||
               normalized.EndsWith(".workers.dev", StringComparison.Ordinal) ||
               normalized.EndsWith(".example", StringComparison.Ordinal) ||
               normalized.EndsWith(".invalid", StringComparison.Ordinal) ||
               normalized.EndsWith(".test", StringComparison.Ordinal) ||
               normalized.Split('.').Any(label =>
                   label == "preview" || label == "placeholder" || label == "example");
    }

    private static string RequiredString(JsonElement root, string name)
    {
        // The shape check has already guaranteed the property exists. Its value must be a JSON
        // string with non-whitespace content.
        if (root.GetProperty(name).ValueKind != JsonValueKind.String ||
            root.GetProperty(name).GetString() is not { } value ||
            string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException(
                $"The packaged Service Center endpoint field is invalid: {name}.");
        }

        return value;
    }

    private static void RejectDuplicateJsonProperties(ReadOnlySpan<byte> json)
    {
        // Comments, trailing commas and nesting deeper than 4 make Read throw rather than being
        // skipped.
        var reader = new Utf8JsonReader(json, new JsonReaderOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 4
        });
        // There is one name set per open object, so a name may repeat in sibling or nested
        // objects, but a repeat within one object throws.
        var stack = new Stack<HashSet<string>>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                stack.Push(new HashSet<string>(StringComparer.Ordinal));
            }
            else if (reader.TokenType == JsonTokenType.EndObject)
            {
                stack.Pop();
            }
            else if (reader.TokenType == JsonTokenType.PropertyName &&
                     (stack.Count == 0 || !stack.Peek().Add(reader.GetString()!)))
            {
                throw new InvalidDataException(
                    "The packaged Service Center endpoint profile contains duplicate properties.");
            }
        }
    }
}
