using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Licensing.Windows;

/// <summary>
/// Cross-process replay cache for execution tickets: claimed JTIs are kept, DPAPI-protected, until they expire.
/// </summary>
public sealed class DpapiExecutionTicketReplayStore : IExecutionTicketReplayStore
{
    private readonly DpapiStateStore<ReplayState> _store;
    private readonly string _mutexName;

    public DpapiExecutionTicketReplayStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        _store = new DpapiStateStore<ReplayState>(fullPath, "ExecutionTicketReplay");
        _mutexName = @"Local\ElnoRa.ExecutionTicketReplay." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant())));
    }

    public bool TryClaim(string jti, DateTimeOffset expiresAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jti);
        using var mutex = new Mutex(false, _mutexName);
        var owned = false;
        try
        {
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("Timed out acquiring the execution-ticket replay lock.");
            var now = DateTimeOffset.UtcNow;
            var claims = (_store.Load()?.Claims ?? new Dictionary<string, DateTimeOffset>())
                .Where(item => item.Value >= now)
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            if (!claims.TryAdd(jti, expiresAtUtc)) return false;
            _store.Save(new ReplayState { Claims = claims });
            return true;
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }

    private sealed record ReplayState
    {
        public required Dictionary<string, DateTimeOffset> Claims { get; init; }
    }
}
