using System.Text.RegularExpressions;

namespace ElnoRa.Core;

/// <summary>
/// Masks secrets in text that goes to logs, events, results and the database: values of
/// password/token/secret/key assignments (also in connection strings), Bearer/Basic credentials,
/// credentials embedded in URLs and private-key blocks.
/// </summary>
public static partial class SecretRedactor
{
    public const string Mask = "***";

    public static string Redact(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var text = PrivateKeyPattern().Replace(value, "-----PRIVATE KEY " + Mask + "-----");
        // Authorization runs before the assignment pattern. In "Authorization: Bearer abc", the
        // reverse order would mask only "Bearer" and leave the token visible.
        text = AuthorizationPattern().Replace(text, match => match.Groups[1].Value + " " + Mask);
        text = UrlCredentialPattern().Replace(text, match => match.Groups[1].Value + Mask + "@");
        // Group 2 keeps the separator. A quoted value is masked whole. An unquoted value stops at
        // whitespace, ';', ',' or '&', so the other fields of connection strings and query strings
        // stay readable.
        return AssignmentPattern().Replace(text, match => match.Groups[1].Value + match.Groups[2].Value + Mask);
    }

    /// <summary>A path for logs: the current user's profile folder becomes %USERPROFILE%, then secrets are masked.</summary>
    public static string RedactPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile prefix is replaced before masking, so Redact sees the final text. The prefix
        // match ignores case.
        var text = !string.IsNullOrEmpty(profile) && path.StartsWith(profile, StringComparison.OrdinalIgnoreCase)
            ? "%USERPROFILE%" + path[profile.Length..]
            : path;
        return Redact(text);
    }

    /// <summary>
    /// A block with no END marker is masked through to the end of the text.
    /// </summary>
    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?(?:-----END [A-Z ]*PRIVATE KEY-----|$)", RegexOptions.CultureInvariant)]
    private static partial Regex PrivateKeyPattern();

    [GeneratedRegex(@"\b(Bearer|Basic)\s+[A-Za-z0-9._~+/-]+=*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AuthorizationPattern();

    [GeneratedRegex(@"([A-Za-z][A-Za-z0-9+.-]*://)[^/\s:@]+:[^/\s@]+@", RegexOptions.CultureInvariant)]
    private static partial Regex UrlCredentialPattern();

    /// <summary>
    /// Example: "Password = 'x y'" becomes "Password = ***". The key keeps its own case.
    /// </summary>
    [GeneratedRegex(@"\b(password|passwd|pwd|passphrase|secret|client[_-]?secret|token|access[_-]?token|refresh[_-]?token|api[_-]?key|access[_-]?key|private[_-]?key|authorization)(\s*[:=]\s*)(""[^""]*""|'[^']*'|[^\s;,&]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AssignmentPattern();
}
