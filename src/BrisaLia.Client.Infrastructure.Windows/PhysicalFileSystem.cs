/*
 * Implements the file system abstraction directly over System.IO. Copy and move operations first
 * create the destination's parent directory. Text writes replace the target through a temporary
 * sibling file. Byte search streams the file in 64 KiB chunks instead of loading it whole.
 */
using System.Security.Cryptography;
using BrisaLia.Client.Application;

namespace BrisaLia.Client.Infrastructure.Windows;

public sealed class PhysicalFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void CopyFile(string source, string destination, bool overwrite)
    {
        // A destination with no directory part has an empty parent, so nothing is created and the
        // path resolves against the current directory.
        string? parent = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        File.Copy(source, destination, overwrite);
    }

    public void MoveDirectory(string source, string destination)
    {
        string? parent = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        Directory.Move(source, destination);
    }

    public void DeleteFile(string path) => File.Delete(path);

    public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

    public string ReadAllText(string path) => File.ReadAllText(path);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public bool ContainsBytes(string path, byte[] sequence)
    {
        // An empty pattern is reported as not found rather than trivially matching.
        if (sequence.Length == 0)
        {
            return false;
        }

        // The buffer holds one 64 KiB chunk plus up to sequence.Length - 1 bytes carried over from
        // the previous chunk. This lets a match that straddles a chunk boundary still be found.
        byte[] buffer = new byte[64 * 1024 + sequence.Length - 1];
        int carried = 0;
        using var stream = File.OpenRead(path);
        while (true)
        {
            int read = stream.Read(buffer, carried, 64 * 1024);
            int valid = carried + read;
            // The search runs before the end-of-stream check, so data from the final read is
            // examined. When read is 0, only carried bytes remain, and those have already been
            // searched.
            if (buffer.AsSpan(0, valid).IndexOf(sequence) >= 0)
            {
                return true;
            }
            if (read == 0)
            {
                return false;
            }

            // Moves the last sequence.Length - 1 bytes to the front for the next read. For a
            // 4-byte pattern, 3 bytes carry over, which is one too few to hold a whole match, so
            // nothing is counted twice.
            carried = Math.Min(sequence.Length - 1, valid);
            buffer.AsSpan(valid - carried, carried).CopyTo(buffer);
        }
    }

    public void WriteAllTextAtomic(string path, string content)
    {
        string fullPath = Path.GetFullPath(path);
        string? parent = Path.GetDirectoryName(fullPath);
        if (parent is null)
        {
            throw new InvalidOperationException("The target file has no parent directory.");
        }

        Directory.CreateDirectory(parent);
        // The temporary file is created in the target's own directory, so the final step is a
        // rename within that directory. Readers then see either the old content or the new
        // content, never a partial write.
        string temporaryPath = Path.Combine(parent,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temporaryPath, content, new System.Text.UTF8Encoding(false));
        File.Move(temporaryPath, fullPath, true);
    }

    public IEnumerable<string> EnumerateFiles(string root, bool recursive)
    {
        return Directory.EnumerateFiles(root, "*",
            recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    }

    public IEnumerable<string> EnumerateDirectories(string root)
    {
        return Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly);
    }

    public long GetFileLength(string path) => new FileInfo(path).Length;

    public string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Returns the digest as uppercase hexadecimal.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public bool IsDirectoryWritable(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // The probe uses a 1-byte buffer and DeleteOnClose, so a successful check leaves no
            // file behind. Only the three listed exception types map to false; any other exception
            // propagates.
            using var stream = File.Create(
                Path.Combine(path, $".write-probe-{Guid.NewGuid():N}"),
                1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception exception) when (exception is IOException or
                                              UnauthorizedAccessException or
                                              NotSupportedException)
        {
            return false;
        }
    }
}
