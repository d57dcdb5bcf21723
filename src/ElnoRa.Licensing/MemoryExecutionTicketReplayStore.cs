/*
 * Remembers each claimed ticket JTI with its expiry in a lock-guarded dictionary, purging expired
 * entries on every claim, so a JTI can be claimed once until it expires.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoRa.Licensing;

/// <summary>Single-instance replay cache for tests and desktop workers.</summary>
public sealed class MemoryExecutionTicketReplayStore : IExecutionTicketReplayStore
{
    private readonly object _sync = new();
    private readonly Dictionary<string, DateTimeOffset> _claims = new(StringComparer.Ordinal);

    public bool TryClaim(string jti, DateTimeOffset expiresAtUtc)
    {
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var expired in _claims.Where(item => item.Value < now).Select(item => item.Key).ToArray())
                _claims.Remove(expired);
            // False means the JTI is still held; ordinal keys make case matter.
            return _claims.TryAdd(jti, expiresAtUtc);
        }
    }
}
