/*
 * Records that carry a launcher preflight check: its inputs and its outcome. A run has succeeded
 * when it has no fatal code, and any warnings can be shown as one bulleted message.
 */
namespace ElnoRa.Desktop;

using ElnoRa.Infrastructure;


using Microsoft.Win32;


using System.Security.AccessControl;

using System.Security.Principal;


using System.Windows;

public sealed record LauncherPreflightResult(string? FatalCode, string? FatalMessage, IReadOnlyList<string> Warnings) {
    public bool Succeeded => FatalCode is null;

    /// <summary>
    /// An empty string means there is nothing to show. Otherwise a heading line is followed by one
    /// "- " line per warning.
    /// </summary>
    public string WarningMessage =>
        Warnings.Count == 0
            ? ""
            : "ElnoRa found the following environment issues. You may continue, but repair them as soon as possible:"
              + Environment.NewLine + string.Join(Environment.NewLine, Warnings.Select(item => "- " + item));
}

/// <summary>
/// ReadRegistration is optional and defaults to null.
/// </summary>
public sealed record LauncherPreflightRequest(
    ElnoRaPaths Paths,
    string ApplicationDirectory,
    bool IntegrityManagedLayout,
    Func<RegistryView, LauncherRegistrationSnapshot>? ReadRegistration = null);
