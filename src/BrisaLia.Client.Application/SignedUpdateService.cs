/*
 * Checks for a newer signed release by fetching a compact JWS update catalog, verifying its ES256
 * signature against a pinned publisher key, and validating its claims.
 * SignedUpdateService.CheckForUpdates first checks the manifest and trust policy, then downloads
 * through IUpdateCatalogTransport (by default HttpsUpdateCatalogTransport, which refuses redirects
 * and caps the size), passes the token to UpdateCatalogSignatures.Verify with a one-entry key map,
 * and runs ValidateCatalog before choosing a release. Sign builds tokens in exactly the shape
 * Verify accepts. Failures of the caught exception types become an UPDATE_CATALOG_INVALID
 * OperationResult instead of propagating.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Application;

/// <summary>
/// Signed payload of the catalog token. Its timestamps are Unix seconds, which ValidateCatalog
/// compares with the current UTC time.
/// </summary>
public sealed record UpdateCatalogClaims
{
    [JsonPropertyName("format_version")]
    public required int FormatVersion { get; init; }

    [JsonPropertyName("product_id")]
    public required string ProductId { get; init; }

    [JsonPropertyName("channel")]
    public required string Channel { get; init; }

    /// <summary>
    /// May be at most 300 seconds ahead of the local clock, which allows for clock skew.
    /// </summary>
    [JsonPropertyName("issued_at")]
    public required long IssuedAt { get; init; }

    /// <summary>
    /// Must be later than now and no more than 30 days after IssuedAt.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public required long ExpiresAt { get; init; }

    /// <summary>
    /// Must hold 1 to 100 entries, and each entry needs a distinct Version string.
    /// </summary>
    [JsonPropertyName("releases")]
    public required UpdateCatalogRelease[] Releases { get; init; }
}

/// <summary>
/// One offered release. ValidateCatalog requires a parseable version, 64 hex digits of SHA-256, a
/// size from 1 to 2147483648 bytes, and an absolute HTTPS URI with no user info or fragment.
/// </summary>
public sealed record UpdateCatalogRelease
{
    [JsonPropertyName("version")] public required string Version { get; init; }
    [JsonPropertyName("package_uri")] public required string PackageUri { get; init; }
    [JsonPropertyName("package_sha256")] public required string PackageSha256 { get; init; }
    [JsonPropertyName("package_size")] public required long PackageSize { get; init; }
}

/// <summary>Independent, format-specific verifier for signed update catalogs.</summary>
public static class UpdateCatalogSignatures
{
    /// <summary>
    /// Sign writes this value into the typ header, and Verify rejects any token whose typ differs
    /// from it.
    /// </summary>
    public const string TokenType = "MPACK-UPDATE-CATALOG+jws";
    /// <summary>
    /// Copies the JsonSupport.Strict settings but turns off indentation, so header and payload
    /// serialize to compact JSON before Base64URL encoding.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new(JsonSupport.Strict)
    {
        WriteIndented = false,
    };

    private sealed record UpdateCatalogHeader
    {
        [JsonPropertyName("alg")]
        public required string Algorithm { get; init; }

        [JsonPropertyName("kid")]
        public required string KeyId { get; init; }

        [JsonPropertyName("typ")]
        public required string Type { get; init; }
    }

    /// <summary>
    /// Returns header.payload.signature, each segment Base64URL-encoded without padding.
    /// </summary>
    public static string Sign(
        UpdateCatalogClaims claims,
        string keyId,
        System.Security.Cryptography.ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentNullException.ThrowIfNull(privateKey);
        // Verify rejects signatures that are not 64 bytes, and a 256-bit key in P1363 form gives
        // 32 bytes for r plus 32 bytes for s.
        if (privateKey.KeySize != 256)
        {
            throw new ArgumentException("Update catalog signing requires ECDSA P-256.");
        }

        var header = JsonSerializer.SerializeToUtf8Bytes(new UpdateCatalogHeader
        {
            Algorithm = "ES256",
            KeyId = keyId,
            Type = TokenType,
        }, CompactJson);
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims, CompactJson);
        // The ASCII bytes of this string are what get signed; Verify rebuilds the same string from
        // the first two received segments.
        var signingInput = Encode(header) + "." + Encode(payload);
        var signature = privateKey.SignData(
            Encoding.ASCII.GetBytes(signingInput),
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + Encode(signature);
    }

    /// <summary>
    /// Nothing in the payload is parsed until the header, the key lookup, the signature length and
    /// the signature itself have all passed, so claims are never read from an unverified token.
    /// </summary>
    public static UpdateCatalogClaims Verify(
        string token,
        IReadOnlyDictionary<string, PackagePublicKey> trustedKeys)
    {
        try
        {
            // "a.b.c" gives three parts; an empty segment such as in "a..c" or a fourth segment
            // causes rejection.
            var parts = token.Trim().Split('.');
            if (parts.Length != 3 || parts.Any(string.IsNullOrWhiteSpace))
            {
                throw new PackageSignatureException("Update catalog is not compact JWS.");
            }
            var headerBytes = Decode(parts[0]);
            var header = JsonSupport.Deserialize<UpdateCatalogHeader>(Encoding.UTF8.GetString(headerBytes));
            // The kid must be present in trustedKeys, and the entry found must be a P-256 key
            // whose own KeyId equals the kid, so an entry stored under a different name is
            // refused.
            if (header.Algorithm != "ES256"
                || header.Type != TokenType
                || string.IsNullOrWhiteSpace(header.KeyId)
                || !trustedKeys.TryGetValue(header.KeyId, out var candidate)
                || candidate.Curve != "P-256"
                || candidate.KeyId != header.KeyId)
            {
                throw new PackageSignatureException("Update catalog publisher is not trusted.");
            }
            var signature = Decode(parts[2]);
            if (signature.Length != 64)
            {
                throw new PackageSignatureException("Update catalog signature length is invalid.");
            }

            // The public point is rebuilt from the trusted entry's X and Y, and DecodeCoordinate
            // requires each to be 32 bytes.
            using var publicKey = System.Security.Cryptography.ECDsa.Create(
                new System.Security.Cryptography.ECParameters
                {
                    Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                    Q = new System.Security.Cryptography.ECPoint
                    {
                        X = DecodeCoordinate(candidate.X),
                        Y = DecodeCoordinate(candidate.Y),
                    },
                });
            // The received segments are used exactly as sent, not re-serialized; Decode's
            // canonical check guarantees each segment has only one accepted spelling.
            var signingInput = parts[0] + "." + parts[1];
            if (!publicKey.VerifyData(
                    Encoding.ASCII.GetBytes(signingInput),
                    signature,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                throw new PackageSignatureException("Update catalog publisher signature is invalid.");
            }
            return JsonSupport.Deserialize<UpdateCatalogClaims>(Encoding.UTF8.GetString(Decode(parts[1])));
        }
        catch (PackageSignatureException)
        {
            // Rethrown unchanged so its specific message is not replaced by the generic wrapper
            // below.
            throw;
        }
        catch (Exception error) when (error is ArgumentException
            or System.Security.Cryptography.CryptographicException
            or FormatException
            or JsonException)
        {
            throw new PackageSignatureException("Update catalog could not be verified.", error);
        }
    }

    private static byte[] DecodeCoordinate(string value)
    {
        var bytes = Decode(value);
        if (bytes.Length != 32)
        {
            throw new PackageSignatureException("Update publisher coordinate is invalid.");
        }
        return bytes;
    }

    /// <summary>
    /// Standard Base64 with '+' and '/' swapped for '-' and '_' and padding removed; a 64-byte
    /// signature becomes 86 characters.
    /// </summary>
    private static string Encode(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Strict Base64URL decoding: rejects empty input, '=' padding and any character outside ASCII
    /// letters, digits, '-' and '_', then re-encodes the result and requires an exact match.
    /// </summary>
    private static byte[] Decode(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Contains('=')
            || value.Any(character => !char.IsAsciiLetterOrDigit(character)
                && character != '-' && character != '_'))
        {
            throw new PackageSignatureException("Update catalog Base64URL value is invalid.");
        }
        // Padding is restored from the length: 2 characters get "==", 3 get "=", and multiples of
        // 4 get none. A remainder of 1 gives "===", which Convert rejects with FormatException.
        var bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        // Refuses strings with nonzero unused bits: "QR" decodes to the same byte 0x41 as "QQ",
        // but re-encodes to "QQ", so it is rejected.
        if (!Encode(bytes).Equals(value, StringComparison.Ordinal))
        {
            throw new PackageSignatureException("Update catalog Base64URL value is not canonical.");
        }
        return bytes;
    }
}

/// <summary>Bounded HTTPS metadata transport for signed update catalogs.</summary>
public sealed class HttpsUpdateCatalogTransport : IUpdateCatalogTransport
{
    /// <summary>
    /// 262144 bytes, applied to both the declared length and the bytes actually read.
    /// </summary>
    private const int MaximumCatalogBytes = 256 * 1024;

    public string Download(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Update catalog must use HTTPS.");
        }

        // With AllowAutoRedirect off, a 3xx reaches the status check below instead of being
        // followed. Without decompression, the limit counts the bytes as received.
        using var handler = new System.Net.Http.HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            UseDefaultCredentials = false,
        };
        using var client = new System.Net.Http.HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
        using var request = new System.Net.Http.HttpRequestMessage(
            System.Net.Http.HttpMethod.Get, uri);
        request.Headers.Add("Accept", "application/jose");
        // Reading headers first lets the body be read in bounded chunks instead of buffered by
        // HttpClient.
        using var response = client.Send(
            request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        var status = (int)response.StatusCode;
        if (status >= 300 && status < 400)
        {
            throw new InvalidDataException("Update catalog redirects are not accepted.");
        }
        response.EnsureSuccessStatusCode();
        // A missing Content-Length is null, and the lifted comparison is false, so only the loop
        // enforces the limit in that case.
        if (response.Content.Headers.ContentLength > MaximumCatalogBytes)
        {
            throw new InvalidDataException("Update catalog is too large.");
        }

        using var stream = response.Content.ReadAsStream();
        using var bounded = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var read = stream.Read(buffer);
            if (read == 0)
            {
                break;
            }
            // The total may reach exactly 262144 bytes; one more byte exceeds the limit and
            // rejects the catalog.
            if (bounded.Length + read > MaximumCatalogBytes)
            {
                throw new InvalidDataException("Update catalog is too large.");
            }
            bounded.Write(buffer, 0, read);
        }
        // throwOnInvalidBytes makes malformed UTF-8 throw DecoderFallbackException, an
        // ArgumentException, rather than silently inserting replacement characters.
        return new UTF8Encoding(false, true).GetString(bounded.ToArray());
    }
}

/// <summary>User-initiated, signed-metadata-only update discovery.</summary>
public sealed class SignedUpdateService : IUpdateService
{
    private readonly IUpdateCatalogTransport _transport;
    private readonly PackageTrustPolicy _trust;

    /// <summary>
    /// Null arguments fall back to the HTTPS transport and the build's trust policy, so tests can
    /// inject both.
    /// </summary>
    public SignedUpdateService(IUpdateCatalogTransport? transport = null, PackageTrustPolicy? trust = null)
    {
        _transport = transport ?? new HttpsUpdateCatalogTransport();
        _trust = trust ?? PackageTrustPolicy.LoadBuildTrust();
    }

    /// <summary>
    /// Reads only the Enabled flag; a null manifest reports disabled.
    /// </summary>
    public string GetStatus(ProductManifest manifest) =>
        manifest?.Update.Enabled == true
            ? "Signed update catalog enabled"
            : "Online update disabled";

    public OperationResult CheckForUpdates(ProductManifest manifest, string correlationId)
    {
        // A null or disabled manifest returns early without contacting the network.
        if (manifest?.Update.Enabled != true)
        {
            return Result(false, "UPDATE_NOT_CONFIGURED", "Online update is disabled.",
                "Use a locally supplied signed release package.", correlationId,
                "No action is required.");
        }

        try
        {
            // All pinning preconditions are checked before any download: schema version 3, a
            // Security section, a trust policy covering this product id, a pinned publisher key,
            // and an absolute HTTPS catalog URL.
            if (manifest.SchemaVersion != 3
                || manifest.Security is not { } security
                || !_trust.AppliesTo(manifest.Product.Id)
                || !_trust.Keys.ContainsKey(security.PublisherKeyId)
                || !Uri.TryCreate(manifest.Update.CatalogUrl, UriKind.Absolute, out var catalogUri)
                || catalogUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new PackageSignatureException("Update trust is not pinned for this product.");
            }

            var token = _transport.Download(catalogUri);
            // Only the manifest's own publisher key is offered to Verify, so a catalog signed by
            // any other pinned key is rejected.
            var trustedKeys = new Dictionary<string, PackagePublicKey>(StringComparer.Ordinal)
            {
                [security.PublisherKeyId] = _trust.Keys[security.PublisherKeyId],
            };
            var catalog = UpdateCatalogSignatures.Verify(token, trustedKeys);
            ValidateCatalog(catalog, manifest);
            var installed = SemVersion.Parse(manifest.Product.Version);
            // Picks the highest version above the installed one under SemVersion's ordering; with
            // 1.2.0 installed and releases 1.1.0, 1.3.0 and 2.0.0, it picks 2.0.0.
            var release = catalog.Releases
                .Where(release => SemVersion.Parse(release.Version) > installed)
                .OrderByDescending(release => SemVersion.Parse(release.Version))
                .FirstOrDefault();
            if (release is null)
            {
                return Result(true, "NO_UPDATE_AVAILABLE", "No newer signed release is available.",
                    $"installed={installed}", correlationId, "No action is required.");
            }
            // Only reports the release; downloading, hash checking and installation happen
            // elsewhere.
            return Result(true, "UPDATE_AVAILABLE", $"Signed release {release.Version} is available.",
                $"uri={release.PackageUri}; " +
                $"sha256={release.PackageSha256}; " +
                $"bytes={release.PackageSize}", correlationId,
                "Download from the stated HTTPS URI, verify SHA-256, then use Local Update. The installer independently verifies the package signature.");
        }
        catch (Exception error) when (error is PackageSignatureException
            or System.Net.Http.HttpRequestException or IOException
            or InvalidOperationException or ArgumentException)
        {
            // The exception message goes into Details so the rejection reason is visible to the
            // caller.
            return Result(false, "UPDATE_CATALOG_INVALID", "The update catalog was rejected.",
                error.Message, correlationId, "Do not install an update from this response; retry through the trusted channel.");
        }
    }

    private static void ValidateCatalog(UpdateCatalogClaims catalog, ProductManifest manifest)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Example: with IssuedAt 1,000,000 the latest allowed ExpiresAt is 3,592,000, since 30
        // days is 2,592,000 seconds.
        if (catalog.FormatVersion != 1
            || catalog.ProductId != manifest.Product.Id
            || catalog.Channel != manifest.Update.Channel
            || catalog.IssuedAt > now + 300
            || catalog.ExpiresAt <= now
            || catalog.ExpiresAt > catalog.IssuedAt + (30L * 24 * 60 * 60)
            || catalog.Releases.Length is < 1 or > 100)
        {
            throw new PackageSignatureException("Update catalog claims do not match the installed product.");
        }
        var versions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var release in catalog.Releases)
        {
            // Called only so that an unparseable version throws; the parsed value is discarded.
            SemVersion.Parse(release.Version);
            // Duplicates are detected with ordinal string comparison, and the SHA-256 digest may
            // use either letter case.
            if (!versions.Add(release.Version)
                || release.PackageSize is < 1 or > 2147483648
                || release.PackageSha256.Length != 64
                || !release.PackageSha256.All(Uri.IsHexDigit)
                || !Uri.TryCreate(release.PackageUri, UriKind.Absolute, out var packageUri)
                || packageUri.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(packageUri.UserInfo)
                || !string.IsNullOrEmpty(packageUri.Fragment))
            {
                throw new PackageSignatureException("Update catalog contains an invalid release declaration.");
            }
        }
    }

    /// <summary>
    /// Catalog checks never change anything, so RolledBack is always false and the step list is
    /// empty.
    /// </summary>
    private static OperationResult Result(
        bool succeeded, string code, string message, string details,
        string correlationId, string? suggestedAction = "No action is required.")
    {
        return new OperationResult
        {
            Succeeded = succeeded,
            Code = code,
            Message = message,
            Details = details,
            SuggestedAction = suggestedAction,
            CorrelationId = correlationId,
            RolledBack = false,
            Steps = Array.Empty<OperationStep>(),
        };
    }
}
