/*
 * Holds product, contact and sharing settings with built-in defaults. SafeDefault swaps in site
 * URLs taken from a deployment profile. TryGetWhatsAppUri checks a chat link strictly, and
 * WhatsAppConfigured needs both a display name and a link that passes that check. ShareText leaves
 * out the website when contacts are turned off.
 */
namespace ElnoRa.Core;

public sealed record ServiceCenterBootstrapConfiguration
{
    public int SchemaVersion { get; init; } = 1;
    public string ProductName { get; init; } = "ElnoRa";
    public string ProductSummary { get; init; } = "A local unattended automation platform for Microsoft Excel and packaged EXE tools.";
    public string WebsiteUrl { get; init; } = "https://product-site.example";
    public string PrivacyUrl { get; init; } = "https://product-site.example/privacy/";
    public string SupportEmail { get; init; } = "support@product-site.example";
    public string WhatsAppDisplayName { get; init; } = "";
    public string WhatsAppUrl { get; init; } = "";
    public bool WhatsAppConfigured =>
        !string.IsNullOrWhiteSpace(WhatsAppDisplayName) &&
        TryGetWhatsAppUri(WhatsAppUrl, out _);
    public bool ContactsConfigured { get; init; } = true;
    public string ShareText =>
        ContactsConfigured
            ? $"{ProductName}: {ProductSummary} {WebsiteUrl}"
            : $"{ProductName}: {ProductSummary}";

    public static ServiceCenterBootstrapConfiguration SafeDefault(
        string publicSiteOrigin = "https://product-site.example")
    {
        // Only the exact default origin picks the development preview profile. Any other origin
        // builds a validated production profile whose validation endpoint is the origin's host
        // prefixed with "api-validation.", and new Uri throws if the origin is not an absolute
        // URI.
        var profile = publicSiteOrigin == "https://product-site.example"
            ? ServiceCenterDeploymentProfile.DevelopmentPreview
            : ServiceCenterDeploymentProfile.Validate(
                new ServiceCenterDeploymentProfile(
                    "production",
                    publicSiteOrigin,
                    "https://api-validation." + new Uri(publicSiteOrigin).Host));
        // Only the website and privacy URLs follow the profile, and every other property keeps its
        // default.
        return new ServiceCenterBootstrapConfiguration
        {
            WebsiteUrl = profile.PublicSiteOrigin,
            PrivacyUrl = profile.PublicSiteOrigin + "/privacy/"
        };
    }

    /// <summary>
    /// The phone part runs from the prefix to the first '?' and must be 7 to 15 ASCII digits. A
    /// 10-digit number passes and a 6-digit one fails.
    /// </summary>
    public static bool TryGetWhatsAppUri(string value, out Uri? uri)
    {
        uri = null;
        if (value is null || !value.StartsWith("https://wa.me/", StringComparison.Ordinal)) return false;
        var queryIndex = value.IndexOf('?', "https://wa.me/".Length);
        var phoneEnd = queryIndex < 0 ? value.Length : queryIndex;
        var phone = value.AsSpan("https://wa.me/".Length,
            phoneEnd - "https://wa.me/".Length);
        if (phone.Length is < 7 or > 15 || !ContainsOnlyAsciiDigits(phone)) return false;
        if (queryIndex >= 0)
        {
            var query = value.AsSpan(queryIndex + 1);
            // The only query accepted starts with "text=", and since '&' is not an allowed
            // character, a second parameter fails the check.
            if (!query.StartsWith("text=", StringComparison.Ordinal)) return false;
            if (!IsApprovedWhatsAppTextValue(query[5..])) return false;
        }
        // The parsed URI's original string must match the input exactly, or the method returns
        // false.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var created) ||
            !string.Equals(created.OriginalString, value, StringComparison.Ordinal)) return false;
        uri = created;
        return true;
    }

    private static bool ContainsOnlyAsciiDigits(ReadOnlySpan<char> value)
    {
        foreach (var character in value) if (!char.IsAsciiDigit(character)) return false;
        return true;
    }

    private static bool IsApprovedWhatsAppTextValue(ReadOnlySpan<char> value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            // A '%' needs two hex digits after it. A trailing "%4" fails, while "%41" passes and
            // both digits are skipped.
            if (character == '%')
            {
                if (index + 2 >= value.Length ||
                    !char.IsAsciiHexDigit(value[index + 1]) ||
                    !char.IsAsciiHexDigit(value[index + 2])) return false;
                index += 2;
                continue;
            }
            if (!IsApprovedWhatsAppTextCharacter(character)) return false;
        }
        return true;
    }

    /// <summary>
    /// Space, '&amp;', '#' and a bare '%' are not in this set, so they must arrive percent-encoded.
    /// </summary>
    private static bool IsApprovedWhatsAppTextCharacter(char value) =>
        char.IsAsciiLetterOrDigit(value) || value is '-' or '.' or '_' or '~' or '!' or '$'
            or '\'' or '(' or ')' or '*' or '+' or ',' or ';' or '=' or ':' or '@'
            or '/' or '?';
}
