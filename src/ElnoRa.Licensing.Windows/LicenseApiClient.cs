/*
 * Sends activation, validation, renewal and security-event requests to a licensing HTTP API and
 * passes the returned license and assertion tokens to a local decision source. Each request builds
 * an ordinal-keyed dictionary body and attaches a device proof, signed through the local source,
 * that binds the HTTP method, the path and a SHA-256 of the canonical body. It then adds tracing
 * and idempotency headers. Responses are read under a 2,000,000-byte cap; a non-success status
 * becomes a LicenseApiException built from the error envelope, and a success is parsed from a
 * "data" object plus "serverTimeUtc". A second static class loads pinned ES256 public keys from a
 * JSON file.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElnoRa.Licensing.Windows;

/// <summary>
/// Each public method is one independent request/response round trip; the only state is the
/// injected HttpClient and local decision source. The HttpClient must have a BaseAddress, because
/// the proof audience is taken from it.
/// </summary>
public sealed class LicenseApiClient
{
    /// <summary>
    /// The cap is checked twice: against the declared Content-Length and against the bytes actually
    /// read, so an undeclared or understated length cannot bypass it.
    /// </summary>
    public const int MaximumResponseBytes = 2_000_000;
    /// <summary>
    /// Takes three version components, such as 2.1.0, and falls back to "2.0.0" when the assembly
    /// carries no version. The value goes into proof payloads, the validate body and the
    /// X-Client-Version header.
    /// </summary>
    private static readonly string ClientVersion = typeof(LicenseApiClient).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";
    private readonly HttpClient _http;
    private readonly LocalLicenseDecisionSource _local;
    public LicenseApiClient(HttpClient http, LocalLicenseDecisionSource local) => (_http, _local) = (http, local);

    /// <summary>
    /// Trims the code and describes the device key as an EC P-256 JWK with its thumbprint. A TpmCng
    /// provider maps to TPM_CNG/HARDWARE, and any other provider maps to SOFTWARE_DPAPI/SOFTWARE.
    /// The proof issuer here is the literal "activation" rather than a device id.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string activationCode, CancellationToken cancellationToken = default)
    {
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["activationCode"] = activationCode.Trim(), ["product"] = "ElnoRaDesktop",
            ["device"] = new Dictionary<string, object?>(StringComparer.Ordinal) { ["publicJwk"] = new Dictionary<string, object?>(StringComparer.Ordinal) { ["kty"] = "EC", ["crv"] = "P-256", ["x"] = _local.DevicePublicJwk.X, ["y"] = _local.DevicePublicJwk.Y }, ["jwkThumbprint"] = _local.DeviceKeyId, ["keyProvider"] = _local.DeviceKeyProvider == DeviceKeyProvider.TpmCng ? "TPM_CNG" : "SOFTWARE_DPAPI", ["assuranceLevel"] = _local.DeviceKeyProvider == DeviceKeyProvider.TpmCng ? "HARDWARE" : "SOFTWARE" },
            ["requestedFeatures"] = new[] { "excel", "plugin", "workflow", "scheduler", "remote_worker" }
        };
        var path = "/api/v1/licenses/activate";
        // The proof is added last, and the canonical hash skips the top-level deviceProof key, so
        // adding it does not change the hash of the body that is actually sent.
        body["deviceProof"] = CreateDeviceProof(body, "POST", path, "activation");
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        AddHeaders(request, true);
        // ResponseHeadersRead returns once headers arrive, which lets ReadBoundedResponseAsync
        // reject an oversized Content-Length before the body is buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        byte[] payloadBytes = await ReadBoundedResponseAsync(response, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that error responses can still be parsed
        // into a code and message.
        if (!response.IsSuccessStatusCode) throw ParseError(payloadBytes, (int)response.StatusCode);
        using var payload = JsonDocument.Parse(payloadBytes);
        var root = payload.RootElement;
        var data = root.GetProperty("data");
        var result = new ActivationResult(
            data.GetProperty("status").GetString() ?? "",
            data.GetProperty("licenseJws").GetString() ?? "",
            data.GetProperty("validationAssertionJws").GetString() ?? "",
            root.GetProperty("serverTimeUtc").GetDateTimeOffset());
        // Installation happens only after every field has parsed; a missing property makes
        // GetProperty throw before anything is installed. A null string becomes "" instead.
        _local.InstallValidatedEntitlement(result.LicenseJws, result.ValidationAssertionJws, result.ServerTimeUtc);
        return result;
    }

    public async Task<LicenseValidationResult> ValidateAsync(CancellationToken cancellationToken = default)
    {
        // The snapshot supplies the license and device ids, the current JWS and the observed trust
        // values reported to the server.
        var current = _local.GetOnlineLicenseSnapshot();
        var body = new Dictionary<string, object?>(StringComparer.Ordinal) {
            ["licenseId"] = current.LicenseId, ["deviceId"] = current.DeviceId, ["licenseJws"] = current.LicenseJws,
            ["observed"] = new Dictionary<string, object?>(StringComparer.Ordinal) {
                ["maximumTrustedUtc"] = current.MaximumTrustedUtc, ["lastValidationId"] = current.LastValidationId,
                ["clientVersion"] = ClientVersion, ["protocolVersion"] = 1
            }
        };
        var path = "/api/v1/licenses/validate";
        // Unlike activation, the proof issuer is the current device id.
        body["deviceProof"] = CreateDeviceProof(body, "POST", path, current.DeviceId);
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        AddHeaders(request, true);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        byte[] payloadBytes = await ReadBoundedResponseAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw ParseError(payloadBytes, (int)response.StatusCode);
        using var payload = JsonDocument.Parse(payloadBytes);
        var root = payload.RootElement;
        var data = root.GetProperty("data");
        var now = root.GetProperty("serverTimeUtc").GetDateTimeOffset();
        // The current JWS is kept unless the server sends a string; an absent property or a JSON
        // null (ValueKind Null) both fall back to current.LicenseJws.
        var replacement = data.TryGetProperty("replacementLicenseJws", out var replacementToken) && replacementToken.ValueKind == JsonValueKind.String
            ? replacementToken.GetString() ?? current.LicenseJws : current.LicenseJws;
        var assertion = data.GetProperty("validationAssertionJws").GetString() ?? "";
        _local.InstallValidatedEntitlement(replacement, assertion, now);
        // The result carries the status, the server time just installed and the server-chosen next
        // validation time.
        return new(data.GetProperty("status").GetString() ?? "", now, data.GetProperty("nextValidationAtUtc").GetDateTimeOffset());
    }

    public async Task<LicenseValidationResult> RenewAsync(string renewalCode, CancellationToken cancellationToken = default)
    {
        // Renewal needs an existing online license, because the body identifies it by license and
        // device id alongside the trimmed renewal code.
        var current = _local.GetOnlineLicenseSnapshot();
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["licenseId"] = current.LicenseId, ["deviceId"] = current.DeviceId, ["renewalCode"] = renewalCode.Trim()
        };
        var path = "/api/v1/licenses/renew";
        body["deviceProof"] = CreateDeviceProof(body, "POST", path, current.DeviceId);
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        AddHeaders(request, true);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        byte[] payloadBytes = await ReadBoundedResponseAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw ParseError(payloadBytes, (int)response.StatusCode);
        using var payload = JsonDocument.Parse(payloadBytes);
        var root = payload.RootElement;
        var data = root.GetProperty("data");
        var serverTimeUtc = root.GetProperty("serverTimeUtc").GetDateTimeOffset();
        _local.InstallValidatedEntitlement(data.GetProperty("licenseJws").GetString() ?? "",
            data.GetProperty("validationAssertionJws").GetString() ?? "", serverTimeUtc);
        return new(data.GetProperty("status").GetString() ?? "", serverTimeUtc, data.GetProperty("nextValidationAtUtc").GetDateTimeOffset());
    }

    public async Task<SecurityEventUploadResult> UploadSecurityEventsAsync(IReadOnlyList<SecurityEventItem> events, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(events);
        // The batch must hold 1 to 50 events inclusive; an empty list and a list of 51 both throw
        // before any request is made.
        if (events.Count is < 1 or > 50) throw new ArgumentOutOfRangeException(nameof(events));
        var current = _local.GetOnlineLicenseSnapshot();
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["licenseId"] = current.LicenseId, ["deviceId"] = current.DeviceId, ["events"] = events
        };
        var path = "/api/v1/security-events";
        body["deviceProof"] = CreateDeviceProof(body, "POST", path, current.DeviceId);
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        AddHeaders(request, true);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        byte[] payloadBytes = await ReadBoundedResponseAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw ParseError(payloadBytes, (int)response.StatusCode);
        using var payload = JsonDocument.Parse(payloadBytes);
        var data = payload.RootElement.GetProperty("data");
        var ack = new SecurityEventUploadResult(data.GetProperty("accepted").GetInt32(),
            data.GetProperty("duplicate").GetInt32(), data.GetProperty("rejected").GetInt32());
        // A successful acknowledgement must account for every submitted event;
        // any rejection is surfaced rather than hidden.
        if (ack.Accepted < 0 || ack.Duplicate < 0 || ack.Rejected != 0
            || ack.Accepted + ack.Duplicate != events.Count)
        {
            // For example, 50 events acknowledged as 48 accepted, 2 duplicate and 0 rejected pass;
            // 47/2/1 throws, and so does 47/2/0, because 49 does not equal 50.
            throw new LicenseApiException("SECURITY_EVENT_ACK_INVALID",
                "Security-event acknowledgement did not match the submitted batch.", (int)response.StatusCode);
        }
        return ack;
    }

    // The request hash is SHA-256 over the canonical UTF-8 JSON bytes of the
    // body, written with literal (UnsafeRelaxedJsonEscaping) string encoding.
    private string CreateDeviceProof(IReadOnlyDictionary<string, object?> body, string method, string path, string issuer)
    {
        // Times are Unix seconds. The proof becomes valid 5 seconds before now, allowing a little
        // clock skew, and expires 120 seconds after.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // jti is 20 fresh random bytes per proof, base64url-encoded, so no two proofs share an
        // identifier.
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["iss"] = issuer,
            ["aud"] = _http.BaseAddress?.GetLeftPart(UriPartial.Authority) ?? throw new InvalidOperationException("License API BaseAddress is required."),
            ["jti"] = StrictJws.EncodeBase64Url(RandomNumberGenerator.GetBytes(20)),
            ["iat"] = now, ["nbf"] = now - 5, ["exp"] = now + 120,
            ["method"] = method, ["path"] = path,
            ["requestSha256"] = StrictJws.EncodeBase64Url(SHA256.HashData(CanonicalJson(body, excludeDeviceProof: true))),
            ["clientVersion"] = ClientVersion, ["protocolVersion"] = 1
        };
        // The signature itself comes from the local source via the callback, keyed by the device
        // key id; StrictJws receives the payload and the type string.
        return StrictJws.Sign(payload, "OFD-DEVICE-PROOF+jws", _local.DeviceKeyId, data => _local.SignDeviceProofInput(data));
    }

    /// <summary>
    /// Each call generates new GUIDs, so calling a public method again sends a different
    /// Idempotency-Key. Every caller in this class passes true.
    /// </summary>
    private static void AddHeaders(HttpRequestMessage request, bool requireIdempotency)
    {
        request.Headers.Add("X-Request-Id", Guid.NewGuid().ToString("D"));
        request.Headers.Add("X-Client-Version", ClientVersion);
        request.Headers.Add("X-Protocol-Version", "1");
        if (requireIdempotency) request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString("D"));
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw ParseError(...).
    /// </summary>
    private static LicenseApiException ParseError(byte[] payload, int statusCode)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var error = document.RootElement.GetProperty("error");
            return new(error.GetProperty("code").GetString() ?? "LICENSE_API_ERROR",
                error.GetProperty("message").GetString() ?? "The licensing service rejected the request.", statusCode);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Reached when the body is not valid JSON, or when its root or "error" element is not
            // an object, which makes GetProperty throw InvalidOperationException.
            return new("LICENSE_API_ERROR", $"The licensing service returned an unrecognized error (HTTP {statusCode}).", statusCode);
        }
    }

    // Rejects over-cap responses from Content-Length before any read, then copies 16 KiB
    // pooled chunks while enforcing the same cap.
    private static async Task<byte[]> ReadBoundedResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A null Content-Length (for example, chunked encoding) skips this check and relies on the
        // loop cap.
        if (response.Content.Headers.ContentLength is { } declared && declared > MaximumResponseBytes)
            throw ResponseTooLarge(response);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Pre-sizes from the declared length, clamped to the cap; declared 3000 gives capacity
        // 3000, and an absent length gives 0 with normal growth.
        using var memory = new MemoryStream((int)Math.Min(response.Content.Headers.ContentLength ?? 0, MaximumResponseBytes));
        // The pool may hand back an array longer than 16 KiB; reads use its full length.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            while (true)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                // Checked before writing, so the buffer never holds more than the cap. For
                // example, 1,990,000 buffered plus a 16,384-byte read gives 2,006,384, which
                // throws.
                if (memory.Length + read > MaximumResponseBytes) throw ResponseTooLarge(response);
                memory.Write(buffer, 0, read);
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer, true); }
        // ToArray gives a right-sized copy that outlives the disposed MemoryStream.
        return memory.ToArray();
    }

    private static LicenseApiException ResponseTooLarge(HttpResponseMessage response) => new(
        "LICENSE_RESPONSE_TOO_LARGE", $"License service response exceeded {MaximumResponseBytes} bytes.", (int)response.StatusCode);

    // Canonical JSON for client-built bodies: ALL nested object keys are
    // ordinal-sorted, not just the top level, so the deviceProof requestSha256
    // is independent of any key insertion order; only arrays keep their order.
    private static byte[] CanonicalJson(IReadOnlyDictionary<string, object?> value, bool excludeDeviceProof)
    {
        // Serializing and then reparsing turns whatever CLR objects the dictionary holds (nested
        // dictionaries, arrays, event items) into one uniform JsonElement tree that can be
        // re-emitted.
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(value));
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            WriteCanonical(writer, document.RootElement, excludeDeviceProof);
        return buffer.ToArray();
    }

    /// <summary>
    /// Only the root call may exclude deviceProof; every nested object and array element is written
    /// with excludeDeviceProof false, so a nested key of that name is kept.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value, bool excludeDeviceProof)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Ordinal key ordering at every depth.
                foreach (var property in value.EnumerateObject().Where(item => !excludeDeviceProof || !item.NameEquals("deviceProof"))
                    .OrderBy(item => item.Name, StringComparer.Ordinal))
                { writer.WritePropertyName(property.Name); WriteCanonical(writer, property.Value, excludeDeviceProof: false); }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) WriteCanonical(writer, item, excludeDeviceProof: false);
                writer.WriteEndArray();
                break;
            default:
                // Strings, numbers, booleans and null are copied as parsed, so number text keeps
                // the form the serializer produced.
                value.WriteTo(writer);
                break;
        }
    }
}

/// <summary>
/// Loads the pinned ES256 public keys from a JSON file.
/// </summary>
public static class LicensePublicKeys
{
    public static Es256KeySet? Load(string path)
    {
        // A missing file yields null rather than an error; LoadRequired turns that into an
        // exception.
        if (!File.Exists(path)) return null;
        // Property names match case-sensitively, and any unknown property makes deserialization
        // throw, so the file must match LicensePublicKeyFile exactly.
        var file = JsonSerializer.Deserialize<LicensePublicKeyFile>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow });
        // Only schema version 1 with at least one key is accepted; a JSON null document also lands
        // here.
        if (file is null || file.SchemaVersion != 1 || file.Keys.Length == 0) throw new InvalidDataException("License public-key file is invalid.");
        return new(file.Keys);
    }
    public static Es256KeySet LoadRequired(string path) => Load(path) ?? throw new InvalidDataException("Pinned license verification keys are not installed.");
}
