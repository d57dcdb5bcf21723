/*
 * Reports whether Microsoft Excel is installed and running. Candidate executable paths come first
 * from registry App Paths entries, then from fixed Office folders. The highest-versioned existing
 * candidate supplies the path, version and PE machine type. Running Excel processes are found by
 * name.
 */
using System.Diagnostics;
using Microsoft.Win32;
using BrisaLia.Client.Application;
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Infrastructure.Windows;

public sealed class WindowsHostEnvironmentProbe : IHostEnvironmentProbe
{
    public HostEnvironment Inspect()
    {
        var excel = InspectHost(
            "Microsoft Excel",
            "EXCEL",
            "excel.exe",
            FindExcelCandidates());
        return new HostEnvironment(excel);
    }

    private static HostInstallation InspectHost(
        string displayName,
        string processName,
        string executableName,
        IEnumerable<string> candidates)
    {
        var processes = Process.GetProcessesByName(processName);
        // Process ids are copied and sorted before each Process object is disposed. Running is
        // then derived from whether any id was found.
        int[] processIds = processes.Select(static process => process.Id).Order().ToArray();
        foreach (var process in processes)
        {
            process.Dispose();
        }

        // Duplicate paths, for example one App Paths value found in several registry views, are
        // reduced case-insensitively. FileVersion values are compared as plain strings, not as
        // version numbers. Because the sort is stable, App Paths entries win ties against the
        // fixed folder guesses.
        string? executablePath = candidates
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(static path => FileVersionInfo.GetVersionInfo(path).FileVersion)
            .FirstOrDefault();
        string? version = executablePath is null
            ? null
            : FileVersionInfo.GetVersionInfo(executablePath).FileVersion;
        string? architecture = executablePath is null
            ? null
            : PortableExecutableArchitecture.Read(executablePath);

        return new HostInstallation(displayName, executablePath, version, architecture,
            processIds.Length > 0, processIds);
    }

    private static IEnumerable<string> FindExcelCandidates()
    {
        foreach (var candidate in ReadAppPaths("excel.exe"))
        {
            yield return candidate;
        }

        // GetFolderPath returns an empty string for a folder that is unavailable, so such roots
        // are skipped below.
        string[] programRoots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        ];
        string[] relative =
        [
            @"Microsoft Office\root\Office16\EXCEL.EXE",
            @"Microsoft Office\Office16\EXCEL.EXE",
            @"Microsoft Office\Office15\EXCEL.EXE",
            @"Microsoft Office\Office14\EXCEL.EXE"
        ];
        foreach (var root in programRoots.Where(static item => !string.IsNullOrWhiteSpace(item)))
        {
            foreach (var suffix in relative)
            {
                yield return Path.Combine(root, suffix);
            }
        }
    }

    private static IEnumerable<string> ReadAppPaths(string executableName)
    {
        string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" +
                         executableName;
        // Checks the current-user and local-machine hives, each in both the 32-bit and 64-bit
        // registry views, for four lookups in total. A missing key makes OpenSubKey return null,
        // and that lookup is skipped.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var registryView in new[] { RegistryView.Registry32,
                                                 RegistryView.Registry64 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, registryView);
                using var key = baseKey.OpenSubKey(keyPath);
                if (key?.GetValue(null) is string value &&
                    !string.IsNullOrWhiteSpace(value))
                {
                    // The key's default value may be quoted or contain environment variables.
                    // Outer quotes are trimmed and variables are expanded, so the result can be
                    // tested with File.Exists.
                    yield return Environment.ExpandEnvironmentVariables(
                        value.Trim('"'));
                }
            }
        }
    }
}
