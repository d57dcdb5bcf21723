/*
 * Loads and saves the license reminder state as a JSON file. Load returns a new default state
 * whenever the file is absent, unreadable or malformed, or is rejected by IsValid. Unlike Load,
 * Save throws InvalidDataException for an invalid state instead of replacing it. It normalizes
 * only after that check, then calls EnsureServiceCenterCreated and writes atomically.
 */
using System;
using System.IO;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ServiceCenterReminderStateStore
{
    private readonly ElnoRaPaths _paths;

    public ServiceCenterReminderStateStore(ElnoRaPaths paths)
    {
        _paths = paths;
    }

    public LicenseReminderState Load()
    {
        try
        {
            if (!File.Exists(_paths.ServiceCenterReminderStatePath))
            {
                return new LicenseReminderState();
            }

            var state = AtomicJsonFile.Read<LicenseReminderState>(_paths.ServiceCenterReminderStatePath);
            return IsValid(state) ? Normalize(state) : new LicenseReminderState();
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException
            or InvalidDataException)
        {
            // Only these four exception types are absorbed; others propagate.
            return new LicenseReminderState();
        }
    }

    public void Save(LicenseReminderState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!IsValid(state))
        {
            throw new InvalidDataException("The license reminder state is invalid.");
        }

        _paths.EnsureServiceCenterCreated();
        AtomicJsonFile.Write(_paths.ServiceCenterReminderStatePath, Normalize(state));
    }
}
