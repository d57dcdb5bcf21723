namespace ElnoRa.Infrastructure;

/// <summary>
/// Walks and addresses a directory tree without leaving it: no entry may be a reparse point
/// (symlink, junction) and no relative path may climb out of its root.
/// </summary>
public static class SafeFileTree
{
    /// <summary>
    /// AttributesToSkip = 0 keeps hidden and system entries in the walk, so they are still checked
    /// for reparse points. IgnoreInaccessible = false makes an unreadable directory throw instead
    /// of silently shrinking the walk.
    /// </summary>
    private static readonly EnumerationOptions DirectChildren = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = 0,
        ReturnSpecialDirectories = false
    };

    /// <summary>
    /// Yields every entry below root, each parent before its children, and skips the excluded
    /// subtree. Because the walk is lazy, a caller may receive some entries before the exception
    /// for a reparse point.
    /// </summary>
    public static IEnumerable<FileSystemInfo> Enumerate(string root, string? excludedRoot = null)
    {
        var fullRoot = Path.GetFullPath(root);
        var rootDirectory = new DirectoryInfo(fullRoot);
        if (!rootDirectory.Exists) throw new DirectoryNotFoundException("The directory does not exist: " + fullRoot);
        if ((rootDirectory.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The root directory must not be a reparse point: " + fullRoot);
        var excluded = excludedRoot is null ? null : Path.GetFullPath(excludedRoot);
        var pending = new Stack<DirectoryInfo>();
        pending.Push(rootDirectory);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            // Sorting each directory's children makes the order repeatable across runs. Because
            // directories go onto a stack, sibling subdirectories are descended in reverse name
            // order.
            foreach (var entry in directory.EnumerateFileSystemInfos("*", DirectChildren)
                .OrderBy(item => item.FullName, StringComparer.OrdinalIgnoreCase))
            {
                // Excluded entries are skipped before the reparse-point check and are never
                // pushed, so nothing inside the excluded subtree is inspected.
                if (excluded is not null && IsSameOrInside(excluded, entry.FullName)) continue;
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("The directory tree contains a reparse point: " + entry.FullName);
                yield return entry;
                if (entry is DirectoryInfo child) pending.Push(child);
            }
        }
    }

    /// <summary>
    /// For example, root C:\a and path C:\a\b\..\..\c gives "..\c" and throws, while a path equal
    /// to the root gives ".".
    /// </summary>
    public static string RelativeWithin(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(fullRoot, fullPath);
        if (Path.IsPathRooted(relative)
            || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The path escapes its root directory: " + fullPath);
        }
        return relative;
    }

    public static string CombineWithin(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            throw new InvalidDataException("The relative path is invalid: " + relative);
        // Normalising after combining resolves ".." segments, so the containment check sees the
        // final location.
        var combined = Path.GetFullPath(Path.Combine(Path.GetFullPath(root), relative));
        // Called only so it throws; its return value is not needed.
        RelativeWithin(root, combined);
        return combined;
    }

    private static bool IsSameOrInside(string root, string candidate)
    {
        var relative = Path.GetRelativePath(root, candidate);
        return relative == "." || (!Path.IsPathRooted(relative) && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }
}
