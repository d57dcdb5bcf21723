/*
 * Reduces markup to single-line plain text. It applies NFKC normalization, replaces HTML-like tags
 * with spaces, reduces Markdown links to their label, drops control, format, surrogate,
 * private-use and unassigned characters and the markers ` * _ # > ~, then collapses whitespace.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ElnoRa.Core;

public static class ServiceCenterSafeText
{
    /// <summary>
    /// Both patterns time out after 100 ms, which surfaces as RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex MarkdownLink = new(@"\[([^\]\r\n]{1,200})\]\([^\)\r\n]{1,2048}\)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex HtmlTag = new(@"<[^>\r\n]{0,1000}>", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static string ToPlainText(string value, int maximumLength)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (maximumLength < 1 || maximumLength > 20000 || value.Length > 20000) throw new InvalidDataException("Content text is outside its bounds.");
        var withoutTags = HtmlTag.Replace(value.Normalize(NormalizationForm.FormKC), " ");
        var withoutLinks = MarkdownLink.Replace(withoutTags, "$1");
        var output = new StringBuilder(Math.Min(withoutLinks.Length, maximumLength));
        var normalized = withoutLinks.Normalize(NormalizationForm.FormKC);
        for (var index = 0; index < normalized.Length; index++)
        {
            var character = normalized[index];
            // Truncation happens before whitespace is collapsed, so the result never exceeds
            // maximumLength but may be shorter. For example, "**Hi** <b>there</b>" becomes "**Hi**
            // there ", then "Hi  there ", then "Hi there".
            if (output.Length >= maximumLength) break;
            if (character is '\t' or '\n' or '\r') { output.Append(' '); continue; }
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            // Surrogate halves are dropped one by one, so characters outside the Basic
            // Multilingual Plane, such as emoji, vanish entirely.
            if (category is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
                continue;
            if (character is '`' or '*' or '_' or '#' or '>' or '~') continue;
            output.Append(character);
        }
        return string.Join(' ', output.ToString().Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
