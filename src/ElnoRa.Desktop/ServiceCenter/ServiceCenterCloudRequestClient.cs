/*
 * Posts a prepared Service Center request to the configured cloud endpoint as JSON carrying a
 * signed device proof, and returns a receipt or throws ServiceCenterDeliveryException. SendAsync
 * builds the unsigned body, hashes its canonical form, and signs claims with the license device
 * key. It then inserts that proof into the body before serializing and posting it. The reply is
 * read under a 64 KiB cap and parsed for either an acceptance or an error code and retry flag.
 * CanonicalJson and WriteCanonical re-serialize the body with ordinally sorted keys, so the hash
 * does not depend on dictionary insertion order.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using ElnoRa.Core;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Desktop.ServiceCenter;

/// <summary>Final successful Cloud receipt.</summary>
public sealed record ServiceCenterDeliveryReceipt(string RequestNumber);

/// <summary>Native HTTPS request module for Service Center requests.</summary>
public sealed class ServiceCenterCloudRequestClient : IServiceCenterRequestSender, IDisposable
{
    /// <summary>
    /// The cap is applied both to the declared Content-Length and to the bytes actually read,
    /// because the header can be absent.
    /// </summary>
    public const int MaximumResponseBytes = 64 * 1024;

    private readonly Uri _endpoint;
    private readonly LocalLicenseDecisionSource _license;
    private readonly string _clientVersion;
    private readonly HttpClient _http;
    private readonly bool _ownsHttpClient;

    public ServiceCenterCloudRequestClient(LocalLicenseDecisionSource license, string clientVersion, HttpClient? httpClient = null, ServiceCenterDeploymentProfile? deploymentProfile = null)
    {
        ArgumentNullException.ThrowIfNull(license);
        if (string.IsNullOrWhiteSpace(clientVersion)) throw new ArgumentException("Client version is required.", nameof(clientVersion));
        _license = license;
        _clientVersion = clientVersion.Trim();
        // An explicit profile takes precedence over one loaded from the application base
        // directory. Either way it passes through Validate before its endpoint is used.
        _endpoint = ServiceCenterDeploymentProfile.Validate(deploymentProfile ?? ServiceCenterDeploymentProfile.Load(AppContext.BaseDirectory)).NativeServiceRequestEndpoint;
        // The HttpClient is disposed in Dispose only when it was created here; a caller-supplied
        // client stays the caller's to dispose.
        _ownsHttpClient = httpClient is null;
        // Redirects are not followed, so a 3xx reply ends in a delivery exception. Connecting is
        // limited to 8 seconds and the whole exchange to 20.
        _http = httpClient ?? new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            ConnectTimeout = TimeSpan.FromSeconds(8),
        }) { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<ServiceCenterDeliveryReceipt> SendAsync(PreparedServiceCenterRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = CreateUnsignedBody(request);
        // The proof is computed before it is inserted, and the hash skips the top-level
        // deviceProof key. This makes the hash cover exactly the fields present before the proof
        // was added.
        body["deviceProof"] = CreateDeviceProof(body);
        using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body)),
        };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        message.Headers.Add("X-Request-Id", Guid.NewGuid().ToString("D"));
        message.Headers.Add("X-Client-Version", _clientVersion);
        message.Headers.Add("X-Protocol-Version", "2");
        // Completing on headers lets ReadBoundedAsync enforce the size cap while streaming,
        // instead of after the whole body has been buffered.
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var bytes = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
        string errorCode = "SERVICE_UNAVAILABLE";
        // These are the defaults before parsing: code SERVICE_UNAVAILABLE, retryable only for
        // status 500 and above. The JSON reply may override both.
        bool retryable = response.StatusCode >= System.Net.HttpStatusCode.InternalServerError;
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Success requires all of HTTP 202, schemaVersion 2, status "accepted", and a request
            // number of 8 to 64 characters. A 200 with the same body still throws.
            if (response.StatusCode == System.Net.HttpStatusCode.Accepted
                && root.TryGetProperty("schemaVersion", out var schemaVersion) && schemaVersion.GetInt32() == 2
                && root.TryGetProperty("status", out var status) && status.GetString() == "accepted"
                && root.TryGetProperty("requestNumber", out var requestNumber) && requestNumber.GetString() is { Length: >= 8 and <= 64 } number)
                return new ServiceCenterDeliveryReceipt(number);
            if (root.TryGetProperty("errorCode", out var code) && code.ValueKind == JsonValueKind.String && code.GetString() is { Length: > 0 and <= 100 } service) errorCode = service;
            // The retry flag is replaced only when the field is a JSON boolean. A string "true"
            // keeps the status-based default.
            retryable = root.TryGetProperty("retryable", out var flag) && flag.ValueKind is JsonValueKind.True or JsonValueKind.False ? flag.GetBoolean() : retryable;
        }
        catch (JsonException)
        {
        }
        // Bodies that are not JSON, including empty ones, reach this point with the default code
        // and retry flag.
        throw new ServiceCenterDeliveryException(errorCode, retryable);
    }

    public void Dispose()
    {
        if (_ownsHttpClient) _http.Dispose();
    }

    private Dictionary<string, object?> CreateUnsignedBody(PreparedServiceCenterRequest request)
    {
        // keyProvider reports TPM_CNG only for TpmCng; every other provider value is labelled
        // SOFTWARE_DPAPI.
        var jwk = _license.DevicePublicJwk;
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schemaVersion"] = 2,
            ["requestId"] = request.RequestId,
            ["createdAtUtc"] = request.CreatedAtUtc.ToUniversalTime().ToString("O"),
            ["subject"] = request.Subject,
            ["body"] = request.Body,
            ["contentFingerprint"] = request.ContentFingerprint,
            ["clientVersion"] = _clientVersion,
            ["device"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["publicJwk"] = new Dictionary<string, object?>(StringComparer.Ordinal) { ["kty"] = "EC", ["crv"] = "P-256", ["x"] = jwk.X, ["y"] = jwk.Y },
                ["keyProvider"] = _license.DeviceKeyProvider == DeviceKeyProvider.TpmCng ? "TPM_CNG" : "SOFTWARE_DPAPI"
            }
        };
    }

    private string CreateDeviceProof(IReadOnlyDictionary<string, object?> body)
    {
        // The proof is valid from 5 seconds before issue until 120 seconds after. For example, now
        // 1000 gives nbf 995 and exp 1120.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["iss"] = "elnora-desktop", ["aud"] = _endpoint.GetLeftPart(UriPartial.Authority), ["jti"] = StrictJws.EncodeBase64Url(RandomNumberGenerator.GetBytes(20)),
            ["iat"] = now, ["nbf"] = now - 5, ["exp"] = now + 120, ["method"] = "POST", ["path"] = _endpoint.AbsolutePath,
            ["requestSha256"] = StrictJws.EncodeBase64Url(SHA256.HashData(CanonicalJson(body, excludeDeviceProof: true))),
            ["clientVersion"] = _clientVersion, ["protocolVersion"] = 2
        };
        // The signature bytes come from the license source's device key through the callback,
        // using its key id and this header type string.
        return StrictJws.Sign(claims, "OFD-DEVICE-PROOF+jws", _license.DeviceKeyId, data => _license.SignDeviceProofInput(data));
    }

    /// <summary>
    /// Rejects an oversized declared length up front, then copies the stream in 8 KiB chunks into
    /// memory. Either overflow throws SERVICE_RESPONSE_TOO_LARGE marked retryable.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength is { } length && length > MaximumResponseBytes) throw new ServiceCenterDeliveryException("SERVICE_RESPONSE_TOO_LARGE", true);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // The pooled buffer is cleared when returned, so response bytes do not linger in the
        // shared pool.
        var buffer = ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            using var output = new MemoryStream();
            while (true)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
                if (read == 0) return output.ToArray();
                // The check runs before each write, so the output never exceeds 65,536 bytes; a
                // reply of exactly that size is accepted.
                if (output.Length + read > MaximumResponseBytes) throw new ServiceCenterDeliveryException("SERVICE_RESPONSE_TOO_LARGE", true);
                output.Write(buffer, 0, read);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer, clearArray: true); }
    }

    private static byte[] CanonicalJson(IReadOnlyDictionary<string, object?> value, bool excludeDeviceProof)
    {
        // Round-tripping through JsonDocument turns the nested dictionaries into JSON elements
        // that WriteCanonical can walk. Relaxed escaping leaves non-ASCII text unescaped in the
        // hashed bytes.
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(value));
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            WriteCanonical(writer, document.RootElement, excludeDeviceProof);
        }
        return buffer.ToArray();
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value, bool excludeDeviceProof)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // deviceProof is dropped only at the top level, because nested calls pass false.
                // Keys are sorted ordinally, so "Z" comes before "a".
                foreach (var property in value.EnumerateObject().Where(item => !excludeDeviceProof || !item.NameEquals("deviceProof")).OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value, false);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) WriteCanonical(writer, item, false);
                writer.WriteEndArray();
                break;
            default:
                // Scalars are copied as parsed, so numbers and strings keep the text the
                // serializer produced.
                value.WriteTo(writer);
                break;
        }
    }
}

/// <summary>Cloud delivery exception for the native Service Center request module.</summary>
public sealed class ServiceCenterDeliveryException : Exception
{
    /// <summary>
    /// The error code also serves as the exception message.
    /// </summary>
    public ServiceCenterDeliveryException(string errorCode, bool retryable) : base(errorCode)
    {
        ErrorCode = errorCode;
        Retryable = retryable;
    }

    public string ErrorCode { get; }
    public bool Retryable { get; }
}
