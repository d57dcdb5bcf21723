/*
 * Defines validation outcomes and shared regex patterns. ValidationResult.From folds an issue list
 * into one decision: any issue whose Level is "blocking" (ignoring case) makes it Blocking, any
 * other non-empty list gives Warning, and an empty list gives Passed.
 */
using System.Text.RegularExpressions;

namespace ElnoRa.Core.Validation;

public enum ValidationDecision
{
    Passed,
    Warning,
    Blocking
}

public sealed class ValidationIssue
{
    public string? SkillId { get; init; }
    public string Code { get; init; } = "";
    /// <summary>
    /// Level is a free string, so From treats any value other than "blocking" as a warning.
    /// </summary>
    public string Level { get; init; } = "blocking"; // blocking | warning
    public string Message { get; init; } = "";
    public string? RepairHint { get; init; }
}

public sealed class ValidationResult
{
    public ValidationDecision Decision { get; init; }
    public IReadOnlyList<ValidationIssue> Issues { get; init; } = Array.Empty<ValidationIssue>();

    public static ValidationResult From(IReadOnlyList<ValidationIssue> issues)
    {
        if (issues.Any(i => string.Equals(i.Level, "blocking", StringComparison.OrdinalIgnoreCase)))
            return new ValidationResult { Decision = ValidationDecision.Blocking, Issues = issues };
        if (issues.Any())
            return new ValidationResult { Decision = ValidationDecision.Warning, Issues = issues };
        return new ValidationResult { Decision = ValidationDecision.Passed, Issues = issues };
    }
}

public static class ValidationHelpers
{
    public static readonly Regex SnakeCase = new(@"^[A-Za-z_\p{L}][A-Za-z0-9_.\p{L}]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an optional $ before one to three letters and an optional $ before a row from 1 to
    /// 9999999 with no leading zero, so "$B$12" matches but "A0" does not.
    /// </summary>
    public static readonly Regex A1Cell = new(@"^\$?[A-Za-z]{1,3}\$?[1-9][0-9]{0,6}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unanchored, so it finds a version of up to eight numeric parts inside longer text;
    /// VersionOnly requires the whole string.
    /// </summary>
    public static readonly Regex Version = new(@"(?<version>\d+(?:\.\d+){0,7})", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex VersionOnly = new(@"^\d+(?:\.\d+){0,7}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires three to sixteen dot-separated lowercase segments, as in "a.b.c".
    /// </summary>
    public static readonly Regex DomainId = new("^[a-z][a-z0-9]*(?:\\.[a-z][a-z0-9-]*){2,15}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex Model = new("^[A-Za-z][A-Za-z0-9_.-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex Option = new("^--?[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires two to eight dot-separated lowercase segments of at most 32 characters each.
    /// </summary>
    public static readonly Regex SkillId = new(@"^[a-z][a-z0-9-]{0,31}(?:\.[a-z][a-z0-9-]{0,31}){1,7}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
