/*
 * Writes JSON or raw bytes to a uniquely named temporary file beside the target and then moves it
 * over the target, so the target is replaced in one step rather than written in place; reading
 * parses UTF-8 text with the shared JSON serializer.
 */
using System.Text;
using ElnoRa.Contracts;

namespace ElnoRa.Infrastructure;

public static class AtomicJsonFile
{
    public static void Write<T>(string path, T value)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The GUID suffix keeps concurrent writers to the same target from sharing one temporary
        // file.
        var temporaryPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(
            temporaryPath,
            ElnoRaJson.Serialize(value),
            new UTF8Encoding(false));

        File.Move(temporaryPath, fullPath, overwrite: true);
    }

    public static T? Read<T>(string path)
        => ElnoRaJson.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));

    public static void WriteBytes(string path, ReadOnlySpan<byte> value)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var temporaryPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";

        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(value);
                // Flushing to disk before the move makes the bytes durable before they appear
                // under the final name.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is already gone, so this deletes one only
            // when writing or moving failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
