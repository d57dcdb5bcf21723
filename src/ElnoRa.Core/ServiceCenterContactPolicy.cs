/*
 * Checks contact e-mail addresses against a conservative, ASCII-only syntax. IsValidEmail screens
 * the overall length and the single '@', then passes the local part and the domain to separate
 * checkers. IsValidOptionalEmail also accepts a null or empty value. The two records carry Service
 * Center links and announcements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ElnoRa.Core;

public static class ServiceCenterContactPolicy
{
    private const string AllowedLocalSpecialCharacters = "!#$%&'*+/=?^_`{|}~-";

    public static bool IsValidOptionalEmail(string? value) =>
        string.IsNullOrEmpty(value) || IsValidEmail(value);

    public static bool IsValidEmail(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Rejects lengths outside 3 to 254, leading or trailing whitespace, and any non-ASCII
        // character, so the later checks can assume plain ASCII.
        if (value.Length is < 3 or > 254 ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(character => character > 127))
        {
            return false;
        }

        var at = value.IndexOf('@');
        // The index is -1 when there is no '@', and the range 1 to 64 also caps the local part at
        // 64 characters. A second '@', or one in the last position, fails.
        if (at is < 1 or > 64 || at != value.LastIndexOf('@') || at == value.Length - 1)
        {
            return false;
        }

        var local = value.AsSpan(0, at);
        var domain = value.AsSpan(at + 1);
        return IsValidLocalPart(local) && domain.Length <= 253 && IsValidDomain(domain);
    }

    private static bool IsValidLocalPart(ReadOnlySpan<char> local)
    {
        if (local[0] == '.' || local[^1] == '.')
        {
            return false;
        }

        var lastWasDot = false;
        foreach (var character in local)
        {
            if (character == '.')
            {
                if (lastWasDot)
                {
                    return false;
                }

                lastWasDot = true;
                continue;
            }

            lastWasDot = false;
            if (!char.IsAsciiLetterOrDigit(character) &&
                !AllowedLocalSpecialCharacters.Contains(character, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsValidDomain(ReadOnlySpan<char> domain)
    {
        var start = 0;
        var labels = 0;
        // The loop runs one step past the end, so the final label is checked when index equals
        // Length. A trailing dot leaves an empty last label and fails.
        for (var index = 0; index <= domain.Length; index++)
        {
            if (index < domain.Length && domain[index] != '.')
            {
                continue;
            }

            var label = domain[start..index];
            if (label.Length is < 1 or > 63 || !char.IsAsciiLetterOrDigit(label[0]) ||
                !char.IsAsciiLetterOrDigit(label[^1]))
            {
                return false;
            }

            foreach (var character in label)
            {
                if (!char.IsAsciiLetterOrDigit(character) && character != '-')
                {
                    return false;
                }
            }

            labels++;
            start = index + 1;
        }

        return labels >= 2;
    }
}

public sealed record ServiceCenterLink(string Label, Uri Url);

public sealed record ServiceCenterAnnouncement(
    string Id,
    string Severity,
    string Title,
    string Summary,
    string Body,
    DateTimeOffset PublishedAtUtc,
    IReadOnlyList<ServiceCenterLink> Links);
