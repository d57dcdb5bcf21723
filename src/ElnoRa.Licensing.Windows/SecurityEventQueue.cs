/*
 * Keeps a file-backed queue of allowlisted security events, capped in size and shared across
 * processes through a named mutex derived from the file path. Every public operation takes the
 * lock and loads state through LoadRecoveringTamper. Operations that change the queue then save a
 * whole new state. A ProtectedStateException during loading moves the file aside and restarts the
 * queue with a single TAMPER_DETECTED event. Callers read a batch with Peek, then pass the ids to
 * Acknowledge to remove them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Licensing.Windows;

public sealed record SecurityEventItem
{
    [JsonPropertyName("eventId")]
    public required Guid EventId { get; init; }
    [JsonPropertyName("eventType")]
    public required string EventType { get; init; }
    [JsonPropertyName("occurredAtUtc")]
    public required DateTimeOffset OccurredAtUtc { get; init; }
    [JsonPropertyName("reasonCode")]
    public required string ReasonCode { get; init; }
    [JsonPropertyName("licenseIdHash")]
    public string LicenseIdHash { get; init; } = "";
    [JsonPropertyName("taskRunIdHash")]
    public string TaskRunIdHash { get; init; } = "";
    [JsonPropertyName("clientVersion")]
    public required string ClientVersion { get; init; }
    [JsonPropertyName("details")]
    public IReadOnlyDictionary<string, object?> Details { get; init; } = new Dictionary<string, object?>();
}

/// <summary>
/// Version 1 is the only schema LoadRecoveringTamper accepts, and any other value resets the queue.
/// </summary>
public sealed record SecurityEventQueueState
{
    public int SchemaVersion { get; init; } = 1;
    public required SecurityEventItem[] Events { get; init; }
}

public sealed class SecurityEventQueue : IDisposable
{
    public const int MaximumEvents = 500;
    private static readonly HashSet<string> AllowedTypes = new(new[]
    {
        "LICENSE_ACTIVATED","LICENSE_VALIDATED","LICENSE_VALIDATION_FAILED","LICENSE_EXPIRING",
        "LICENSE_EXPIRED","LICENSE_RENEWED","LICENSE_REVOKED","DEVICE_ACTIVATED","DEVICE_DEACTIVATED",
        "DEVICE_MISMATCH","OFFLINE_GRACE_STARTED","OFFLINE_GRACE_EXPIRED","CLOCK_ROLLBACK_DETECTED",
        "EXECUTION_TICKET_ISSUED","EXECUTION_TICKET_REJECTED","TICKET_REPLAY_DETECTED",
        "BINARY_INTEGRITY_FAILED","BRISALIA_SIGNATURE_FAILED","SECURITY_EVENT_UPLOAD_FAILED","TAMPER_DETECTED",
    }, StringComparer.Ordinal);

    private static readonly HashSet<string> AllowedDetailKeys = new(new[] { "protocolVersion", "integrityComponent", "engine", "assuranceLevel" }, StringComparer.Ordinal);
    private readonly string _path;
    private readonly DpapiStateStore<SecurityEventQueueState> _store;
    private readonly Mutex _mutex;

    public SecurityEventQueue(string path)
    {
        _path = Path.GetFullPath(path);
        _store = new DpapiStateStore<SecurityEventQueueState>(_path, "SecurityEventQueue");
        // Upper-casing the full path before hashing gives paths that differ only in letter case
        // the same mutex name, so instances on one file share a lock; the hex digest keeps
        // separators out of the name.
        var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_path.ToUpperInvariant())));
        _mutex = new Mutex(false, @"Local\ElnoRa.SecurityEvents." + suffix);
    }

    public void Enqueue(SecurityEventItem item)
    {
        Validate(item);
        WithLock(() =>
        {
            var state = LoadRecoveringTamper();
            // Any event with the same id is removed before the append, so enqueueing an id again
            // moves it to the tail. TakeLast then drops the oldest entries: with 500 stored plus
            // one new event, the first is lost.
            var items = state.Events.Where(existing => existing.EventId != item.EventId).Append(item).TakeLast(MaximumEvents).ToArray();
            _store.Save(new SecurityEventQueueState { Events = items });
        });
    }

    public IReadOnlyList<SecurityEventItem> Peek(int maximum = 50)
    {
        if (maximum is < 1 or > 50) throw new ArgumentOutOfRangeException(nameof(maximum));
        return WithLock(() => LoadRecoveringTamper().Events.Take(maximum).ToArray());
    }

    public bool HasPending() => WithLock(() => LoadRecoveringTamper().Events.Length > 0);

    public void Acknowledge(IEnumerable<Guid> eventIds)
    {
        // The ids are enumerated once, outside the lock, and an empty set returns without loading
        // or saving.
        var acknowledged = eventIds.ToHashSet();
        if (acknowledged.Count == 0) return;
        WithLock(() =>
        {
            var state = LoadRecoveringTamper();
            _store.Save(new SecurityEventQueueState { Events = state.Events.Where(item => !acknowledged.Contains(item.EventId)).ToArray() });
        });
    }

    public static string HashIdentifier(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    public void Dispose() => _mutex.Dispose();

    private SecurityEventQueueState LoadRecoveringTamper()
    {
        try
        {
            var state = _store.Load() ?? new SecurityEventQueueState { Events = [] };
            if (state.SchemaVersion != 1 || state.Events.Length > MaximumEvents) throw new ProtectedStateException("Security-event queue schema is invalid.");
            foreach (var item in state.Events) Validate(item);
            return state;
        }
        catch (ProtectedStateException)
        {
            // The file is moved aside before the fresh state is saved, so the old content survives
            // under its own backup name.
            PreserveTamperedState();
            var reset = new SecurityEventItem
            {
                EventId = Guid.NewGuid(),
                EventType = "TAMPER_DETECTED",
                OccurredAtUtc = DateTimeOffset.UtcNow,
                ReasonCode = "OF-EVENT-QUEUE-001",
                ClientVersion = ClientVersion(),
            };
            var fresh = new SecurityEventQueueState { Events = [reset] };
            _store.Save(fresh);
            return fresh;
        }
    }

    private void PreserveTamperedState()
    {
        if (!File.Exists(_path)) return;
        // A timestamp plus a random GUID keeps backup names distinct, so the move with overwrite
        // false does not hit an earlier backup.
        var backup = _path + $".tampered-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}";
        File.Move(_path, backup, overwrite: false);
    }

    private static void Validate(SecurityEventItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Hash fields must be empty or 64 hex characters, the length of a SHA-256 hex digest such
        // as HashIdentifier returns. Details may hold at most four entries, each with an
        // allowlisted key.
        if (item.EventId == Guid.Empty || !AllowedTypes.Contains(item.EventType) || string.IsNullOrWhiteSpace(item.ReasonCode) || item.ReasonCode.Length > 64 || item.ClientVersion.Length is < 1 or > 32 || item.LicenseIdHash.Length is not (0 or 64) || item.TaskRunIdHash.Length is not (0 or 64) || (item.LicenseIdHash.Length == 64 && !item.LicenseIdHash.All(Uri.IsHexDigit)) || (item.TaskRunIdHash.Length == 64 && !item.TaskRunIdHash.All(Uri.IsHexDigit)) || item.Details.Count > 4 || item.Details.Keys.Any(key => !AllowedDetailKeys.Contains(key)) || item.Details.Any(detail => !ValidDetail(detail.Key, detail.Value)))
            throw new ArgumentException("Security event is outside the protocol allowlist.");
    }
    /// <summary>
    /// protocolVersion must be an integer from 1 to 1000, and every other key needs a string of 1
    /// to 64 ASCII letters, digits, '.', '_', '-' or ':'. JsonElement values are accepted because
    /// System.Text.Json deserializes object values as JsonElement, so items loaded from the store
    /// pass the same checks.
    /// </summary>
    private static bool ValidDetail(string key, object? value) => key == "protocolVersion"
        ? value is int number && number is >= 1 and <= 1000 || value is JsonElement { ValueKind: JsonValueKind.Number } element && element.TryGetInt32(out var parsed) && parsed is >= 1 and <= 1000
        : value is string text && ValidDetailText(text) || value is JsonElement { ValueKind: JsonValueKind.String } raw && raw.GetString() is { } rawText && ValidDetailText(rawText);
    private static bool ValidDetailText(string text) => text.Length is >= 1 and <= 64 && text.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or '-' or ':');

    /// <summary>
    /// The version is formatted to three parts, and the literal is used only when the assembly has
    /// no version.
    /// </summary>
    private static string ClientVersion() => typeof(SecurityEventQueue).Assembly.GetName().Version?.ToString(3) ?? "4.0.1";
    private void WithLock(Action action) => WithLock(() => { action(); return true; });
    private T WithLock<T>(Func<T> action)
    {
        var acquired = false;
        try
        {
            // After an AbandonedMutexException this thread owns the mutex, so it counts as
            // acquired and is released in finally; a 10-second timeout becomes an IOException.
            try { acquired = _mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException("Timed out acquiring the security-event queue lock.");
            return action();
        }
        finally { if (acquired) _mutex.ReleaseMutex(); }
    }
}
