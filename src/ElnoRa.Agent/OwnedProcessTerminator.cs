/*
 * Kills processes recorded for an attempt: the worker with its whole process tree, and the Office
 * process alone once ownership is verified. Before killing, each recorded PID must still carry the
 * recorded start time. The private Terminate helper returns one of three outcomes (ended, already
 * gone, failed), and the public methods map these onto a TerminationResult with a stable code.
 * TerminateOwned runs the Office step first, then the worker step, and merges the two results.
 */
using System.ComponentModel;
using System.Diagnostics;
using ElnoRa.Contracts;

namespace ElnoRa.Agent;

public sealed record TerminationResult(
    bool Succeeded,
    bool WorkerTerminated,
    bool OfficeTerminated,
    string Code,
    string Detail);

/// <summary>
/// Ends only processes whose PID and creation time still match the recorded identity, so a
/// reused PID is never killed.
/// </summary>
public sealed class OwnedProcessTerminator
{
    /// <summary>
    /// Upper bound on waiting for a killed process to exit; running past it counts as failure
    /// (null), not as success.
    /// </summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(10);

    public TerminationResult TerminateWorkerTree(ProcessIdentity worker)
    {
        var ended = Terminate(worker, entireProcessTree: true, out var detail);
        // A false result (already exited or PID reused) still counts as success with
        // WorkerTerminated false; only null maps to OF-PROCESS-001.
        return ended is null
            ? new TerminationResult(false, false, false, "OF-PROCESS-001", detail)
            : new TerminationResult(true, ended.Value, false, "SUCCESS", detail);
    }

    public TerminationResult TerminateOwnedOffice(AttemptOwnership ownership)
    {
        ArgumentNullException.ThrowIfNull(ownership);
        // All three conditions must hold before anything is killed; an unverified, preexisting or
        // missing Office returns OF-PROCESS-002 without calling Terminate.
        if (!ownership.OfficeOwnershipVerified || ownership.OfficeWasPreexisting || ownership.Office is null)
        {
            return new TerminationResult(false, false, false, "OF-PROCESS-002",
                "The Office process is not verified as owned by this attempt; no process was terminated.");
        }
        // Only the Office process itself is killed, not its descendants, unlike the worker, whose
        // whole tree is killed.
        var ended = Terminate(ownership.Office, entireProcessTree: false, out var detail);
        return ended is null
            ? new TerminationResult(false, false, false, "OF-PROCESS-001", detail)
            : new TerminationResult(true, false, ended.Value, "SUCCESS", detail);
    }

    public TerminationResult TerminateOwned(AttemptOwnership ownership)
    {
        ArgumentNullException.ThrowIfNull(ownership);
        // No recorded Office counts as success rather than OF-PROCESS-002, so an attempt with only
        // a worker can still succeed.
        var office = ownership.Office is null
            ? new TerminationResult(true, false, false, "SUCCESS", "No Office process was recorded.")
            : TerminateOwnedOffice(ownership);
        var worker = TerminateWorkerTree(ownership.Worker);
        // The Office failure code wins over the worker's. For example, Office gives OF-PROCESS-002
        // and the worker gives SUCCESS, so the merged result fails with OF-PROCESS-002 while
        // WorkerTerminated can still be true. Detail joins the worker text, then the Office text.
        return office.Succeeded && worker.Succeeded
            ? new TerminationResult(true, worker.WorkerTerminated, office.OfficeTerminated, "SUCCESS", worker.Detail + " " + office.Detail)
            : new TerminationResult(false, worker.WorkerTerminated, office.OfficeTerminated,
                office.Succeeded ? worker.Code : office.Code, worker.Detail + " " + office.Detail);
    }

    /// <returns>true when the process was ended, false when it had already exited, null on failure.</returns>
    private static bool? Terminate(ProcessIdentity identity, bool entireProcessTree, out string detail)
    {
        // A non-positive PID means nothing was recorded; this is reported as failure, not as
        // already exited.
        if (identity.ProcessId <= 0)
        {
            detail = "No process identity was recorded.";
            return null;
        }
        Process process;
        try
        {
            process = Process.GetProcessById(identity.ProcessId);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that ID, so this reads
            // as already exited rather than as failure.
            detail = $"Process {identity.ProcessId} had already exited.";
            return false;
        }
        using (process)
        {
            try
            {
                if (process.HasExited)
                {
                    detail = $"Process {identity.ProcessId} had already exited.";
                    return false;
                }
                // Start times are compared as UTC ticks with the recorded value. Any difference
                // means the PID was reused; returning false leaves that process running while the
                // caller still reports success.
                if (process.StartTime.ToUniversalTime().Ticks != identity.StartTimeUtcTicks)
                {
                    detail = $"PID {identity.ProcessId} now belongs to another process; it was not terminated.";
                    return false;
                }
                process.Kill(entireProcessTree);
                if (!process.WaitForExit(ExitWait))
                {
                    detail = $"Process {identity.ProcessId} did not exit after termination.";
                    return null;
                }
                detail = $"Process {identity.ProcessId} was terminated.";
                return true;
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException or AggregateException)
            {
                // Only the four filtered exception types become null; any other exception reaches
                // the caller.
                detail = $"Process {identity.ProcessId} could not be terminated: {exception.Message}";
                return null;
            }
        }
    }
}
