/*
 * Answers free-text FAQ searches over an in-memory list. The constructor precomputes one
 * normalized search string per entry. Search normalizes the query the same way, keeps only entries
 * containing every query word, sums per-word scores and sorts by score, then by question.
 */
namespace ElnoRa.Core;

/// <summary>
/// Searches a bounded in-memory copy of the signed local FAQ feed.
/// </summary>
public sealed class LocalFaqIndex
{
    private readonly IReadOnlyList<(ServiceCenterFaqEntry Entry, string SearchText)> _entries;
    public LocalFaqIndex(IEnumerable<ServiceCenterFaqEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Only the first 5000 entries are indexed. Question, answer, category and keywords are
        // joined and normalized once here rather than on each search.
        _entries = entries.Take(5000)
            .Select(item => (item, Normalize(string.Join(' ', item.Question, item.Answer, item.CategoryId,
                string.Join(' ', item.Keywords)))))
            .ToArray();
    }

    public IReadOnlyList<ServiceCenterFaqEntry> Search(string query, int maximumResults = 50)
    {
        if (maximumResults is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(maximumResults));
        // A null query counts as empty, and only its first 200 characters are considered.
        string normalizedQuery = Normalize((query ?? "")[..Math.Min((query ?? "").Length, 200)]);
        string[] terms = normalizedQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty or punctuation-only query returns entries in their original order, unranked.
        if (terms.Length == 0) return _entries.Select(entry => entry.Entry).Take(maximumResults).ToArray();
        // An entry needs every term as an ordinal substring to score at all; ties fall back to
        // question order ignoring case.
        return _entries.Select(entry => new
        {
            entry.Entry,
            Score = terms.All(entry.SearchText.Contains)
                ? terms.Sum(term => Score(entry.Entry, entry.SearchText, term)) : 0,
        }).Where(entry => entry.Score > 0).OrderByDescending(entry => entry.Score)
            .ThenBy(entry => entry.Entry.Question, StringComparer.CurrentCultureIgnoreCase)
            .Take(maximumResults).Select(entry => entry.Entry).ToArray();
    }

    /// <summary>
    /// Callers only reach this once the term is in searchText, so the base point is always 1. A
    /// question hit adds 6 and a keyword hit adds 4, so the maximum per term is 11.
    /// </summary>
    private static int Score(ServiceCenterFaqEntry item, string searchText, string term)
    {
        int value = searchText.Contains(term, StringComparison.Ordinal) ? 1 : 0;
        if (Normalize(item.Question).Contains(term, StringComparison.Ordinal)) value += 6;
        if (item.Keywords.Any(keyword => Normalize(keyword).Contains(term, StringComparison.Ordinal))) value += 4;
        return value;
    }

    /// <summary>
    /// Lowercases letters and digits of any script, turns each run of other characters into one
    /// space, and stops at 20,000 characters.
    /// </summary>
    private static string Normalize(string value)
    {
        var builder = new System.Text.StringBuilder(Math.Min(value.Length, 20_000));
        var space = false; string text = value.Normalize(System.Text.NormalizationForm.FormKC);
        for (int index = 0; index < text.Length; index++)
        {
            char ch = text[index];
            if (builder.Length >= 20_000) break;
            if (char.IsLetterOrDigit(ch)) { builder.Append(char.ToLowerInvariant(ch)); space = false; }
            else if (!space && builder.Length > 0) { builder.Append(' '); space = true; }
        }
        return builder.ToString().Trim();
    }
}
