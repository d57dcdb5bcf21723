/*
 * Turns the text of an exported VBA .bas module into an import result. Export metadata lines are
 * removed, the module name and description are read from their Attribute lines, and the remaining
 * code must pass VbaSourcePreflight before its public Subs and Functions are listed. Any problem
 * ends the parse with an InvalidDataException instead of a partial result.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ElnoRa.Core;

public static class VbaBasImportParser
{
    /// <summary>
    /// A doubled quote inside the quoted value stands for one quote character.
    /// </summary>
    private static readonly Regex AttributeValue = new(
        "^Attribute\\s+VB_(?<name>[A-Za-z0-9_]+)\\s*=\\s*\"(?<value>(?:\"\"|[^\"])*)\"\\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static VbaBasImportResult Parse(string exportedSource, string fallbackCodeName)
    {
        if (string.IsNullOrWhiteSpace(exportedSource))
        {
            throw new InvalidDataException("The .bas file content is empty.");
        }

        var codeName = fallbackCodeName.Trim();
        var description = "";
        var decodedLines = new List<string>();
        // A leading byte-order mark is dropped and CRLF and lone CR both become LF before
        // splitting.
        var lines = exportedSource.TrimStart('\uFEFF')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();
            if (!InlineVbaRules.IsExportMetadataLine(trimmed))
            {
                decodedLines.Add(rawLine);
                continue;
            }

            var match = AttributeValue.Match(trimmed);
            if (!match.Success)
            {
                continue;
            }

            // A value of Say ""hi"" becomes Say "hi"; a later VB_Name or VB_Description line
            // overwrites an earlier one.
            var value = match.Groups["value"].Value.Replace("\"\"", "\"", StringComparison.Ordinal);
            switch (match.Groups["name"].Value.ToUpperInvariant())
            {
                case "NAME":
                    codeName = value.Trim();
                    break;
                case "DESCRIPTION":
                    description = value.Trim();
                    break;
            }
        }

        // If every line was metadata only the trailing CRLF remains, which the whitespace check
        // below rejects.
        var source = string.Join("\r\n", decodedLines).Trim() + "\r\n";
        // The fallback name is checked only when no VB_Name attribute replaced it.
        if (!InlineVbaRules.IsSimpleModuleName(codeName))
        {
            throw new InvalidDataException($"The .bas module name {codeName} is not a valid VBA identifier; please correct Attribute VB_Name or the file name.");
        }
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new InvalidDataException("The .bas file has no VBA source code after the export metadata is removed.");
        }
        if (Encoding.UTF8.GetByteCount(source) > 1_048_576)
        {
            throw new InvalidDataException("The .bas module source code must not exceed 1 MiB UTF-8.");
        }
        // No entry procedure is required here, and only the first issue is reported.
        var issue = VbaSourcePreflight.Analyze(source).FirstOrDefault();
        if (issue is not null)
        {
            throw new InvalidDataException($".bas source line {issue.LineNumber} pre-check failed: {issue.Message}");
        }

        var callables = VbaSourcePreflight.FindPublicCallableProcedures(source);
        return new VbaBasImportResult
        {
            CodeName = codeName,
            Description = description,
            SourceCode = source,
            CallableProcedures = callables
        };
    }
}
