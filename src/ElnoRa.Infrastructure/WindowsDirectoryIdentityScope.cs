using Microsoft.Win32.SafeHandles;

namespace ElnoRa.Infrastructure;

/// <summary>
/// A directory held open (no delete sharing) with its final path; handles and paths are checked to resolve inside it.
/// </summary>
public sealed class WindowsDirectoryIdentityScope : IDisposable
{
    private readonly SafeFileHandle _handle;

    internal WindowsDirectoryIdentityScope(SafeFileHandle handle, string resolvedPath)
    {
        _handle = handle;
        ResolvedPath = resolvedPath;
    }

    public string ResolvedPath { get; }

    public void EnsureResolvedPathWithin(string resolvedPath)
    {
        ObjectDisposedException.ThrowIf(_handle.IsClosed, this);
        var root = ResolvedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidate = resolvedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
            && !candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The resolved path is outside the captured directory: " + resolvedPath);
        }
    }

    public void EnsureHandleWithin(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        EnsureResolvedPathWithin(WindowsFileIdentity.FinalPath(handle));
    }

    public void Dispose() => _handle.Dispose();
}
