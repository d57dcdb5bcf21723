/*
 * Builds case-insensitive path keys for the files a task touches and tests whether two paths
 * overlap. Normalize gives each path one form (full, no trailing separator, upper case), For
 * collects a task's keys in sorted order, and Conflicts compares two paths after the same
 * normalization.
 */
using System.Text.Json;

namespace ElnoRa.Core;

public static class WindowsResourceKey
{
    public static string Normalize(string path)
    {
        return Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
    }

    public static IReadOnlyList<string> For(TaskDefinition task)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Plugin tasks contribute only string parameter values that name an existing file or
        // directory when this runs; the workbook, input and output paths below are added whether
        // or not they exist.
        if (task.TaskKind == AutomationTaskKind.ExecutablePlugin)
        {
            foreach (var value in task.PluginParameters.Values)
            {
                if (value.ValueKind == JsonValueKind.String
                    && value.GetString() is { } path
                    && !string.IsNullOrWhiteSpace(path)
                    && Path.Exists(path))
                {
                    values.Add(Normalize(path));
                }
            }

            // Sorting makes the list depend only on the set of paths, not on dictionary or input
            // order.
            return values.Order(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        if (!string.IsNullOrWhiteSpace(task.WorkbookPath))
        {
            values.Add(Normalize(task.WorkbookPath));
        }

        foreach (var path in task.InputPaths.Where(
            path => !string.IsNullOrWhiteSpace(path)))
        {
            values.Add(Normalize(path));
        }

        if (!string.IsNullOrWhiteSpace(task.OutputPath))
        {
            values.Add(Normalize(task.OutputPath));
        }

        return values.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static bool Conflicts(string left, string right)
    {
        var normalizedLeft = Normalize(left);
        var normalizedRight = Normalize(right);
        return normalizedLeft.Equals(normalizedRight, StringComparison.OrdinalIgnoreCase)
               || IsDescendant(normalizedLeft, normalizedRight)
               || IsDescendant(normalizedRight, normalizedLeft);
    }

    /// <summary>
    /// Appending the separator stops a shared name prefix from matching: C:\DATA\X is under
    /// C:\DATA, but C:\DATA2\X is not.
    /// </summary>
    private static bool IsDescendant(string candidate, string parent) => candidate.StartsWith(
        parent + Path.DirectorySeparatorChar,
        StringComparison.OrdinalIgnoreCase);
}
