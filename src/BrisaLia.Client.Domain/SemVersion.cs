using System.Globalization;
using System.Text.RegularExpressions;

namespace BrisaLia.Client.Domain;

/// <summary>Semantic version (MAJOR.MINOR.PATCH[-pre][+build]) ordered by SemVer 2.0 precedence.</summary>
public sealed partial class SemVersion : IComparable<SemVersion>, IEquatable<SemVersion>
{
    private SemVersion(string text, int major, int minor, int patch, string[] prerelease)
    {
        Text = text;
        Major = major;
        Minor = minor;
        Patch = patch;
        Prerelease = prerelease;
    }

    /// <summary>
    /// This keeps the input exactly as given, build metadata included, for ToString. Comparison and
    /// equality ignore build metadata.
    /// </summary>
    private string Text { get; }
    private int Major { get; }
    private int Minor { get; }
    private int Patch { get; }
    private IReadOnlyList<string> Prerelease { get; }

    /// <exception cref="ArgumentException">The value is not a semantic version.</exception>
    public static SemVersion Parse(string value)
    {
        if (value is null || Pattern().Match(value) is not { Success: true } match)
            throw new ArgumentException("Invalid semantic version: " + value, nameof(value));
        // Group 4 is the prerelease part without its hyphen. When there is none the array is
        // empty.
        var prerelease = match.Groups[4].Success ? match.Groups[4].Value.Split('.') : [];
        // The regex accepts digit runs of any length, so a part above int.MaxValue fails in Number
        // with the same ArgumentException.
        return new SemVersion(value, Number(match.Groups[1].Value, value), Number(match.Groups[2].Value, value),
            Number(match.Groups[3].Value, value), prerelease);
    }

    public int CompareTo(SemVersion? other)
    {
        if (other is null) return 1;
        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;
        // A release outranks its own prerelease, so 1.0.0 > 1.0.0-rc.1. When neither side has a
        // prerelease, this returns 0.
        if (Prerelease.Count == 0 || other.Prerelease.Count == 0) return other.Prerelease.Count.CompareTo(Prerelease.Count);
        for (var i = 0; i < Math.Min(Prerelease.Count, other.Prerelease.Count); i++)
        {
            result = CompareIdentifier(Prerelease[i], other.Prerelease[i]);
            if (result != 0) return result;
        }
        // When all shared identifiers are equal, the longer list wins: 1.0.0-alpha <
        // 1.0.0-alpha.1.
        return Prerelease.Count.CompareTo(other.Prerelease.Count);
    }

    public bool Equals(SemVersion? other) => CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is SemVersion other && Equals(other);
    /// <summary>
    /// The hash leaves out build metadata to match Equals, so 1.0.0+a and 1.0.0+b hash and compare
    /// equal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, string.Join('.', Prerelease));
    public override string ToString() => Text;

    public static bool operator ==(SemVersion? left, SemVersion? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(SemVersion? left, SemVersion? right) => !(left == right);
    public static bool operator <(SemVersion left, SemVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(SemVersion left, SemVersion right) => left.CompareTo(right) > 0;

    private static int CompareIdentifier(string left, string right)
    {
        var leftNumeric = left.All(char.IsAsciiDigit);
        var rightNumeric = right.All(char.IsAsciiDigit);
        if (leftNumeric && rightNumeric)
            return left.Length != right.Length ? left.Length.CompareTo(right.Length) : string.CompareOrdinal(left, right);
        // A numeric identifier always ranks below an alphanumeric one: 1.0.0-1 < 1.0.0-alpha.
        if (leftNumeric != rightNumeric) return leftNumeric ? -1 : 1;
        return string.CompareOrdinal(left, right);
    }

    private static int Number(string digits, string value)
        => int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new ArgumentException("Invalid semantic version: " + value, nameof(value));

    /// <summary>
    /// Leading zeros are rejected in MAJOR, MINOR and PATCH. Groups 1 to 4 feed Parse, and build
    /// metadata is matched but not captured.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}
