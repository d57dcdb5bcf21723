/*
 * Defines the size limits and text checks for inline and module-library VBA source, plus records
 * that describe callable procedures and an imported .bas module. InlineVbaRules treats a physical
 * line as the text between line feeds, ignores a trailing carriage return, and measures size in
 * UTF-8 bytes. Its hash uses the same UTF-8 encoding.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace ElnoRa.Core;

public sealed record VbaSourcePreflightIssue(int LineNumber,string Message);
public static class InlineVbaRules
{
    /// <summary>
    /// The byte limits are 1 MiB per source and 4 MiB combined.
    /// </summary>
    public const int MaxUtf8Bytes=1_048_576,MaxCombinedUtf8Bytes=4_194_304,MaxPhysicalLineCharacters=1023,MaxModulesPerTask=32;
    /// <summary>
    /// Unlike the WpsJs entry pattern, dots are not allowed, so Module1.Main is rejected.
    /// </summary>
    public static bool IsSimpleProcedureName(string? value)=>!string.IsNullOrWhiteSpace(value)&&Regex.IsMatch(value,@"^[A-Za-z_\p{L}][A-Za-z0-9_\p{L}]*$",RegexOptions.CultureInvariant);
    public static bool IsSimpleModuleName(string? value)=>IsSimpleProcedureName(value);
    /// <summary>
    /// Returns uppercase hexadecimal, 64 characters for a SHA-256 digest.
    /// </summary>
    public static string Sha256(string source)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    /// <summary>
    /// Splitting on both CR and LF with empty entries removed handles CRLF, LF and CR line endings
    /// alike.
    /// </summary>
    public static bool ContainsExportMetadata(string source)=>source.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries).Any(IsExportMetadataLine);
    /// <summary>
    /// After trimming, matches lines such as Attribute VB_Name = "Module1" or Attribute
    /// Foo.VB_UserMemId = 0, in any letter case.
    /// </summary>
    public static bool IsExportMetadataLine(string line)=>Regex.IsMatch(line.Trim(),@"^Attribute\s+(?:[A-Za-z_\p{L}][A-Za-z0-9_\p{L}]*\.)?VB_[A-Za-z0-9_]+\s*=",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// Counts line feeds plus one, so "a\nb" gives 2 and a trailing newline adds an empty last
    /// line. Null or empty gives 0.
    /// </summary>
    public static int CountPhysicalLines(string source)=>string.IsNullOrEmpty(source)?0:source.Count(character=>character=='\n')+1;
    /// <summary>
    /// TrimEnd('\r') stops a CRLF ending from adding one character to each line's length.
    /// </summary>
    public static int LongestPhysicalLine(string source)=>source.Split('\n').Select(line=>line.TrimEnd('\r').Length).DefaultIfEmpty().Max();
}
public sealed record VbaCallableProcedure
{
    public string Name { get; init; }="";
    public VbaCallableProcedureKind Kind { get; init; }
    public int LineNumber { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayLabel=>$"{Name} ({Kind})";
}
public sealed record VbaBasImportResult
{
    public string CodeName { get; init; }="";
    public string Description { get; init; }="";
    public string SourceCode { get; init; }="";
    public IReadOnlyList<VbaCallableProcedure> CallableProcedures { get; init; }=Array.Empty<VbaCallableProcedure>();
}
