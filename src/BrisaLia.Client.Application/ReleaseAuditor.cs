/*
 * Audits a release package folder against an allowlist and reports missing files, unlisted files,
 * source-like extensions and leaked secrets or local paths. Audit lists every file as a sorted,
 * slash-separated relative path and then checks each one. Files ending in .json, .md or .txt are
 * read as text and scanned with regexes, while all others are searched byte by byte through the
 * file system abstraction. The result passes only when no finding was recorded.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BrisaLia.Client.Application;

public sealed record ReleaseAuditFinding(string Code, string Path, string Detail);
public sealed record ReleaseAuditResult(bool Passed, IReadOnlyList<string> Files, IReadOnlyList<ReleaseAuditFinding> Findings);

public sealed partial class ReleaseAuditor(IFileSystem files)
{
    /// <summary>
    /// Matching ignores case, so '.CS' is flagged the same as '.cs'; a file can get both this
    /// finding and an allowlist finding.
    /// </summary>
    private static readonly HashSet<string> ForbiddenExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".py", ".pyc", ".bas", ".cls", ".frm", ".frx", ".cs", ".cpp", ".c", ".h", ".hpp", ".zig", ".ps1", ".bat", ".cmd",
        ".pdb", ".map", ".sln", ".csproj", ".user", ".config"
    };

    public ReleaseAuditResult Audit(string packageRoot, IReadOnlySet<string> allowList, IReadOnlyList<string>? forbiddenAbsolutePaths = null)
    {
        var root = Path.GetFullPath(packageRoot);
        // Relative paths use '/' so they compare ordinally against allowlist entries; for example,
        // 'bin\a.dll' on Windows becomes 'bin/a.dll'.
        var packageFiles = files.EnumerateFiles(root, recursive: true)
            .Select(path => NormalizeRelative(Path.GetRelativePath(root, path)))
            .Order(StringComparer.Ordinal)
            .ToArray();
        var findings = new List<ReleaseAuditFinding>();
        // Allowlist entries absent from the package are reported first, in ordinal order, before
        // any per-file findings.
        foreach (var required in allowList.Order(StringComparer.Ordinal).Where(required => !packageFiles.Contains(required, StringComparer.Ordinal)))
        {
            findings.Add(new ReleaseAuditFinding("PACKAGE_FILE_MISSING", required, "Allowlisted file missing"));
        }
        foreach (var relative in packageFiles)
        {
            // allowList.Contains uses the set's own comparer, unlike the explicitly ordinal check
            // above.
            if (!allowList.Contains(relative)) findings.Add(new ReleaseAuditFinding("PACKAGE_SOURCE_LEAK_DETECTED", relative, "File is not in the customer package allowlist"));
            var extension = Path.GetExtension(relative);
            if (ForbiddenExtensions.Contains(extension)) findings.Add(new ReleaseAuditFinding("PACKAGE_SOURCE_LEAK_DETECTED", relative, "Forbidden extension: " + extension));
            var fullPath = ReleaseManifestService.ResolveInside(root, relative);
            if (IsTextFile(extension)) ScanText(relative, files.ReadAllText(fullPath), forbiddenAbsolutePaths, findings);
            else ScanBinary(relative, fullPath, forbiddenAbsolutePaths, findings);
        }
        // Files lists every enumerated path, including ones that produced findings.
        return new ReleaseAuditResult(findings.Count == 0, packageFiles, findings);
    }

    private static void ScanText(string path, string content, IReadOnlyList<string>? forbiddenAbsolutePaths, ICollection<ReleaseAuditFinding> findings)
    {
        foreach (var (regex, detail) in SecretPatterns())
            if (regex.IsMatch(content)) findings.Add(new ReleaseAuditFinding("PACKAGE_SOURCE_LEAK_DETECTED", path, detail));
        // A null list means no path check, and whitespace-only entries are skipped.
        foreach (var forbidden in forbiddenAbsolutePaths ?? [])
            if (!string.IsNullOrWhiteSpace(forbidden) && content.Contains(forbidden, StringComparison.OrdinalIgnoreCase))
                findings.Add(new ReleaseAuditFinding("PACKAGE_SOURCE_LEAK_DETECTED", path, "Contains a local absolute source path"));
    }

    private void ScanBinary(string path, string fullPath, IReadOnlyList<string>? forbiddenAbsolutePaths, ICollection<ReleaseAuditFinding> findings)
    {
        // Each path is searched in both UTF-8 and UTF-16 little-endian encodings, since a binary
        // may embed either form.
        foreach (var forbidden in forbiddenAbsolutePaths ?? [])
            if (!string.IsNullOrWhiteSpace(forbidden) && (files.ContainsBytes(fullPath, Encoding.UTF8.GetBytes(forbidden)) || files.ContainsBytes(fullPath, Encoding.Unicode.GetBytes(forbidden))))
                findings.Add(new ReleaseAuditFinding("PACKAGE_SOURCE_LEAK_DETECTED", path, "Binary contains a local absolute source path"));
        // This is an exact, case-sensitive ASCII search, unlike the case-insensitive regex used
        // for text files.
        var privateKey = Encoding.ASCII.GetBytes("BEGIN PRIVATE KEY");
        if (files.ContainsBytes(fullPath, privateKey)) findings.Add(new ReleaseAuditFinding("PACKAGE_SOURCE_LEAK_DETECTED", path, "Binary contains a private key header"));
    }

    /// <summary>
    /// Only these three extensions are read as text; everything else, including files with no
    /// extension, goes to ScanBinary.
    /// </summary>
    private static bool IsTextFile(string extension) => extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".md", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase);

    private static string NormalizeRelative(string path) => path.Replace(Path.DirectorySeparatorChar, '/');

    private static IReadOnlyList<(Regex Regex, string Detail)> SecretPatterns() =>
    [
        (PrivateKeyPattern(), "Contains a private key header"),
        (OpenAiTokenPattern(), "Contains a suspected API token"),
        (PasswordPattern(), "Contains a suspected password field"),
        (GitPathPattern(), "Contains a .git internal path")
    ];

    [GeneratedRegex(@"-----BEGIN (?:RSA |EC |OPENSSH )?PRIVATE KEY-----", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PrivateKeyPattern();

    [GeneratedRegex(@"\b(?:sk-[A-Za-z0-9_-]{16,}|ghp_[A-Za-z0-9]{16,})\b", RegexOptions.CultureInvariant)]
    private static partial Regex OpenAiTokenPattern();

    /// <summary>
    /// Matches a key word, then ':' or '=', an optional quote and at least eight non-separator
    /// characters; for example, 'token=abcdefgh' matches but 'token=abc' does not.
    /// </summary>
    [GeneratedRegex(@"(?i)(?:password|passwd|token|secret)\s*[:=]\s*[""']?[^,\s""']{8,}")]
    private static partial Regex PasswordPattern();

    /// <summary>
    /// Matches '.git' only as a whole path segment, so 'x/.git/config' matches but 'a.gitignore'
    /// does not.
    /// </summary>
    [GeneratedRegex(@"(?:^|[\\/])\.git(?:[\\/]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GitPathPattern();
}
