/*
 * Fetches, checks and caches signed service-center content feeds, falling back to the last
 * verified cached copy whenever a refresh fails. A load first reads the cache, trying the active
 * generation before the previous one, and uses it for the ETag round trip, the rollback baseline
 * and the fallback. A fresh response goes through Verify, which checks size, duplicate properties,
 * the strict wrapper, the JWS via StrictJws.Verify and the claim shape and URLs. Only then does
 * SaveCache copy the active file to the previous generation, re-verify and move the new file in,
 * and record the ETag. Failures that IsContentFailure accepts become result errors rather than
 * exceptions.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElnoRa.Core;
using ElnoRa.Licensing;

namespace ElnoRa.Infrastructure;

public sealed class ServiceCenterContentService : IDisposable
{
    /// <summary>
    /// Token type handed to StrictJws.Verify for every feed payload.
    /// </summary>
    public const string ContentTokenType = "OF-SERVICE-CONTENT+jws";
    /// <summary>
    /// One byte limit used in three places: the advertised Content-Length, the bounded body read,
    /// and the UTF-8 byte count in Verify, so cached files are held to it too.
    /// </summary>
    public const int MaximumDocumentBytes = 2_000_000;
    /// <summary>
    /// Checked against the wrapper's Jws string and also passed as the length bound to
    /// StrictJws.Verify.
    /// </summary>
    public const int MaximumJwsLength = 1_500_000;
    /// <summary>
    /// The only accepted feed names. ValidateFeedType rejects anything else, so only these names
    /// are combined into cache file paths, and RefreshAllAsync loads each of them.
    /// </summary>
    private static readonly string[] FeedTypes = ["public-config", "announcements", "plugins", "messages", "faq", "downloads"];
    /// <summary>
    /// Exact field sets that every item of a feed must have, with no missing or extra fields.
    /// "public-config" has no entry because ValidateClaims requires that feed to carry Config and
    /// no Items.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ItemProperties =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["announcements"] = ["id", "severity", "title", "summary", "bodyMarkdown", "publishedAtUtc", "expiresAtUtc", "minimumClientVersion", "maximumClientVersion", "links"],
            ["plugins"] = ["id", "pluginId", "version", "title", "summary", "publishedAtUtc", "detailsUrl", "downloadId", "sha256", "minimumClientVersion"],
            ["messages"] = ["id", "category", "priority", "title", "bodyMarkdown", "publishedAtUtc", "expiresAtUtc", "displayPolicy", "links"],
            ["faq"] = ["id", "categoryId", "question", "answerMarkdown", "keywords", "updatedAtUtc", "supportEscalationAllowed"],
            ["downloads"] = ["id", "version", "platform", "architecture", "url", "sizeBytes", "sha256", "releaseNotesUrl"]
        };
    /// <summary>
    /// Names are case-sensitive and unknown members throw JsonException, which IsContentFailure
    /// counts as a content failure.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJson = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private readonly ElnoRaPaths _paths;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor built the client itself, so Dispose leaves a caller-supplied
    /// client alone.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly Es256KeySet _keys;
    private readonly ServiceCenterDeploymentProfile _deploymentProfile;

    /// <summary>
    /// Host that every feed URL and the config allowlist must match.
    /// </summary>
    public string TrustedHost => _deploymentProfile.PublicHost;

    /// <summary>
    /// Creates the cache directories up front, defaults to the embedded key set, and runs the
    /// deployment profile through Validate even when the caller supplies one.
    /// </summary>
    public ServiceCenterContentService(
        ElnoRaPaths paths,
        HttpClient? httpClient = null,
        Es256KeySet? keys = null,
        ServiceCenterDeploymentProfile? deploymentProfile = null)
    {
        _paths = paths;
        _paths.EnsureServiceCenterCreated();
        _keys = keys ?? LoadEmbeddedKeys();
        _deploymentProfile = ServiceCenterDeploymentProfile.Validate(
            deploymentProfile ?? ServiceCenterDeploymentProfile.Load(AppContext.BaseDirectory));
        if (httpClient is null)
        {
            // With redirects off, a 3xx response is not followed; it fails the non-OK status check
            // in LoadAsync.
            _http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
                    | System.Net.DecompressionMethods.Deflate
                    | System.Net.DecompressionMethods.Brotli
            })
            {
                // When this timeout elapses, HttpClient throws TaskCanceledException, an
                // OperationCanceledException, which LoadAsync reports as "timed out or was
                // cancelled".
                Timeout = TimeSpan.FromSeconds(10)
            };
            _ownsHttpClient = true;
        }
        else
        {
            _http = httpClient;
        }
    }

    /// <summary>
    /// Runs every feed load concurrently. LoadAsync turns content failures into results, so one
    /// failing feed does not stop the others. The dictionary is keyed by each result's FeedType.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, ServiceCenterContentResult>> RefreshAllAsync(
        CancellationToken cancellationToken = default)
    {
        var tasks = FeedTypes.Select(feed => LoadAsync(feed, cancellationToken));
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        return results.ToDictionary(item => item.FeedType, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns the first cache generation that still passes full verification, including expiry. An
    /// expired or damaged active file therefore falls through to the previous one, and to
    /// Unavailable if neither passes.
    /// </summary>
    public ServiceCenterContentResult LoadCached(string feedType)
    {
        ValidateFeedType(feedType);
        // Order matters: the active cache wins over the previous cache whenever both verify.
        foreach (var (root, source) in new[]
        {
            (_paths.ServiceCenterActiveCacheRoot, ServiceCenterContentSource.ActiveCache),
            (_paths.ServiceCenterPreviousCacheRoot, ServiceCenterContentSource.PreviousCache)
        })
        {
            var file = Path.Combine(root, feedType + ".json");
            if (!File.Exists(file))
            {
                continue;
            }
            try
            {
                var raw = File.ReadAllText(file, new UTF8Encoding(false, true));
                return new ServiceCenterContentResult(feedType, Verify(raw, feedType), source, "");
            }
            catch (Exception exception) when (IsContentFailure(exception))
            {
                // A damaged newer cache cannot displace the last good generation.
            }
        }
        return new ServiceCenterContentResult(
            feedType,
            null,
            ServiceCenterContentSource.Unavailable,
            "No verified cached content is available.");
    }

    /// <summary>
    /// The cached result is loaded before any network call. It answers a 304, sets the rollback
    /// floor, and is the fallback for every caught failure.
    /// </summary>
    public async Task<ServiceCenterContentResult> LoadAsync(
        string feedType,
        CancellationToken cancellationToken = default)
    {
        ValidateFeedType(feedType);
        var cached = LoadCached(feedType);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(
                _deploymentProfile.FeedRoot,
                feedType + ".json"));
            // The ETag is read only from the active cache root. A blank or unparseable value is
            // simply not sent.
            var etag = ReadEtag(feedType);
            if (!string.IsNullOrWhiteSpace(etag) &&
                EntityTagHeaderValue.TryParse(etag, out var parsedEtag))
            {
                request.Headers.IfNoneMatch.Add(parsedEtag);
            }
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Reading headers first lets the status, media type and length checks run before any
            // body is buffered.
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                // A 304 is usable only if a verified copy exists. For example, if an ETag file
                // survives but both JSON generations fail to verify, this throws and the catch
                // returns Unavailable.
                if (cached.Claims is null)
                {
                    throw new InvalidDataException("Server returned 304 without a verified cache.");
                }
                return cached;
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new HttpRequestException($"Content endpoint returned HTTP {(int)response.StatusCode}.");
            }
            // MediaType excludes parameters, so "application/json; charset=utf-8" passes.
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Content endpoint returned an unexpected media type.");
            }
            // ContentLength is nullable, and a null comparison is false. A response without a
            // length skips this check and relies on the bounded read below.
            if (response.Content.Headers.ContentLength > MaximumDocumentBytes)
            {
                throw new InvalidDataException("Content response is too large.");
            }
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var raw = await ReadBoundedUtf8Async(stream, cancellationToken).ConfigureAwait(false);
            var claims = Verify(raw, feedType);
            // ContentVersion is exactly 14 ASCII digits, so ordinal order equals numeric order.
            // For example, "00000000000009" compared with "00000000000010" differs at position 12
            // ('0' < '1'), so a cached 10 refuses an online 9. Equal versions are accepted and
            // re-saved.
            if (cached.Claims is not null && string.CompareOrdinal(claims.ContentVersion, cached.Claims.ContentVersion) < 0)
            {
                throw new InvalidDataException("Content rollback was refused.");
            }
            // A missing response ETag makes SaveCache delete the stored one, so the next request
            // is unconditional.
            SaveCache(feedType, raw, response.Headers.ETag?.ToString());
            return new ServiceCenterContentResult(feedType, claims, ServiceCenterContentSource.Online, "");
        }
        catch (Exception exception) when (IsContentFailure(exception))
        {
            var message = exception is OperationCanceledException
                ? "Content refresh timed out or was cancelled."
                : exception.Message;
            // The cached result keeps its claims and its ActiveCache or PreviousCache source and
            // gains only the error text.
            return cached.Claims is not null
                ? cached with { Error = message }
                : new ServiceCenterContentResult(feedType, null, ServiceCenterContentSource.Unavailable, message);
        }
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// The steps run in a fixed order: byte size, duplicate properties, strict wrapper parse,
    /// wrapper field checks, JWS verification, wrapper-to-payload match, then claim contents. Each
    /// step throws InvalidDataException or a JSON exception.
    /// </summary>
    private ServiceCenterFeedClaims Verify(string raw, string expectedFeedType)
    {
        if (Encoding.UTF8.GetByteCount(raw) > MaximumDocumentBytes)
        {
            throw new InvalidDataException("Content document is too large.");
        }
        // Runs before deserialization, so a repeated property name in any object rejects the whole
        // document.
        RejectDuplicateJsonProperties(Encoding.UTF8.GetBytes(raw));
        var wrapper = JsonSerializer.Deserialize<SignedServiceCenterFeed>(raw, StrictJson)
            ?? throw new InvalidDataException("Signed feed wrapper is missing.");
        // The wrapper is unsigned, so it is only pre-screened here. Schema 1, the expected feed
        // name, a 14-digit version and the JWS length bound are all required.
        if (wrapper.SchemaVersion != 1
            || !string.Equals(wrapper.FeedType, expectedFeedType, StringComparison.Ordinal)
            || wrapper.ContentVersion.Length != 14
            || wrapper.ContentVersion.Any(character => !char.IsAsciiDigit(character))
            || wrapper.Jws.Length > MaximumJwsLength)
        {
            throw new InvalidDataException("Signed feed wrapper is not accepted.");
        }
        var claims = StrictJws.Verify<ServiceCenterFeedClaims>(
            wrapper.Jws,
            ContentTokenType,
            _keys,
            MaximumJwsLength);
        // The unsigned wrapper fields must equal the signed claims, so a wrapper cannot relabel a
        // payload as another feed or version.
        if (claims.SchemaVersion != wrapper.SchemaVersion
            || !string.Equals(claims.FeedType, wrapper.FeedType, StringComparison.Ordinal)
            || !string.Equals(claims.ContentVersion, wrapper.ContentVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Signed feed wrapper does not match its payload.");
        }
        ValidateClaims(claims);
        return claims;
    }

    /// <summary>
    /// Checks that the generation time is set and no more than one day ahead of now, and that the
    /// expiry is still in the future. It then checks the feed-specific shape.
    /// </summary>
    private void ValidateClaims(ServiceCenterFeedClaims claims)
    {
        if (claims.GeneratedAtUtc == default
            || claims.GeneratedAtUtc > DateTimeOffset.UtcNow.AddDays(1)
            || claims.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            throw new InvalidDataException("Signed feed time bounds are not accepted.");
        }
        var isConfig = string.Equals(claims.FeedType, "public-config", StringComparison.Ordinal);
        // "public-config" must carry Config and no Items, and every other feed Items and no
        // Config. For example, a "faq" payload with Config gives isConfig false against HasValue
        // true and throws.
        if (isConfig != claims.Config.HasValue || isConfig == (claims.Items is not null))
        {
            throw new InvalidDataException("Signed feed payload shape is invalid.");
        }
        if (claims.Items is not null)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in claims.Items)
            {
                // Each item must be an object whose string "id" passes IsSafeId and is unique
                // within the feed under ordinal comparison.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("id", out var idElement)
                    || idElement.ValueKind != JsonValueKind.String
                    || !IsSafeId(idElement.GetString()!)
                    || !ids.Add(idElement.GetString()!))
                {
                    throw new InvalidDataException("Feed item identifiers are invalid or duplicated.");
                }
                // The shape check above means FeedType is an item feed here, so this lookup finds
                // an entry.
                ValidateExactProperties(item, ItemProperties[claims.FeedType]);
                // Links are optional, but when present they form an array of at most 10 objects,
                // each with exactly "label" and "url".
                if (item.TryGetProperty("links", out var links))
                {
                    if (links.ValueKind != JsonValueKind.Array || links.GetArrayLength() > 10)
                    {
                        throw new InvalidDataException("Feed links are invalid.");
                    }
                    foreach (var link in links.EnumerateArray())
                    {
                        ValidateExactProperties(link, ["label", "url"]);
                    }
                }
                ValidateUrls(item);
            }
            // Runs the matching projector with permissive inputs (a very high client version and
            // DateTimeOffset.MinValue) and discards the result, so any exception the projector
            // throws rejects the feed at load time. "downloads" has no projection step.
            switch (claims.FeedType)
            {
                case "announcements":
                    _ = ServiceCenterContentProjector.Announcements(claims.Items, "999999.0.0", DateTimeOffset.MinValue, _deploymentProfile.PublicHost).Count;
                    break;
                case "plugins":
                    _ = ServiceCenterContentProjector.Plugins(claims.Items, Array.Empty<PluginRecord>(), _deploymentProfile.PublicHost).Count;
                    break;
                case "messages":
                    _ = ServiceCenterContentProjector.Messages(claims.Items, DateTimeOffset.MinValue, _deploymentProfile.PublicHost).Count;
                    break;
                case "faq":
                    _ = ServiceCenterContentProjector.Faq(claims.Items).Count;
                    break;
                case "downloads":
                    break;
                default:
                    throw new InvalidDataException("Signed feed type is invalid.");
            }
        }
        if (claims.Config is { } config)
        {
            // Exact-shape checks come before the GetProperty calls, so each property they read is
            // known to exist.
            ValidateExactProperties(config, ["brand", "contact", "client", "allowedHosts"]);
            ValidateExactProperties(config.GetProperty("brand"), ["productName", "productSummary", "websiteUrl", "privacyUrl"]);
            var contact = config.GetProperty("contact");
            ValidateRequiredAndAllowedProperties(
                contact,
                ["displayName", "serviceHours"],
                ["displayName", "email", "serviceHours", "whatsAppUrl", "whatsAppDisplayName"]);
            if (!ServiceCenterContactPolicy.IsValidOptionalEmail(OptionalContactString(contact, "email")))
            {
                throw new InvalidDataException("Email contact configuration is invalid.");
            }
            ValidateWhatsAppContact(contact);
            ValidateExactProperties(config.GetProperty("client"), ["minimumSupportedVersion", "contentRefreshMinutes", "requestTimeoutSeconds"]);
            ValidateUrls(config);
            var hosts = config.GetProperty("allowedHosts");
            // The allowlist must be exactly one entry equal to the deployment host. A non-string
            // entry makes GetString throw InvalidOperationException, which IsContentFailure also
            // catches.
            if (hosts.ValueKind != JsonValueKind.Array
                || hosts.GetArrayLength() != 1
                || !string.Equals(hosts[0].GetString(), _deploymentProfile.PublicHost, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Content host allowlist is not accepted.");
            }
        }
    }

    private void ValidateUrls(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                ValidateUrls(child);
            }
            return;
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        foreach (var property in element.EnumerateObject())
        {
            // WhatsApp links use the WhatsApp host and are vetted separately
            // below. Every other URL stays host-locked.
            if (property.Name.Equals("whatsAppUrl", StringComparison.Ordinal))
            {
                continue;
            }
            if (property.Name.EndsWith("Url", StringComparison.OrdinalIgnoreCase)
                && property.Value.ValueKind == JsonValueKind.String)
            {
                if (Uri.TryCreate(property.Value.GetString(), UriKind.Absolute, out var url)
                    && url.Scheme == Uri.UriSchemeHttps
                    && string.Equals(url.Host, _deploymentProfile.PublicHost, StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty(url.UserInfo)
                    && url.IsDefaultPort)
                {
                    continue;
                }
                throw new InvalidDataException("Feed URL is outside the trusted host.");
            }
            ValidateUrls(property.Value);
        }
    }

    /// <summary>
    /// Requires an object whose property names equal the expected set exactly. Duplicates were
    /// already refused, so set equality is enough.
    /// </summary>
    private static void ValidateExactProperties(JsonElement element, IEnumerable<string> expected)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Feed object shape is invalid.");
        }
        var actual = element.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
        if (!actual.SetEquals(expected))
        {
            throw new InvalidDataException("Feed object contains missing or unknown fields.");
        }
    }

    /// <summary>
    /// Every required name must be present, and no name outside the allowed list may appear.
    /// </summary>
    private static void ValidateRequiredAndAllowedProperties(
        JsonElement element,
        IEnumerable<string> required,
        IEnumerable<string> allowed)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Feed object shape is invalid.");
        }
        var actual = element.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
        if (!required.All(actual.Contains) || !actual.IsSubsetOf(allowed))
        {
            throw new InvalidDataException("Feed object contains missing or unknown fields.");
        }
    }

    /// <summary>
    /// The URL and display name must both be present or both be absent. A present label is at most
    /// 100 characters, has no leading or trailing whitespace, and has no control characters (0–31
    /// or 127). The URL must pass TryGetWhatsAppUri.
    /// </summary>
    private static void ValidateWhatsAppContact(JsonElement contact)
    {
        var url = OptionalContactString(contact, "whatsAppUrl");
        var label = OptionalContactString(contact, "whatsAppDisplayName");
        var hasUrl = url.Length > 0;
        var hasLabel = label.Length > 0;
        if (hasUrl != hasLabel
            || (hasUrl && (label.Length > 100
                || !string.Equals(label, label.Trim(), StringComparison.Ordinal)
                || label.Any(character => character <= 31 || character == 127)
                || !ServiceCenterBootstrapConfiguration.TryGetWhatsAppUri(url, out _))))
        {
            throw new InvalidDataException("WhatsApp contact configuration is invalid.");
        }
    }

    /// <summary>
    /// Absent and JSON null both map to "", so callers test only Length. Any other non-string kind
    /// throws.
    /// </summary>
    private static string OptionalContactString(JsonElement contact, string propertyName)
    {
        if (!contact.TryGetProperty(propertyName, out var element))
        {
            return "";
        }
        if (element.ValueKind == JsonValueKind.Null)
        {
            return "";
        }
        if (element.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"Contact field {propertyName} must be a string, null, or absent.");
        }
        return element.GetString()!;
    }

    /// <summary>
    /// Accepts 3 to 128 characters of lowercase ASCII letters, digits, '-', '.' or '_', starting
    /// with a letter or digit. For example, "faq-01" passes, while "Faq" and "-ab" fail.
    /// </summary>
    private static bool IsSafeId(string value)
    {
        if (value.Length is < 3 or > 128
            || !char.IsAsciiLetterOrDigit(value[0])
            || char.IsAsciiLetterUpper(value[0]))
        {
            return false;
        }
        return value.All(character => char.IsAsciiDigit(character)
            || char.IsAsciiLetterLower(character)
            || character is '-' or '.' or '_');
    }

    /// <summary>
    /// The current active file is copied to the previous root before being replaced, so the
    /// previous generation holds the last good copy. The ETag is updated only after the feed write
    /// succeeds, so a failed write leaves the old ETag paired with the old content.
    /// </summary>
    private void SaveCache(string feedType, string raw, string? etag)
    {
        var activeFile = Path.Combine(_paths.ServiceCenterActiveCacheRoot, feedType + ".json");
        var previousFile = Path.Combine(_paths.ServiceCenterPreviousCacheRoot, feedType + ".json");
        if (File.Exists(activeFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(previousFile)!);
            File.Copy(activeFile, previousFile, true);
        }
        AtomicWriteVerifiedFeed(activeFile, raw, feedType);
        var etagFile = Path.Combine(_paths.ServiceCenterActiveCacheRoot, feedType + ".etag");
        if (string.IsNullOrWhiteSpace(etag))
        {
            File.Delete(etagFile);
        }
        else
        {
            AtomicWriteText(etagFile, etag);
        }
    }

    private string? ReadEtag(string feedType)
    {
        var file = Path.Combine(_paths.ServiceCenterActiveCacheRoot, feedType + ".etag");
        // Returns null when no ETag file exists. Trimming drops the surrounding whitespace or
        // newline.
        return File.Exists(file) ? File.ReadAllText(file, Encoding.ASCII).Trim() : null;
    }

    /// <summary>
    /// Reads in 16 KiB chunks and throws before buffering past the limit. For example, 1,990,000
    /// bytes held plus a 16,384-byte read gives 2,006,384 &gt; 2,000,000. Decoding uses
    /// throwOnInvalidBytes.
    /// </summary>
    private static async Task<string> ReadBoundedUtf8Async(Stream stream, CancellationToken cancellationToken)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            if (memory.Length + read > MaximumDocumentBytes)
            {
                throw new InvalidDataException("Content response is too large.");
            }
            memory.Write(buffer, 0, read);
        }
        return new UTF8Encoding(false, true).GetString(memory.ToArray());
    }

    /// <summary>
    /// Single throws unless exactly one manifest resource name ends with the key file name. The
    /// document must be schema 1 with one or two keys.
    /// </summary>
    private static Es256KeySet LoadEmbeddedKeys()
    {
        var assembly = typeof(ServiceCenterContentService).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .Single(item => item.EndsWith("service-content-public-keys.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Embedded service-content keys are missing.");
        var document = JsonSerializer.Deserialize<ContentKeyDocument>(stream, StrictJson)
            ?? throw new InvalidDataException("Embedded service-content keys are invalid.");
        if (document.SchemaVersion != 1 || document.Keys.Count is < 1 or > 2)
        {
            throw new InvalidDataException("Embedded service-content key set is not accepted.");
        }
        return new Es256KeySet(document.Keys.Select(item =>
            new Es256PublicJwk(item.KeyId, item.Curve, item.X, item.Y)));
    }

    private static void RejectDuplicateJsonProperties(ReadOnlySpan<byte> json)
    {
        var reader = new Utf8JsonReader(json, new JsonReaderOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 64
        });
        var objects = new Stack<HashSet<string>>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                objects.Push(new HashSet<string>(StringComparer.Ordinal));
            }
            else if (reader.TokenType == JsonTokenType.EndObject)
            {
                objects.Pop();
            }
            else if (reader.TokenType == JsonTokenType.PropertyName
                && (objects.Count == 0 || !objects.Peek().Add(reader.GetString()!)))
            {
                throw new InvalidDataException("Duplicate JSON property was refused.");
            }
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then moves it over the target
    /// with overwrite.
    /// </summary>
    private static void AtomicWriteText(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + $".{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporary, value, new UTF8Encoding(false));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// The bytes are read back from disk and verified again before the move replaces the active
    /// cache. The finally block removes the temporary file, and after a successful move that file
    /// no longer exists.
    /// </summary>
    private void AtomicWriteVerifiedFeed(string path, string value, string feedType)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporary, value, new UTF8Encoding(false));
            var verifiedContent = File.ReadAllText(temporary, new UTF8Encoding(false, true));
            Verify(verifiedContent, feedType);
            File.Move(temporary, path, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    private static void ValidateFeedType(string feedType)
    {
        // Uses an exact ordinal match, so case variants such as "FAQ" are rejected with
        // ArgumentException. IsContentFailure does not catch that exception, so it reaches the
        // caller.
        if (!FeedTypes.Contains(feedType, StringComparer.Ordinal))
        {
            throw new ArgumentException("Unknown service-center feed type.", nameof(feedType));
        }
    }

    private static bool IsContentFailure(Exception exception)
    {
        // Only these exception types become failed results or cache fallbacks. Any other exception
        // propagates out of LoadCached and LoadAsync.
        return exception is HttpRequestException
            or IOException
            or InvalidDataException
            or JsonException
            or LicenseTokenException
            or OperationCanceledException
            or InvalidOperationException;
    }

    /// <summary>
    /// Shape of the embedded key resource. StrictJson makes any extra member fail deserialization.
    /// </summary>
    private sealed class ContentKeyDocument
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; init; }

        [JsonPropertyName("keys")]
        public IReadOnlyList<ContentKeyItem> Keys { get; init; } = Array.Empty<ContentKeyItem>();
    }

    /// <summary>
    /// One public key entry; its four strings are passed unchanged to Es256PublicJwk.
    /// </summary>
    private sealed class ContentKeyItem
    {
        [JsonPropertyName("keyId")]
        public string KeyId { get; init; } = "";

        [JsonPropertyName("curve")]
        public string Curve { get; init; } = "";

        [JsonPropertyName("x")]
        public string X { get; init; } = "";

        [JsonPropertyName("y")]
        public string Y { get; init; } = "";
    }
}
