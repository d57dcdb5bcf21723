/*
 * Allows local executable imports only in developer mode, and asks for administrator rights only
 * when a save turns that mode on.
 */
namespace ElnoRa.Core;

public static class DeveloperModePolicy
{
    public static bool CanImportLocalExecutable(AppSettings settings) => settings.DeveloperModeEnabled;

    public static bool RequiresAdministratorToSave(AppSettings current, AppSettings requested) =>
        !current.DeveloperModeEnabled && requested.DeveloperModeEnabled;
}
