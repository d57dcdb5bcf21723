/*
 * Keeps the set of message IDs already notified, plus a feed content version, as a JSON file, and
 * filters bad data both when reading and when writing. Load returns a fresh default state if the
 * file is absent, unreadable or malformed, or if it fails IsValid. A file that passes is trimmed
 * against the optional validIds list. Save does the reverse order: it normalizes first, then
 * validates, calls EnsureServiceCenterCreated and writes atomically. Both paths share Normalize,
 * IsValid, the ID and version predicates, and the 1,000-entry cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed class ServiceCenterMessageNotificationStateStore
{
    /// <summary>
    /// IsValid rejects any list longer than this, while Normalize trims a list down to it by
    /// keeping the last entries.
    /// </summary>
    private const int MaximumTrackedIds = 1_000;
    private readonly ElnoRaPaths _paths;

    public ServiceCenterMessageNotificationStateStore(ElnoRaPaths paths)
    {
        _paths = paths;
    }

    public ServiceCenterMessageNotificationState Load(
        IEnumerable<string>? validIds = null)
    {
        try
        {
            if (!File.Exists(_paths.ServiceCenterMessageNotificationStatePath))
            {
                return new ServiceCenterMessageNotificationState();
            }

            var state = AtomicJsonFile.Read<ServiceCenterMessageNotificationState>(
                _paths.ServiceCenterMessageNotificationStatePath);
            // Validation comes before normalization here, so a stored file with 1,001 IDs or one
            // malformed ID is discarded whole rather than trimmed.
            return IsValid(state)
                ? Normalize(state, validIds)
                : new ServiceCenterMessageNotificationState();
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException
            or InvalidDataException)
        {
            // Only these four exception types fall back to a default state; any other exception
            // reaches the caller.
            return new ServiceCenterMessageNotificationState();
        }
    }

    public void Save(
        ServiceCenterMessageNotificationState state,
        IEnumerable<string>? validIds = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Because Normalize has already repaired the version and filtered and capped the IDs, a
        // SchemaVersion other than 1 is the only thing that can make the check below throw.
        var normalized = Normalize(state, validIds);
        if (!IsValid(normalized))
        {
            throw new InvalidDataException(
                "The Service Center message notification state is invalid.");
        }

        _paths.EnsureServiceCenterCreated();
        AtomicJsonFile.Write(
            _paths.ServiceCenterMessageNotificationStatePath,
            normalized);
    }

    private static ServiceCenterMessageNotificationState Normalize(
        ServiceCenterMessageNotificationState state,
        IEnumerable<string>? validIds)
    {
        // Only the first 2,000 entries of validIds are consulted, so IDs listed after that are
        // dropped from the state. A null validIds disables the membership filter, while an empty
        // sequence removes every ID.
        var valid = validIds?.Take(2_000).ToHashSet(StringComparer.Ordinal);
        // Filtering and de-duplication run before TakeLast, and Distinct keeps each ID's first
        // occurrence. For example, 1,200 distinct safe IDs come out as entries 201 to 1,200. An
        // unacceptable FeedContentVersion is replaced with an empty string.
        return state with
        {
            FeedContentVersion = IsContentVersion(state.FeedContentVersion)
                ? state.FeedContentVersion
                : "",
            NotifiedIds = state.NotifiedIds
                .Where(IsSafeId)
                .Where(id => valid is null || valid.Contains(id))
                .Distinct(StringComparer.Ordinal)
                .TakeLast(MaximumTrackedIds)
                .ToArray()
        };
    }

    private static bool IsValid(ServiceCenterMessageNotificationState state) =>
        state.SchemaVersion == 1 &&
        IsContentVersion(state.FeedContentVersion) &&
        state.NotifiedIds.Count <= MaximumTrackedIds &&
        state.NotifiedIds.All(IsSafeId);

    /// <summary>
    /// Accepts either an empty string or exactly 14 ASCII digits; a 13-digit value or one
    /// containing a letter fails.
    /// </summary>
    private static bool IsContentVersion(string value) =>
        value.Length == 0 || (value.Length == 14 && value.All(char.IsAsciiDigit));

    /// <summary>
    /// IDs must be 3 to 128 characters long, using only ASCII letters, digits, '-', '.' or '_'. For
    /// example, "ab" fails on length and "a b c" fails on its spaces.
    /// </summary>
    private static bool IsSafeId(string value) =>
        value.Length is >= 3 and <= 128 &&
        value.All(character =>
            char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_');
}
