/*
 * Scans VBA module text line by line, without running it, to list callable procedures and to
 * report structural problems. Both passes normalise line endings, strip apostrophe comments and
 * match each trimmed statement against the declaration pattern, whose groups are access (1),
 * Static (2), kind (3) and name (4). Analyze keeps a stack of open procedures to pair each
 * declaration with its End line and, when given an entry name, checks that the procedure is public
 * and not a Property.
 */
using System.Text.RegularExpressions;

namespace ElnoRa.Core;

public static class VbaSourcePreflight
{
    /// <summary>
    /// An empty access group means no access keyword was written; Property Get, Let and Set all
    /// land in the kind group.
    /// </summary>
    private static readonly Regex ProcedureDeclaration = new(
        "^(?:(Public|Private|Friend)\\s+)?(?:(Static)\\s+)?(Sub|Function|Property\\s+(?:Get|Let|Set))\\s+([A-Za-z_\\p{L}][A-Za-z0-9_\\p{L}]*)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ProcedureEnd = new(
        "^End\\s+(Sub|Function|Property)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts Resume Next, GoTo 0, GoTo -1, a line number without leading zero, or a label, with
    /// nothing after it.
    /// </summary>
    private static readonly Regex ValidOnError = new(
        "^On\\s+Error\\s+(?:Resume\\s+Next|GoTo\\s+(?:0|-1|[1-9][0-9]*|[A-Za-z_\\p{L}][A-Za-z0-9_\\p{L}]*))\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static IReadOnlyList<VbaCallableProcedure> FindPublicCallableProcedures(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return [];
        }

        var lines = NormalizeLines(source);
        var items = new List<VbaCallableProcedure>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < lines.Length; index++)
        {
            var statement = StripComment(lines[index]).Trim();
            var declaration = ProcedureDeclaration.Match(statement);
            if (!declaration.Success)
            {
                continue;
            }

            var access = declaration.Groups[1].Value;
            var kind = declaration.Groups[3].Value;
            var name = declaration.Groups[4].Value;
            var isPropertyMember = kind.StartsWith("Property", StringComparison.OrdinalIgnoreCase);
            // A declaration with no access keyword is listed; Property members and a name already
            // seen, ignoring case, are skipped, so the first declaration wins.
            if (access.Equals("Private", StringComparison.OrdinalIgnoreCase)
                || access.Equals("Friend", StringComparison.OrdinalIgnoreCase)
                || isPropertyMember
                || !names.Add(name))
            {
                continue;
            }

            items.Add(new VbaCallableProcedure
            {
                Name = name,
                Kind = kind.Equals("Function", StringComparison.OrdinalIgnoreCase)
                    ? VbaCallableProcedureKind.Function
                    : VbaCallableProcedureKind.Sub,
                LineNumber = index + 1
            });
        }
        return items;
    }

    public static IReadOnlyList<VbaSourcePreflightIssue> Analyze(
        string source,
        string? requiredPublicEntry = null)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return
            [
                new VbaSourcePreflightIssue(1, "The source code must not be empty.")
            ];
        }

        var issues = new List<VbaSourcePreflightIssue>();
        var procedures = new Stack<(string Kind, int LineNumber)>();
        // With no entry name the entry check counts as passed from the start.
        var publicEntryFound = string.IsNullOrWhiteSpace(requiredPublicEntry);
        var lines = NormalizeLines(source);
        for (var index = 0; index < lines.Length; index++)
        {
            var lineNumber = index + 1;
            var statement = StripComment(lines[index]).Trim();
            if (statement.Length == 0)
            {
                continue;
            }

            // Only statements beginning On Error are checked, so "On Error Resume" without Next is
            // reported.
            if (Regex.IsMatch(
                    statement,
                    "^On\\s+Error\\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                && !ValidOnError.IsMatch(statement))
            {
                issues.Add(new VbaSourcePreflightIssue(
                    lineNumber,
                    "The On Error statement is invalid; please use On Error Resume Next, On Error GoTo 0, On Error GoTo line number or label."));
            }

            var declaration = ProcedureDeclaration.Match(statement);
            if (declaration.Success)
            {
                // All Property variants become "Property", so End Property closes a Get, Let or
                // Set alike.
                var kind = declaration.Groups[3].Value.StartsWith("Property", StringComparison.OrdinalIgnoreCase)
                    ? "Property"
                    : declaration.Groups[3].Value;
                procedures.Push((kind, lineNumber));
                var name = declaration.Groups[4].Value;
                if (!string.IsNullOrWhiteSpace(requiredPublicEntry)
                    && name.Equals(requiredPublicEntry, StringComparison.OrdinalIgnoreCase))
                {
                    var access = declaration.Groups[1].Value;
                    // A Private or Friend entry adds this issue and leaves publicEntryFound false,
                    // so the not-found issue is also added at the end.
                    if (access.Equals("Private", StringComparison.OrdinalIgnoreCase)
                        || access.Equals("Friend", StringComparison.OrdinalIgnoreCase))
                    {
                        issues.Add(new VbaSourcePreflightIssue(
                            lineNumber,
                            $"The entry procedure {requiredPublicEntry} must be a public Sub or Function."));
                    }
                    else if (kind.Equals("Property", StringComparison.OrdinalIgnoreCase))
                    {
                        issues.Add(new VbaSourcePreflightIssue(
                            lineNumber,
                            $"The entry procedure {requiredPublicEntry} must be a Sub or Function, not a Property."));
                    }
                    else
                    {
                        publicEntryFound = true;
                    }
                }
                // A declaration line is never also tested as an End line.
                continue;
            }

            var end = ProcedureEnd.Match(statement);
            if (!end.Success)
            {
                continue;
            }

            var expected = end.Groups[1].Value;
            if (procedures.Count == 0)
            {
                issues.Add(new VbaSourcePreflightIssue(lineNumber, $"Found an End {expected} without a matching declaration."));
                continue;
            }

            // The open procedure is popped whether or not the kinds agree.
            var actual = procedures.Pop();
            if (!actual.Kind.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new VbaSourcePreflightIssue(
                    lineNumber,
                    $"The procedure starts at line {actual.LineNumber} with {actual.Kind}, but ends with End {expected}."));
            }
        }

        // A stack enumerates newest first, so Reverse reports unclosed procedures in declaration
        // order.
        foreach (var unfinished in procedures.Reverse())
        {
            issues.Add(new VbaSourcePreflightIssue(
                unfinished.LineNumber,
                $"The {unfinished.Kind} procedure is missing a matching End {unfinished.Kind}."));
        }

        if (!publicEntryFound)
        {
            issues.Add(new VbaSourcePreflightIssue(1, $"No publicly callable entry procedure {requiredPublicEntry} was found."));
        }

        return issues;
    }

    private static string[] NormalizeLines(string source)
    {
        return source.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
    }

    private static string StripComment(string line)
    {
        var inString = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (character == '"')
            {
                // Inside a string a doubled quote is an escaped quote and is skipped as a pair, so
                // it does not end the string.
                if (inString && index + 1 < line.Length && line[index + 1] == '"')
                {
                    index++;
                }
                else
                {
                    inString = !inString;
                }
                continue;
            }
            // In x = "a""'b" ' note, the quoted apostrophe is kept and only ' note is cut.
            if (character == '\'' && !inString)
            {
                return line[..index];
            }
        }
        return line;
    }
}
