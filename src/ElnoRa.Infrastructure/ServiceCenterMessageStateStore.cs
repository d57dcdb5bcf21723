/*
 * Stores which messages have been read and which dismissed, together with a feed content version,
 * as a JSON file. Load returns a new default state when the file is missing, unreadable or
 * malformed, or fails IsValid. Otherwise it trims both ID lists against the optional validIds.
 * Save runs Normalize before IsValid, then calls EnsureServiceCenterCreated and writes atomically.
 * The read and dismissed lists are filtered independently, so the same ID may appear in both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed class ServiceCenterMessageStateStore
{
    /// <summary>
    /// The cap applies to each list on its own, so up to 2,000 IDs can be stored in total.
    /// </summary>
    private const int MaximumTrackedIds = 1_000;
    private readonly ElnoRaPaths _paths;

    public ServiceCenterMessageStateStore(ElnoRaPaths paths)
    {
        _paths = paths;
    }

    public ServiceCenterMessageState Load(
        IEnumerable<string>? validIds = null)
    {
        try
        {
            if (!File.Exists(_paths.ServiceCenterMessageStatePath))
            {
                return new ServiceCenterMessageState();
            }

            var state = AtomicJsonFile.Read<ServiceCenterMessageState>(
                _paths.ServiceCenterMessageStatePath);
            // The strict check runs first: one list over the cap or one bad ID discards the whole
            // file instead of trimming it.
            return IsValid(state)
                ? Normalize(state, validIds)
                : new ServiceCenterMessageState();
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException
            or InvalidDataException)
        {
            // Exception types other than the four listed propagate to the caller.
            return new ServiceCenterMessageState();
        }
    }

    public void Save(
        ServiceCenterMessageState state,
        IEnumerable<string>? validIds = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // After Normalize, only a SchemaVersion other than 1 can still fail IsValid, so that is
        // the only case that reaches the throw.
        var normalized = Normalize(state, validIds);
        if (!IsValid(normalized))
        {
            throw new InvalidDataException(
                "The Service Center message state is invalid.");
        }

        _paths.EnsureServiceCenterCreated();
        AtomicJsonFile.Write(_paths.ServiceCenterMessageStatePath, normalized);
    }

    private static ServiceCenterMessageState Normalize(
        ServiceCenterMessageState state,
        IEnumerable<string>? validIds)
    {
        // Only the first 2,000 entries of validIds count. A null validIds keeps every safe ID,
        // while an empty sequence clears both lists.
        var valid = validIds?.Take(2_000).ToHashSet(StringComparer.Ordinal);
        // Distinct keeps each ID's first occurrence, and TakeLast then keeps the newest tail. For
        // example, ["a-1","a-1","b-2"] becomes ["a-1","b-2"].
        var read = state.ReadIds
            .Where(IsSafeId)
            .Where(id => valid is null || valid.Contains(id))
            .Distinct(StringComparer.Ordinal)
            .TakeLast(MaximumTrackedIds)
            .ToArray();
        var dismissed = state.DismissedIds
            .Where(IsSafeId)
            .Where(id => valid is null || valid.Contains(id))
            .Distinct(StringComparer.Ordinal)
            .TakeLast(MaximumTrackedIds)
            .ToArray();
        return state with
        {
            FeedContentVersion = IsContentVersion(state.FeedContentVersion)
                ? state.FeedContentVersion
                : "",
            ReadIds = read,
            DismissedIds = dismissed
        };
    }

    private static bool IsValid(ServiceCenterMessageState state) =>
        state.SchemaVersion == 1 &&
        IsContentVersion(state.FeedContentVersion) &&
        state.ReadIds.Count <= MaximumTrackedIds &&
        state.DismissedIds.Count <= MaximumTrackedIds &&
        state.ReadIds.All(IsSafeId) &&
        state.DismissedIds.All(IsSafeId);

    /// <summary>
    /// Accepts either an empty string or exactly 14 ASCII digits.
    /// </summary>
    private static bool IsContentVersion(string value) =>
        value.Length == 0 || (value.Length == 14 && value.All(char.IsAsciiDigit));

    /// <summary>
    /// Accepts 3 to 128 characters, each an ASCII letter or digit, hyphen, dot or underscore.
    /// </summary>
    private static bool IsSafeId(string value) =>
        value.Length is >= 3 and <= 128 &&
        value.All(character =>
            char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_');
}
