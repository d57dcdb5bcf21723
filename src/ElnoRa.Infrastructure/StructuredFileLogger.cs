using System.Text;
using System.Text.Json;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Appends one redacted JSON line per event to Logs/&lt;category&gt;-yyyyMMdd.log under the data root.
/// </summary>
public sealed class StructuredFileLogger
{
    private static readonly object Gate = new();
    private readonly ElnoRaPaths _paths;
    private readonly string _category;

    public StructuredFileLogger(ElnoRaPaths paths, string category)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (string.IsNullOrWhiteSpace(category) || category.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            throw new ArgumentException("The log category is invalid.", nameof(category));
        }
        _paths = paths;
        _category = category;
    }

    public void Write(EventLevel level, string code, string message)
    {
        var now = DateTimeOffset.UtcNow;
        var line = JsonSerializer.Serialize(new
        {
            timestampUtc = now,
            level = level.ToString(),
            code,
            message = SecretRedactor.Redact(message ?? ""),
            processId = Environment.ProcessId
        });
        Directory.CreateDirectory(_paths.LogsDirectory);
        var path = Path.Combine(_paths.LogsDirectory, $"{_category}-{now:yyyyMMdd}.log");
        lock (Gate)
        {
            File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
        }
    }
}
