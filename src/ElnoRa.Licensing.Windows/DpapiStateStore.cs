using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElnoRa.Licensing.Windows;

/// <summary>
/// One JSON state document protected with Windows DPAPI for the current user; the purpose is the DPAPI entropy,
/// so a file made for one purpose cannot be read as another.
/// </summary>
public sealed class DpapiStateStore<T> where T : class
{
    private readonly string _path;
    private readonly byte[] _entropy;

    public DpapiStateStore(string path, string purpose)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        _path = Path.GetFullPath(path);
        _entropy = Encoding.UTF8.GetBytes("ElnoRa.Licensing.Windows." + purpose);
    }

    /// <summary>Returns null when no state was saved yet.</summary>
    public T? Load()
    {
        if (!File.Exists(_path)) return null;
        var protectedBytes = File.ReadAllBytes(_path);
        byte[] plain;
        try
        {
            plain = ProtectedData.Unprotect(protectedBytes, _entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException ex)
        {
            throw new ProtectedStateException($"Protected state {Path.GetFileName(_path)} cannot be unprotected.", ex);
        }
        try
        {
            return JsonSerializer.Deserialize<T>(plain)
                ?? throw new ProtectedStateException($"Protected state {Path.GetFileName(_path)} is empty.");
        }
        catch (JsonException ex)
        {
            throw new ProtectedStateException($"Protected state {Path.GetFileName(_path)} is malformed.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Writes a temporary sibling and renames it over the state, so readers see the old or the new document.</summary>
    public void Save(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var protectedBytes = ProtectedData.Protect(plain, _entropy, DataProtectionScope.CurrentUser);
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
