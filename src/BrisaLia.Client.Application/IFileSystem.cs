namespace BrisaLia.Client.Application;

public interface IFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    void CopyFile(string source, string destination, bool overwrite);
    void MoveDirectory(string source, string destination);
    void DeleteFile(string path);
    void DeleteDirectory(string path, bool recursive);
    string ReadAllText(string path);
    bool ContainsBytes(string path, byte[] sequence);
    /// <summary>
    /// InstallerService writes the state and current-version files only through this method, and
    /// Export writes the report through it.
    /// </summary>
    void WriteAllTextAtomic(string path, string content);
    IEnumerable<string> EnumerateFiles(string root, bool recursive);
    IEnumerable<string> EnumerateDirectories(string root);
    long GetFileLength(string path);
    /// <summary>
    /// Callers compare the result to manifest hashes ignoring case, so the letter case of the hex
    /// does not matter.
    /// </summary>
    string ComputeSha256(string path);
    bool IsDirectoryWritable(string path);
}
