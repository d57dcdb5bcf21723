using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Infrastructure;

/// <summary>
/// The HMAC key that seals artifact publication journals, kept beside them and protected with
/// DPAPI for the current user. The caller zeroes the returned copy after use.
/// </summary>
internal static class ArtifactPublicationJournalKeyStore
{
    private const string KeyFileName = "artifact-publication-journal.key";
    private const int KeyBytes = 32;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElnoRa.ArtifactPublicationJournal.v1");
    private static readonly object Gate = new();

    public static byte[] LoadOrCreate(string journalPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(journalPath))
            ?? throw new InvalidDataException("The artifact publication journal path has no directory.");
        var keyPath = Path.Combine(directory, KeyFileName);
        // The lock only orders callers inside this process. Other processes are handled by the
        // no-overwrite move below.
        lock (Gate)
        {
            if (File.Exists(keyPath)) return Load(keyPath);
            Directory.CreateDirectory(directory);
            var key = RandomNumberGenerator.GetBytes(KeyBytes);
            var temporary = keyPath + $".{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(temporary, ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser));
                // With overwrite off, a process that loses the race gets an IOException and does
                // not replace a key already in use.
                File.Move(temporary, keyPath, overwrite: false);
                return key;
            }
            catch (IOException) when (File.Exists(keyPath))
            {
                // Another process created the key first: use the stored one.
                CryptographicOperations.ZeroMemory(key);
                return Load(keyPath);
            }
            finally
            {
                // This runs on success, failure and a lost race, so no temporary key file is left
                // behind.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    private static byte[] Load(string keyPath)
    {
        var key = ProtectedData.Unprotect(File.ReadAllBytes(keyPath), Entropy, DataProtectionScope.CurrentUser);
        // A decrypted key that is not exactly 32 bytes is rejected, and the buffer is zeroed
        // before the throw.
        if (key.Length != KeyBytes)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException("The artifact publication journal key is invalid.");
        }
        return key;
    }
}
