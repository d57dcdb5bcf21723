/*
 * Decides whether a newly launched Agent may start when a status file names an earlier Agent
 * process, and ends that process when it is safe to replace. ReplaceStaleIdleAgent reads the
 * status document and checks the recorded PID against the live process: its name, its executable
 * location, the product metadata of that file and its start time. It then uses the heartbeat age
 * and the active worker count to leave the process alone, refuse, or kill it.
 * AgentStatusHealth.Inspect runs a similar heartbeat and identity check only to report a display
 * status, and its MaximumStatusAge also sets the handoff's staleness cutoff.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ElnoRa.Infrastructure;

public sealed record AgentHandoffResult(
    AgentHandoffOutcome Outcome,
    string Message)
{
    /// <summary>
    /// Only these two outcomes let the caller start; AlreadyCurrent, ExistingAgentBusy,
    /// UnsafeCandidate and ReplacementFailed all block it.
    /// </summary>
    public bool AllowsCurrentAgentStart =>
        Outcome is AgentHandoffOutcome.NoExistingAgent or AgentHandoffOutcome.ReplacedStaleAgent;
}

public static class AgentUpgradeHandoff
{
    private static readonly TimeSpan MaximumStatusAge = AgentStatusHealth.MaximumStatusAge;
    /// <summary>
    /// A status timestamp may be up to 5 seconds ahead of this machine's clock before it is treated
    /// as untrustworthy.
    /// </summary>
    private static readonly TimeSpan MaximumFutureSkew = TimeSpan.FromSeconds(5);

    public static AgentHandoffResult ReplaceStaleIdleAgent(
        ElnoRaPaths paths,
        string currentAgentExecutable)
    {
        // Resolved once so that PathEquals and IsTrustedVersionSibling compare absolute paths.
        var current = Path.GetFullPath(currentAgentExecutable);
        if (!File.Exists(paths.AgentStatusPath))
        {
            return new AgentHandoffResult(
                AgentHandoffOutcome.NoExistingAgent,
                "No running Agent was detected.");
        }

        Contracts.AgentStatusDocument status;
        try
        {
            status = AtomicJsonFile.Read<Contracts.AgentStatusDocument>(paths.AgentStatusPath);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return new AgentHandoffResult(
                AgentHandoffOutcome.UnsafeCandidate,
                "Unable to safely read the old Agent status: " + exception.Message);
        }

        // A PID of zero or less, or this process's own PID, means there is no earlier Agent to
        // hand off from.
        if (status.ProcessId <= 0 || status.ProcessId == Environment.ProcessId)
        {
            return new AgentHandoffResult(
                AgentHandoffOutcome.NoExistingAgent,
                "The Agent status contains no valid previous process.");
        }

        try
        {
            // GetProcessById throws ArgumentException when no process has that ID; the catch below
            // maps it to NoExistingAgent.
            using var process = Process.GetProcessById(status.ProcessId);
            if (process.HasExited)
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.NoExistingAgent,
                    "The old Agent has already exited.");
            }

            // The PID may have been reused by an unrelated program, so the process name must match
            // before anything else is checked.
            if (!string.Equals(process.ProcessName, "ElnoRa.Agent", StringComparison.OrdinalIgnoreCase))
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.UnsafeCandidate,
                    "The PID in the status file does not belong to ElnoRa.Agent; refusing to end that process.");
            }

            // Reading MainModule can throw Win32Exception when access is denied, which ends in
            // ReplacementFailed.
            var candidate = process.MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.UnsafeCandidate,
                    "Unable to verify the executable path of the old Agent; refusing to end that process.");
            }

            candidate = Path.GetFullPath(candidate);
            var isSameVersion = PathEquals(candidate, current);
            // The candidate must be either this very executable or the Agent inside a sibling
            // version directory under the same versions folder.
            if (!isSameVersion && !IsTrustedVersionSibling(current, candidate))
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.UnsafeCandidate,
                    "The old process is not in a trusted version directory of the same product; refusing to end that process.");
            }

            // The metadata is read from the executable file on disk, not from the running process.
            var version = FileVersionInfo.GetVersionInfo(candidate);
            if (!string.Equals(version.CompanyName, "ElnoRa", StringComparison.Ordinal) ||
                !string.Equals(version.ProductName, "ElnoRa Desktop", StringComparison.Ordinal))
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.UnsafeCandidate,
                    "The product information of the old process does not match ElnoRa Desktop; refusing to end that process.");
            }

            var processStarted = process.StartTime.ToUniversalTime().Ticks;
            // Zero ticks in the status means no start time was recorded, so the check is skipped;
            // any other mismatch points to PID reuse.
            if (status.ProcessStartTimeUtcTicks != 0 &&
                status.ProcessStartTimeUtcTicks != processStarted)
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.UnsafeCandidate,
                    "The PID creation time of the old Agent does not match; refusing to end that process.");
            }

            // For example, an UpdatedAtUtc 20 s ago gives an age of 20 s, which is stale against
            // the 15 s limit; one 8 s in the future gives -8 s, which is below -5 s and is
            // refused.
            var age = DateTimeOffset.UtcNow - status.UpdatedAtUtc;
            if (age < -MaximumFutureSkew)
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.UnsafeCandidate,
                    "The Agent status timestamp is in the future; refusing to replace it automatically.");
            }

            var isStale = age > MaximumStatusAge;
            // The same executable with a fresh heartbeat already covers this role, so nothing is
            // killed.
            if (isSameVersion && !isStale)
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.AlreadyCurrent,
                    "The current Agent version is already running with a healthy heartbeat.");
            }

            // A responsive Agent is never killed while its workers are busy; a stale one falls
            // through and is killed whatever its worker count.
            if (!isStale && status.ActiveWorkers != 0)
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.ExistingAgentBusy,
                    $"The old Agent still has {status.ActiveWorkers} active workers; it will not be replaced until the tasks finish.");
            }

            // Only the Agent process itself is ended; its child processes are left running.
            process.Kill(entireProcessTree: false);
            if (!process.WaitForExit(TimeSpan.FromSeconds(5)))
            {
                return new AgentHandoffResult(
                    AgentHandoffOutcome.ReplacementFailed,
                    "The old Agent did not exit within 5 seconds.");
            }

            return new AgentHandoffResult(
                AgentHandoffOutcome.ReplacedStaleAgent,
                isStale
                    ? $"Replaced unresponsive Agent {version.ProductVersion} (PID {status.ProcessId})."
                    : $"Safely replaced old Agent {version.ProductVersion} (PID {status.ProcessId}).");
        }
        catch (ArgumentException)
        {
            // Raised by GetProcessById when the PID no longer exists.
            return new AgentHandoffResult(AgentHandoffOutcome.NoExistingAgent, "The old Agent has already exited.");
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or System.ComponentModel.Win32Exception or
            IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new AgentHandoffResult(
                AgentHandoffOutcome.ReplacementFailed,
                "Failed to replace the old Agent: " + exception.Message);
        }
    }

    /// <summary>
    /// Expects the layout …/versions/&lt;version&gt;/app/ElnoRa.Agent.exe for both paths. For
    /// example, versions/2/app as the current path and versions/1/app as the candidate path return
    /// true when both versions folders are the same directory. The current file name and the
    /// candidate's version folder name are not checked.
    /// </summary>
    public static bool IsTrustedVersionSibling(string currentAgentExecutable, string candidateAgentExecutable)
    {
        var current = Path.GetFullPath(currentAgentExecutable);
        var candidate = Path.GetFullPath(candidateAgentExecutable);
        if (!Path.GetFileName(candidate).Equals("ElnoRa.Agent.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var currentAppDirectory = Directory.GetParent(current);
        var currentVersionDirectory = currentAppDirectory?.Parent;
        var productDirectory = currentVersionDirectory?.Parent;
        var candidateAppDirectory = Directory.GetParent(candidate);
        var candidateVersionDirectory = candidateAppDirectory?.Parent;
        if (currentAppDirectory is null || currentVersionDirectory is null || productDirectory is null ||
            candidateAppDirectory is null || candidateVersionDirectory is null ||
            !currentAppDirectory.Name.Equals("app", StringComparison.OrdinalIgnoreCase) ||
            !productDirectory.Name.Equals("versions", StringComparison.OrdinalIgnoreCase) ||
            !candidateAppDirectory.Name.Equals("app", StringComparison.OrdinalIgnoreCase) ||
            candidateVersionDirectory.Parent is null)
        {
            return false;
        }

        // Matches only when the candidate's versions folder is the current one, compared without
        // regard to case.
        return PathEquals(candidateVersionDirectory.Parent.FullName, productDirectory.FullName);
    }

    private static bool PathEquals(string first, string second)
    {
        // Trailing separators are trimmed so that "dir\" and "dir" compare equal.
        static string Normalize(string value) =>
            Path.GetFullPath(value)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Normalize(first).Equals(Normalize(second), StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record AgentStatusHealthResult(
    string DisplayStatus,
    bool IsHealthy,
    Contracts.AgentStatusDocument? Status,
    string Detail);

public static class AgentStatusHealth
{
    /// <summary>
    /// Also used by AgentUpgradeHandoff as its stale threshold, so changing it moves both checks.
    /// </summary>
    public static readonly TimeSpan MaximumStatusAge = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Returns STOPPED when there is no status file or no such process, and UNRESPONSIVE when the
    /// heartbeat is out of range, the identity does not match or reading fails. Otherwise it
    /// returns the status document's own Status string marked healthy.
    /// </summary>
    public static AgentStatusHealthResult Inspect(ElnoRaPaths paths)
    {
        if (!File.Exists(paths.AgentStatusPath))
        {
            return new AgentStatusHealthResult("STOPPED", false, null, "There is no Agent status file.");
        }

        try
        {
            var status = AtomicJsonFile.Read<Contracts.AgentStatusDocument>(paths.AgentStatusPath);
            var age = DateTimeOffset.UtcNow - status.UpdatedAtUtc;
            // This uses the same window as the handoff: older than 15 s or more than 5 s in the
            // future. Math.Max makes a future timestamp report 0 seconds.
            if (age > MaximumStatusAge || age < TimeSpan.FromSeconds(-5))
            {
                return new AgentStatusHealthResult(
                    "UNRESPONSIVE",
                    false,
                    status,
                    $"The Agent heartbeat has been stopped for {Math.Max(0, age.TotalSeconds):F0} seconds.");
            }

            // The process is looked up only once the heartbeat is fresh.
            using var process = Process.GetProcessById(status.ProcessId);
            var processStarted = process.StartTime.ToUniversalTime().Ticks;
            // Process.StartTime throws InvalidOperationException for a process that has exited,
            // which is handled by the last catch.
            var sameProcess = !process.HasExited &&
                              process.ProcessName.Equals("ElnoRa.Agent", StringComparison.OrdinalIgnoreCase) &&
                              (status.ProcessStartTimeUtcTicks == 0 || status.ProcessStartTimeUtcTicks == processStarted);
            return sameProcess
                ? new AgentStatusHealthResult(status.Status, true, status, "The Agent heartbeat and process identity are healthy.")
                : new AgentStatusHealthResult("UNRESPONSIVE", false, status, "The Agent PID or creation time does not match.");
        }
        catch (ArgumentException)
        {
            return new AgentStatusHealthResult("STOPPED", false, null, "The Agent process does not exist.");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or
            InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Status is null here even if the document was read before the failure.
            return new AgentStatusHealthResult("UNRESPONSIVE", false, null, exception.Message);
        }
    }
}
