using System.Globalization;
using System.Text.Json;

namespace ElnoRa.Core;

public static class ServiceCenterContentProjector
{
    /// <summary>
    /// A config that is null or not a JSON object returns the fallback untouched. Otherwise "brand"
    /// and "contact" must both be present, since GetProperty throws KeyNotFoundException when
    /// either is absent. Only the listed properties are replaced, on a copy of the fallback.
    /// </summary>
    public static ServiceCenterBootstrapConfiguration BootstrapConfiguration(
        JsonElement? config,
        ServiceCenterBootstrapConfiguration fallback)
    {
        ArgumentNullException.ThrowIfNull(fallback);
        if (config is not { ValueKind: JsonValueKind.Object } configurationElement) return fallback;
        var brand = configurationElement.GetProperty("brand");
        var contact = configurationElement.GetProperty("contact");
        // The WhatsApp fields may be absent, null or empty, and then become empty strings. The URL
        // is only length-checked and kept as given; it is not parsed or host-checked like content
        // links.
        var whatsAppUrl = OptionalEmptyString(contact, "whatsAppUrl", 2048);
        var whatsAppDisplayName = ServiceCenterSafeText.ToPlainText(OptionalEmptyString(contact, "whatsAppDisplayName", 100), 100);
        // Website and privacy URLs are only required and bounded to 2048 characters, while names
        // and summaries are also reduced to plain text.
        return fallback with
        {
            ProductName = ServiceCenterSafeText.ToPlainText(RequiredString(brand, "productName", 100), 100),
            ProductSummary = ServiceCenterSafeText.ToPlainText(RequiredString(brand, "productSummary", 500), 500),
            WebsiteUrl = RequiredString(brand, "websiteUrl", 2048),
            PrivacyUrl = RequiredString(brand, "privacyUrl", 2048),
            SupportEmail = OptionalEmail(contact),
            WhatsAppUrl = whatsAppUrl,
            WhatsAppDisplayName = whatsAppDisplayName
        };
    }

    public static ServiceCenterProductIntroduction ProductIntroduction(
        JsonElement? config,
        string defaultProductName,
        string defaultProductSummary)
    {
        // Without an object config, the caller's defaults are returned exactly as given, with no
        // plain-text conversion.
        if (config is not { ValueKind: JsonValueKind.Object } configurationElement) return new ServiceCenterProductIntroduction(defaultProductName, defaultProductSummary);
        var brand = configurationElement.GetProperty("brand");
        return new ServiceCenterProductIntroduction(
            ServiceCenterSafeText.ToPlainText(RequiredString(brand, "productName", 100), 100),
            ServiceCenterSafeText.ToPlainText(RequiredString(brand, "productSummary", 500), 500));
    }

    /// <summary>
    /// Every item is projected, and so validated, before the visibility filter. A malformed item
    /// therefore throws even when it has expired or targets another client version. Visible items
    /// come out newest first.
    /// </summary>
    public static IReadOnlyList<ServiceCenterAnnouncement> Announcements(JsonElement[] items, string clientVersion, DateTimeOffset nowUtc, string trustedHost = null) =>
        (items ?? Array.Empty<JsonElement>())
        .Select(item => Announcement(item, TrustedHost(trustedHost)))
        .Where(item => IsAnnouncementVisible(item.Source, clientVersion, nowUtc))
        .Select(item => item.Projection)
        .OrderByDescending(item => item.PublishedAtUtc)
        .ToArray();

    /// <summary>
    /// Expiry is checked first, so expired messages are never projected and their other fields go
    /// unchecked. Each item still needs an "expiresAtUtc" property, which may be null. The result
    /// is ordered urgent, then important, then normal, and newest first within a priority.
    /// </summary>
    public static IReadOnlyList<ServiceCenterMessage> Messages(JsonElement[] items, DateTimeOffset nowUtc, string trustedHost = null) =>
        (items ?? Array.Empty<JsonElement>()).Where(item => OptionalDate(item, "expiresAtUtc") is not { } expiry || expiry > nowUtc)
        .Select(item => Message(item, TrustedHost(trustedHost)))
        .OrderByDescending(item => PriorityRank(item.Priority))
        .ThenByDescending(item => item.PublishedAtUtc)
        .ToArray();

    /// <summary>
    /// Categories sort by ordinal id. Questions within a category sort by the current culture
    /// ignoring case, so question order can differ between user locales.
    /// </summary>
    public static IReadOnlyList<ServiceCenterFaqEntry> Faq(JsonElement[] items) =>
        (items ?? Array.Empty<JsonElement>())
        .Select(FaqEntry)
        .OrderBy(item => item.CategoryId, StringComparer.Ordinal)
        .ThenBy(item => item.Question, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    public static IReadOnlyList<ServiceCenterPluginCatalogItem> Plugins(
        JsonElement[] items,
        IReadOnlyList<PluginRecord> installed,
        string trustedHost = null)
    {
        ArgumentNullException.ThrowIfNull(installed);
        // Catalog entries are grouped by pluginId ignoring case, and only the one with the highest
        // version per PluginManifestRules.CompareVersions is kept. Each entry needs a pluginId and
        // a version string, or the whole call throws.
        var online = (items ?? Array.Empty<JsonElement>())
            .GroupBy(item => RequiredString(item, "pluginId", 128), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group
                .OrderByDescending(item => RequiredString(item, "version", 64), Comparer<string>.Create(PluginManifestRules.CompareVersions))
                .First(), StringComparer.OrdinalIgnoreCase);
        // Installed records are reduced the same way, keeping the highest installed version per
        // case-insensitive id.
        var local = installed.GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group
                .OrderByDescending(item => item.Version, Comparer<string>.Create(PluginManifestRules.CompareVersions))
                .First(), StringComparer.OrdinalIgnoreCase);
        // Concat puts catalog keys first, so when a plugin is both listed and installed, the
        // catalog's id spelling wins. A missing catalog entry arrives as a default JsonElement and
        // a missing installed record as null. Plugins with an update sort first, then by title.
        return online.Keys.Concat(local.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => Plugin(id, online.GetValueOrDefault(id), local.GetValueOrDefault(id), TrustedHost(trustedHost)))
            .OrderByDescending(item => item.UpdateAvailable)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The raw element travels with the projection so that IsAnnouncementVisible can read the
    /// expiry and client-version bounds, which the projection does not carry.
    /// </summary>
    private static (JsonElement Source, ServiceCenterAnnouncement Projection) Announcement(JsonElement item, string trustedHost) =>
        (item, new(
            RequiredString(item, "id", 128),
            RequiredEnum(item, "severity", "info", "important", "security", "compatibility"),
            ServiceCenterSafeText.ToPlainText(RequiredString(item, "title", 200), 200),
            ServiceCenterSafeText.ToPlainText(RequiredString(item, "summary", 500), 500),
            ServiceCenterSafeText.ToPlainText(RequiredString(item, "bodyMarkdown", 20000), 20000),
            RequiredDate(item, "publishedAtUtc"),
            Links(item, trustedHost)));

    /// <summary>
    /// Category, priority and displayPolicy must match one of the listed values exactly, case
    /// included, so "Urgent" is rejected.
    /// </summary>
    private static ServiceCenterMessage Message(JsonElement item, string trustedHost) =>
        new(RequiredString(item, "id", 128), RequiredEnum(item, "category", "product", "plugin", "service", "security", "compatibility"),
            RequiredEnum(item, "priority", "normal", "important", "urgent"), ServiceCenterSafeText.ToPlainText(RequiredString(item, "title", 200), 200),
            ServiceCenterSafeText.ToPlainText(RequiredString(item, "bodyMarkdown", 20000), 20000), RequiredDate(item, "publishedAtUtc"),
            RequiredEnum(item, "displayPolicy", "message-center", "once-per-version", "once-per-message"), Links(item, trustedHost));

    private static ServiceCenterFaqEntry FaqEntry(JsonElement item)
    {
        var keywords = item.GetProperty("keywords");
        // "keywords" must be an array of at most 30 entries. A missing property throws
        // KeyNotFoundException.
        if (keywords.ValueKind != JsonValueKind.Array || keywords.GetArrayLength() > 30) throw new InvalidDataException("FAQ keywords are invalid.");
        // Each keyword must be a string and is cut to 50 plain-text characters. Keywords that
        // clean to nothing are dropped, and duplicates are removed ignoring case under the current
        // culture, so the stored list can be shorter than the JSON array.
        var rawKeywords = keywords.EnumerateArray().Select(value =>
        {
            if (value.ValueKind != JsonValueKind.String) throw new InvalidDataException("FAQ keyword is invalid.");
            return ServiceCenterSafeText.ToPlainText(value.GetString(), 50);
        }).Where(value => value.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
        // The escalation flag must be a JSON true or false; a string such as "true" is rejected.
        return new(RequiredString(item, "id", 128), RequiredString(item, "categoryId", 128),
            ServiceCenterSafeText.ToPlainText(RequiredString(item, "question", 500), 500),
            ServiceCenterSafeText.ToPlainText(RequiredString(item, "answerMarkdown", 20000), 20000), rawKeywords,
            RequiredDate(item, "updatedAtUtc"), item.GetProperty("supportEscalationAllowed").ValueKind is JsonValueKind.True or JsonValueKind.False
                ? item.GetProperty("supportEscalationAllowed").GetBoolean()
                : throw new InvalidDataException("FAQ escalation flag is invalid."), false);
    }

    private static ServiceCenterPluginCatalogItem Plugin(string id, JsonElement online, PluginRecord installed, string trustedHost)
    {
        // A default JsonElement has ValueKind Undefined, so this is false exactly when the id came
        // only from installed records.
        var available = online.ValueKind == JsonValueKind.Object;
        var onlineVersion = available ? RequiredString(online, "version", 64) : null;
        // Without a catalog entry, the title falls back to the installed name and then to the id.
        var title = available
            ? ServiceCenterSafeText.ToPlainText(RequiredString(online, "title", 200), 200)
            : installed?.Name ?? id;
        var summary = available
            ? ServiceCenterSafeText.ToPlainText(RequiredString(online, "summary", 500), 500)
            : "Installed locally; the current signed catalog has no matching entry.";
        var detailsUrl = available ? RequiredTrustedUri(online, "detailsUrl", trustedHost) : null;
        var installedOne = installed is not null;
        // An update is reported only for an installed plugin with a catalog entry whose version
        // CompareVersions ranks above the installed one.
        var updateAvailable = installedOne && onlineVersion is not null && PluginManifestRules.CompareVersions(onlineVersion, installed.Version) > 0;
        // There are four states: catalog-only; installed with a newer catalog version; installed
        // with no catalog entry; and installed at or above the catalog version, which counts as up
        // to date.
        var status = !installedOne ? $"Version {onlineVersion} available · not installed"
            : updateAvailable ? $"Installed {installed.Version} · update to {onlineVersion} available"
            : onlineVersion is null ? $"Installed {installed.Version} · no online entry"
            : $"Installed {installed.Version} · up to date";
        return new(id, title, summary, onlineVersion, installed?.Version, installedOne, updateAvailable, detailsUrl, status);
    }

    /// <summary>
    /// Expiry is exclusive, so an item expiring exactly at nowUtc is hidden. Both client-version
    /// bounds are inclusive, so a client at exactly the minimum or maximum still sees the item. The
    /// minimum is required; the maximum may be null.
    /// </summary>
    private static bool IsAnnouncementVisible(JsonElement source, string clientVersion, DateTimeOffset nowUtc)
    {
        if (OptionalDate(source, "expiresAtUtc") is { } expiry && expiry <= nowUtc) return false;
        var minimum = RequiredString(source, "minimumClientVersion", 64);
        var maximum = OptionalString(source, "maximumClientVersion", 64);
        return PluginManifestRules.CompareVersions(clientVersion, minimum) >= 0
            && (maximum is null || PluginManifestRules.CompareVersions(clientVersion, maximum) <= 0);
    }

    /// <summary>
    /// "links" must be present and be an array of at most 10 entries. An empty array is allowed and
    /// yields no links.
    /// </summary>
    private static IReadOnlyList<ServiceCenterLink> Links(JsonElement item, string trustedHost)
    {
        var links = item.GetProperty("links");
        if (links.ValueKind != JsonValueKind.Array || links.GetArrayLength() > 10) throw new InvalidDataException("Content links are invalid.");
        return links.EnumerateArray()
            .Select(link => new ServiceCenterLink(ServiceCenterSafeText.ToPlainText(RequiredString(link, "label", 100), 100),
                RequiredTrustedUri(link, "url", trustedHost)))
            .ToArray();
    }

    private static Uri RequiredTrustedUri(JsonElement item, string propertyName, string trustedHost)
    {
        // A URL is accepted only if it is absolute https on the trusted host (case ignored), has
        // no user info and uses the default port, so a URL on port 8443 is rejected.
        if (!Uri.TryCreate(RequiredString(item, propertyName, 2048), UriKind.Absolute, out var value) || value.Scheme != Uri.UriSchemeHttps
            || !value.Host.Equals(trustedHost, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(value.UserInfo) || !value.IsDefaultPort)
            throw new InvalidDataException("Content link is not trusted.");
        return value;
    }

    /// <summary>
    /// A null, empty or whitespace host falls back to DevelopmentPreview.PublicHost.
    /// </summary>
    private static string TrustedHost(string value) => string.IsNullOrWhiteSpace(value)
        ? ServiceCenterDeploymentProfile.DevelopmentPreview.PublicHost
        : value;

    private static string RequiredEnum(JsonElement item, string propertyName, params string[] allowed)
    {
        var value = RequiredString(item, propertyName, 100);
        if (!allowed.Contains(value, StringComparer.Ordinal)) throw new InvalidDataException($"Content field {propertyName} is invalid.");
        return value;
    }

    /// <summary>
    /// A missing or non-string property is reported as "missing". An empty string, or one longer
    /// than maximumLength, is reported as "outside its bounds".
    /// </summary>
    private static string RequiredString(JsonElement item, string propertyName, int maximumLength)
    {
        if (!item.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String) throw new InvalidDataException($"Content field {propertyName} is missing.");
        var text = value.GetString();
        if (text.Length == 0 || text.Length > maximumLength) throw new InvalidDataException($"Content field {propertyName} is outside its bounds.");
        return text;
    }

    /// <summary>
    /// The property must exist, since GetProperty throws otherwise, and must be null or a non-empty
    /// string. Unlike OptionalEmptyString, this rejects "".
    /// </summary>
    private static string OptionalString(JsonElement item, string propertyName, int maximumLength)
    {
        var value = item.GetProperty(propertyName);
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: >= 1 } text || text.Length > maximumLength)
            throw new InvalidDataException($"Optional content field {propertyName} is invalid.");
        return text;
    }

    /// <summary>
    /// Absent, null and "" all come back as "". Only a non-string value or an over-long string
    /// throws.
    /// </summary>
    private static string OptionalEmptyString(JsonElement item, string propertyName, int maximumLength)
    {
        if (!item.TryGetProperty(propertyName, out var value)) return "";
        if (value.ValueKind == JsonValueKind.Null) return "";
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } text || text.Length > maximumLength)
            throw new InvalidDataException($"Optional content field {propertyName} is invalid.");
        return text;
    }

    /// <summary>
    /// An absent or null email reaches the policy check as "", and ServiceCenterContactPolicy
    /// decides whether that passes.
    /// </summary>
    private static string OptionalEmail(JsonElement contact)
    {
        var value = OptionalEmptyString(contact, "email", 254);
        if (!ServiceCenterContactPolicy.IsValidOptionalEmail(value))
            throw new InvalidDataException("Optional contact email is invalid.");
        return value;
    }

    /// <summary>
    /// Text without an offset is read as UTC, and every result is shifted to offset zero; for
    /// example, 10:00+02:00 becomes 08:00+00:00.
    /// </summary>
    private static DateTimeOffset RequiredDate(JsonElement item, string propertyName) =>
        DateTimeOffset.TryParse(RequiredString(item, propertyName, 64), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value
            : throw new InvalidDataException($"Content date {propertyName} is invalid.");

    /// <summary>
    /// The property must be present; only an explicit null means "no date".
    /// </summary>
    private static DateTimeOffset? OptionalDate(JsonElement item, string propertyName) =>
        item.GetProperty(propertyName).ValueKind == JsonValueKind.Null ? null : RequiredDate(item, propertyName);

    /// <summary>
    /// Unknown values rank with normal, though Message only lets normal, important and urgent
    /// through.
    /// </summary>
    private static int PriorityRank(string priority) => priority switch { "urgent" => 3, "important" => 2, _ => 1 };
}
