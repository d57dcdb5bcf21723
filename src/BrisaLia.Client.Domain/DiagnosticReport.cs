/*
 * Positional record holding one diagnostic snapshot: client and Windows identity, host and
 * dependency state, registration and installation health, and collected problem strings.
 */
namespace BrisaLia.Client.Domain;

public sealed record DiagnosticReport(
    int SchemaVersion,
    DateTimeOffset GeneratedAt,
    string ClientVersion,
    string ProductId,
    string WindowsVersion,
    string OsArchitecture,
    string UserName,
    bool InstallDirectoryWritable,
    HostEnvironment Hosts,
    IReadOnlyList<DependencyStatus> Dependencies,
    RegistrationStatus Registration,
    InstallationHealth InstallationHealth,
    string? InstalledVersion,
    IReadOnlyList<string> Problems,
    string LogDirectory);
