/*
 * Sends signed JSON POST requests to a remote-worker controller to register, heartbeat, pull
 * commands, acknowledge them and submit results. Each public operation starts from BaseBody, adds
 * its own fields and goes through SendAsync. SendAsync attaches a device proof, sends the request,
 * reads at most MaximumResponseBytes and returns a copy of the response's "data" object. The
 * device proof hashes a canonical form of the body and is signed by the device authority. Replies
 * are checked with RequiredString and BoundedInt, and non-success statuses become
 * RemoteWorkerHttpException with a filtered error code and a Retry-After delay.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using ElnoRa.Core;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

public sealed class RemoteWorkerControlClient : IRemoteWorkerControlClient, IDisposable
{
    /// <summary>
    /// Limit on response size, checked both against the declared Content-Length and against the
    /// running total while the body streams in.
    /// </summary>
    public const int MaximumResponseBytes = 1_000_000;
    /// <summary>
    /// Used by ClientVersion only when the assembly carries no version.
    /// </summary>
    private const string ClientVersionFallback = "4.0.1";
    private readonly HttpClient _http;
    private readonly IRemoteWorkerDeviceAuthority _authority;
    /// <summary>
    /// When true, Dispose disposes _http; otherwise the caller keeps ownership.
    /// </summary>
    private readonly bool _ownsHttpClient;

    /// <summary>
    /// The HttpClient needs a BaseAddress: the endpoint paths are relative, and CreateDeviceProof
    /// throws InvalidOperationException without one.
    /// </summary>
    public RemoteWorkerControlClient(HttpClient http, IRemoteWorkerDeviceAuthority authority, bool ownsHttpClient = false)
    {
        _http = http;
        _authority = authority;
        _ownsHttpClient = ownsHttpClient;
    }

    public async Task<RemoteWorkerRegistrationResult> RegisterAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string productVersion,
        IReadOnlyList<RemoteWorkerTaskCatalogItem> taskCatalog,
        IReadOnlyList<RemoteTaskRegistrationV1> remoteTaskRegistrations,
        CancellationToken cancellationToken)
    {
        var body = BaseBody(device, controllerId);
        body["productVersion"] = productVersion;
        // The public key is always sent as an EC P-256 JWK, with DeviceKeyId as its thumbprint.
        body["device"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["publicJwk"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["kty"] = "EC",
                ["crv"] = "P-256",
                ["x"] = device.PublicJwk.X,
                ["y"] = device.PublicJwk.Y,
            },
            ["jwkThumbprint"] = device.DeviceKeyId,
            ["keyProvider"] = device.KeyProvider,
        };
        body["taskCatalog"] = taskCatalog.Select(item => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["taskDefinitionId"] = item.TaskDefinitionId.ToString("D"),
            ["version"] = item.Version,
            ["enabled"] = item.Enabled,
            ["taskKind"] = item.TaskKind,
            ["engine"] = item.Engine,
        }).ToArray();
        // Registrations become JsonElements here, so they are serialized with
        // SignedProtocolJson.Options rather than the default options used for the rest of the
        // body.
        body["remoteTaskRegistrations"] = remoteTaskRegistrations
            .Select(item => JsonSerializer.SerializeToElement(item, SignedProtocolJson.Options))
            .ToArray();

        var response = await SendAsync("/api/v1/remote-workers/register", body, device, cancellationToken).ConfigureAwait(false);
        var sessionId = RequiredString(response, "workerSessionId", 256);
        // Out-of-range values are rejected, not clamped: a reply of 10 or 301 throws
        // InvalidDataException.
        var nextHeartbeat = BoundedInt(response, "nextHeartbeatSeconds", 15, 300);
        return new RemoteWorkerRegistrationResult(sessionId, nextHeartbeat, RequiredString(response, "tenantId", 256));
    }

    public async Task<RemoteWorkerHeartbeatResult> HeartbeatAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string workerSessionId,
        string agentStatus,
        int activeWorkers,
        bool schedulerPaused,
        CancellationToken cancellationToken)
    {
        var body = BaseBody(device, controllerId);
        body["workerSessionId"] = workerSessionId;
        body["agentStatus"] = agentStatus;
        body["activeWorkers"] = activeWorkers;
        body["schedulerPaused"] = schedulerPaused;
        var response = await SendAsync("/api/v1/remote-workers/heartbeat", body, device, cancellationToken).ConfigureAwait(false);
        return new RemoteWorkerHeartbeatResult(BoundedInt(response, "nextHeartbeatSeconds", 15, 300));
    }

    public async Task<RemoteWorkerPullResult> PullCommandsAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string workerSessionId,
        int maximumCommands,
        CancellationToken cancellationToken)
    {
        var body = BaseBody(device, controllerId);
        body["workerSessionId"] = workerSessionId;
        body["maximumCommands"] = maximumCommands;
        var response = await SendAsync("/api/v1/remote-workers/commands/pull", body, device, cancellationToken).ConfigureAwait(false);
        // GetProperty throws if "commands" is absent, before the checks below run.
        var commands = response.GetProperty("commands");
        // A batch longer than requested is rejected whole; for example, maximumCommands 10 with 11
        // entries throws.
        if (commands.ValueKind != JsonValueKind.Array || commands.GetArrayLength() > maximumCommands)
        {
            throw new InvalidDataException("Remote Worker command batch is invalid.");
        }

        var result = commands.EnumerateArray()
            .Select(item =>
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException("Remote Worker command entry is invalid.");
                }
                // Each entry must be an object whose commandJws is a non-blank string within the
                // given length.
                return RequiredString(item, "commandJws", 349528);
            })
            .ToArray();
        // The poll interval is accepted only from 5 to 300 seconds inclusive.
        return new RemoteWorkerPullResult(result, BoundedInt(response, "nextPollSeconds", 5, 300));
    }

    public async Task AcknowledgeAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string workerSessionId,
        RemoteWorkerCommandAcknowledgement acknowledgement,
        CancellationToken cancellationToken)
    {
        var body = BaseBody(device, controllerId);
        body["workerSessionId"] = workerSessionId;
        body["commandId"] = acknowledgement.CommandId.ToString("D");
        body["outcome"] = acknowledgement.Outcome;
        // A null TaskRunId is sent as JSON null.
        body["taskRunId"] = acknowledgement.TaskRunId?.ToString("D");
        body["reasonCode"] = acknowledgement.ReasonCode;
        // The reply's data is discarded, but SendAsync still throws on an error status or a
        // malformed envelope.
        await SendAsync("/api/v1/remote-workers/commands/ack", body, device, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RemoteWorkerResultSubmissionReceipt> SubmitResultAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string workerSessionId,
        SignedResultSubmissionV1 submission,
        CancellationToken cancellationToken)
    {
        // The package is validated before any network call.
        SignedResultPackageValidator.Validate(submission);
        var body = BaseBody(device, controllerId);
        body["workerSessionId"] = workerSessionId;
        body["submission"] = JsonSerializer.SerializeToElement(submission, SignedProtocolJson.Options);
        var response = await SendAsync("/api/v1/remote-workers/results", body, device, cancellationToken).ConfigureAwait(false);
        var receipt = new RemoteWorkerResultSubmissionReceipt(
            RequiredString(response, "resultId", 256),
            RequiredString(response, "outcome", 64),
            RequiredString(response, "stableCode", 128));
        // The receipt is checked against the result id that was submitted.
        receipt.ValidateForSubmission(submission.Result.ResultId);
        return receipt;
    }

    private async Task<JsonElement> SendAsync(
        string path,
        Dictionary<string, object?> body,
        RemoteWorkerDeviceSnapshot device,
        CancellationToken cancellationToken)
    {
        // The proof is computed before it is added to the body, and the hash excludes deviceProof,
        // so adding it does not change requestSha256.
        body["deviceProof"] = CreateDeviceProof(body, "POST", path, device);
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body),
        };
        // Both ids are fresh GUIDs on every call, so a repeat of the same operation carries a
        // different Idempotency-Key.
        request.Headers.Add("X-Request-Id", Guid.NewGuid().ToString("D"));
        request.Headers.Add("X-Client-Version", ClientVersion);
        request.Headers.Add("X-Protocol-Version", "1");
        request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString("D"));
        // ResponseHeadersRead leaves the body unread, so ReadBoundedResponseAsync can enforce the
        // size limit while streaming.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // The body is read before the status check so that error replies can be parsed for their
        // code.
        var payload = await ReadBoundedResponseAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new RemoteWorkerHttpException(response.StatusCode, ControllerErrorCode(payload), RetryAfter(response));
        }
        // Malformed JSON throws JsonException from Parse.
        using var document = JsonDocument.Parse(payload);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Remote Worker response is invalid.");
        }
        // Cloned because the document is disposed when the method returns.
        return data.Clone();
    }

    /// <summary>
    /// Returns "" when the payload is not JSON, has no string error.code, or the code fails the
    /// pattern: an uppercase letter then up to 127 of A–Z, 0–9 or underscore, so at most 128 chars.
    /// For example, "RATE_LIMITED" passes and "rate_limited" yields "".
    /// </summary>
    private static string ControllerErrorCode(byte[] payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object &&
                error.TryGetProperty("code", out var code) &&
                code.ValueKind == JsonValueKind.String)
            {
                var value = code.GetString() ?? "";
                return System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Z][A-Z0-9_]{0,127}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)
                    ? value
                    : "";
            }
        }
        catch (JsonException)
        {
        }
        return "";
    }

    /// <summary>
    /// A positive Delta wins. Otherwise a Date in the future gives its distance from now, e.g. a
    /// date 30 seconds ahead gives about 30 seconds. Zero, past or missing values give null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        if (response.Headers.RetryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
        {
            return delta;
        }
        if (response.Headers.RetryAfter?.Date is { } date)
        {
            var delay = date - DateTimeOffset.UtcNow;
            if (delay > TimeSpan.Zero)
            {
                return delay;
            }
        }
        return null;
    }

    /// <summary>
    /// The protocol version 1 here matches the header and the proof claim sent with the same
    /// request.
    /// </summary>
    private Dictionary<string, object?> BaseBody(RemoteWorkerDeviceSnapshot device, string controllerId)
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["controllerId"] = controllerId,
            ["deviceId"] = device.DeviceId,
            ["licenseJws"] = device.LicenseJws,
            ["protocolVersion"] = 1,
        };
    }

    private string CreateDeviceProof(
        IReadOnlyDictionary<string, object?> body,
        string method,
        string path,
        RemoteWorkerDeviceSnapshot device)
    {
        // Times are Unix seconds; the proof is valid from 5 seconds before issue to 120 seconds
        // after, a window of 125 seconds.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["iss"] = device.DeviceId,
            ["aud"] = _http.BaseAddress?.GetLeftPart(UriPartial.Authority) ?? throw new InvalidOperationException("Remote Worker BaseAddress is required."),
            ["jti"] = StrictJws.EncodeBase64Url(RandomNumberGenerator.GetBytes(20)),
            ["iat"] = now,
            ["nbf"] = now - 5,
            ["exp"] = now + 120,
            ["method"] = method,
            ["path"] = path,
            ["requestSha256"] = StrictJws.EncodeBase64Url(SHA256.HashData(CanonicalJson(body, excludeDeviceProof: true))),
            ["clientVersion"] = ClientVersion,
            ["protocolVersion"] = 1,
        };
        // The header carries this type and DeviceKeyId as key id; the signing bytes are handed to
        // the device authority.
        return StrictJws.Sign(claims, "OFD-DEVICE-PROOF+jws", device.DeviceKeyId, data => _authority.Sign(data));
    }

    private static string ClientVersion =>
        typeof(RemoteWorkerControlClient).Assembly.GetName().Version?.ToString(3) ?? ClientVersionFallback;

    /// <summary>
    /// Accepts only a JSON string that is not blank and has at most maximum UTF-16 chars; anything
    /// else throws InvalidDataException with the field name.
    /// </summary>
    private static string RequiredString(JsonElement parent, string name, int maximum)
    {
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"Remote Worker response field {name} is invalid.");
        }
        var result = value.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(result) || result.Length > maximum)
        {
            throw new InvalidDataException($"Remote Worker response field {name} is invalid.");
        }
        return result;
    }

    /// <summary>
    /// TryGetInt32 fails for non-numbers, fractions and values outside Int32, and both bounds are
    /// inclusive.
    /// </summary>
    private static int BoundedInt(JsonElement parent, string name, int minimum, int maximum)
    {
        if (!parent.TryGetProperty(name, out var value) || !value.TryGetInt32(out var result) || result < minimum || result > maximum)
        {
            throw new InvalidDataException($"Remote Worker response field {name} is invalid.");
        }
        return result;
    }

    private static async Task<byte[]> ReadBoundedResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A declared length over the cap fails before any bytes are read; a missing header falls
        // through to the streaming check.
        if (response.Content.Headers.ContentLength is { } length && length > MaximumResponseBytes)
        {
            throw new InvalidDataException("Remote Worker response is too large.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var memory = new MemoryStream();
        // A 16 KiB buffer from the shared pool. It is cleared on return so response bytes do not
        // stay in pooled memory.
        var buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            while (true)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                // Checked before writing. For example, 990,000 bytes buffered plus a 16,384-byte
                // read gives 1,006,384, which throws.
                if (memory.Length + read > MaximumResponseBytes)
                {
                    throw new InvalidDataException("Remote Worker response is too large.");
                }
                memory.Write(buffer, 0, read);
            }
            return memory.ToArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    private static byte[] CanonicalJson(IReadOnlyDictionary<string, object?> value, bool excludeDeviceProof)
    {
        // Round-trips through the serializer so that dictionaries, arrays and JsonElements all
        // become one JsonElement tree to walk.
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(value));
        using var stream = new MemoryStream();
        // Relaxed escaping writes non-ASCII and HTML-sensitive characters as they are, and those
        // exact bytes are what get hashed.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            WriteCanonical(writer, document.RootElement, excludeDeviceProof);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Object keys are written in ordinal order, arrays keep their order, and all other values are
    /// written as they are.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value, bool excludeDeviceProof)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in value.EnumerateObject()
                             .Where(item => !excludeDeviceProof || !item.NameEquals("deviceProof"))
                             .OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value, excludeDeviceProof: false);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                {
                    WriteCanonical(writer, item, excludeDeviceProof: false);
                }
                writer.WriteEndArray();
                break;
            default:
                value.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Only the HttpClient is disposed, and only when this instance owns it; the device authority
    /// is left alone.
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }
}
