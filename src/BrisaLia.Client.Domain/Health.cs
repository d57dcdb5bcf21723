/*
 * Immutable records describe an installed product, the Excel host installation and its running
 * processes, dependency checks, and ProgId, ClassId and Excel add-in registration in x86 and x64
 * views. HostEnvironment and RegistrationStatus derive summary values from the records they hold.
 */
using System.Collections.Generic;

namespace BrisaLia.Client.Domain;

public sealed record InstalledProductSummary(
    string ProductId,
    string DisplayName,
    string Version,
    string StatePath);

public sealed record HostInstallation(
    string Name,
    string ExecutablePath,
    string Version,
    string Architecture,
    bool Running,
    IReadOnlyList<int> ProcessIds);

public sealed record HostEnvironment(HostInstallation Excel)
{
    public bool AnyRunning => Excel.Running;
    /// <summary>
    /// Joins the process ids with slashes after the host name, so a host named Excel with ids 12
    /// and 34 yields "Excel:12/34". When the host is not running, the result is empty.
    /// </summary>
    public string RunningSummary => Excel.Running
        ? $"{Excel.Name}:{string.Join("/", Excel.ProcessIds)}"
        : string.Empty;
}

public sealed record DependencyStatus(
    string Id,
    string DisplayName,
    bool Required,
    bool Available,
    string Detail);

public sealed record RegistrationViewStatus(
    string View,
    bool ProgIdRegistered,
    bool ClassIdRegistered,
    bool ExcelAddinRegistered,
    string DllPath,
    bool MatchesExpected);

public sealed record RegistrationStatus(
    RegistrationViewStatus X86,
    RegistrationViewStatus X64)
{
    /// <summary>
    /// True only when both the x86 and x64 views match what is expected; a mismatch in either view
    /// makes it false.
    /// </summary>
    public bool Complete => X86.MatchesExpected && X64.MatchesExpected;
}
