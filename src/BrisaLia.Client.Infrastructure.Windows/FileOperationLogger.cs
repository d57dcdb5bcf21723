/*
 * Writes tab-separated log lines to one file per local date and sanitized correlation id, and
 * prunes old log files. The full log directory path is fixed and the directory is created in the
 * constructor. One lock guards both appends and deletion, so Prune never runs during a Write on
 * the same instance.
 */
using BrisaLia.Client.Application;

namespace BrisaLia.Client.Infrastructure.Windows;

public sealed class FileOperationLogger : IOperationLogger
{
    private readonly object _gate = new();

    public FileOperationLogger(string logDirectory)
    {
        LogDirectory = Path.GetFullPath(logDirectory);
        Directory.CreateDirectory(LogDirectory);
    }

    public string LogDirectory { get; }

    public void Write(string correlationId, string level, string message)
    {
        // Keeps only letters, digits and hyphens, so the id cannot change the directory or file
        // extension. An id with no such characters still works and yields a name like
        // "20240101-.log".
        string safeCorrelationId = new string(correlationId.Where(character =>
            char.IsLetterOrDigit(character) || character == '-').ToArray());
        string path = Path.Combine(LogDirectory,
            $"{DateTimeOffset.Now:yyyyMMdd}-{safeCorrelationId}.log");
        string line = $"{DateTimeOffset.Now:O}\t{level}\t{LogRedactor.Redact(message)}{Environment.NewLine}";
        lock (_gate)
        {
            File.AppendAllText(path, line, new System.Text.UTF8Encoding(false));
        }
    }

    /// <summary>
    /// The 10 newest files are always kept, whatever their age. Older files are deleted only if
    /// they were last written more than 30 days ago. For example, with 12 files where the two
    /// oldest are 40 days old, both are removed.
    /// </summary>
    public void Prune()
    {
        lock (_gate)
        {
            if (!Directory.Exists(LogDirectory))
            {
                return;
            }

            var cutoff = DateTime.UtcNow.AddDays(-30);
            var files = new DirectoryInfo(LogDirectory).GetFiles("*.log")
                .OrderByDescending(static file => file.LastWriteTimeUtc)
                .ToArray();
            foreach (var file in files.Skip(10))
            {
                if (file.LastWriteTimeUtc < cutoff)
                {
                    file.Delete();
                }
            }
        }
    }
}
