/*
 * Immutable positional records hold activation, validation and event-upload outcomes, and they
 * compare by value.
 */
using System;

namespace ElnoRa.Licensing.Windows;

public sealed record ActivationResult(
    string Status,
    string LicenseJws,
    string ValidationAssertionJws,
    DateTimeOffset ServerTimeUtc);

public sealed record LicenseValidationResult(
    string Status,
    DateTimeOffset ServerTimeUtc,
    DateTimeOffset NextValidationAtUtc);

/// <summary>
/// Three separate int counts with no range or sum checked here.
/// </summary>
public sealed record SecurityEventUploadResult(
    int Accepted,
    int Duplicate,
    int Rejected);
