/*
 * Fixes the client's integrity protocol and security epoch, and compares strict three-part release
 * versions against signed minimums.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Licensing;

public static class SecurityProtocol
{
    public const int CurrentIntegrityProtocol = 2;
    public const int CurrentSecurityEpoch = 1;

    /// <summary>
    /// Reads the assembly version cut to major.minor.build, or uses "0.0.0" when there is none.
    /// </summary>
    public static string CurrentClientVersion =>
        typeof(SecurityProtocol).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static bool IsValidReleaseVersion(string value) =>
        TryParse(value, out _);

    public static bool IsVersionAtLeast(string current, string minimum) =>
        TryParse(current, out var currentVersion)
        && TryParse(minimum, out var minimumVersion)
        && currentVersion.CompareTo(minimumVersion) >= 0;

    static bool TryParse(string value, out Version version)
    {
        version = null!;
        if (string.IsNullOrWhiteSpace(value)
            || value.Any(character => !char.IsDigit(character) && character != '.')
            || value.Count(character => character == '.') != 2
            || !Version.TryParse(value, out var parsed)
            || parsed.Major < 0
            || parsed.Minor < 0
            || parsed.Build < 0)
        {
            return false;
        }
        version = parsed;
        return true;
    }
}
