/*
 * Supplies the temporary home shared by the agent tests. It wraps InfrastructureTestHome, queues
 * tasks and writes the repository state of a launched attempt. It also starts sleep processes and
 * tracks them, so Dispose can kill any that still run before the home is removed. Tests call
 * QueueTask, then StartAttempt with an identity from StartProcess, then CreateAgent, which wires
 * the real AgentService to these paths with a license source that grants nothing.
 */
using System.Diagnostics;
using ElnoRa.Agent;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;
using ElnoRa.Tests.Infrastructure;

namespace ElnoRa.Tests.Agent;

/// <summary>A temp ElnoRa home with runs placed as a previous Agent left them, and the real AgentService over it.</summary>
internal sealed class AgentTestHome : IDisposable
{
    /// <summary>
    /// Holds every process from StartProcess, killed or not, so Dispose can release each handle.
    /// </summary>
    private readonly List<Process> _processes = [];

    public InfrastructureTestHome Home { get; } = new();

    public ElnoRaRepository Repository => Home.Repository;

    public AgentService CreateAgent() =>
        new(Home.Paths, Path.Combine(Home.Root, "ElnoRa.TaskWorker"), new UnlicensedSource(), null, null, null);

    public Guid QueueTask(Func<TaskDefinition, TaskDefinition>? change = null)
    {
        // RetryCount 0 keeps a failed attempt from producing a retry, and one graceful-cancel
        // second keeps cancellation tests short.
        var task = InfrastructureTestHome.ExcelTask() with { RetryCount = 0, GracefulCancelSeconds = 1 };
        task = change?.Invoke(task) ?? task;
        Repository.SaveTask(task);
        return Repository.QueueTask(task.Id);
    }

    /// <summary>A run in Running whose attempt folder and Worker binding exist, as after a launch.</summary>
    public (TaskAttemptRecord Attempt, RuntimeContext Context) StartAttempt(Guid runId, ProcessIdentity worker, DateTimeOffset startedAtUtc)
    {
        // Queued runs start Ready, and the assertion fails fast if the run is in any other status.
        Assert.True(Repository.Transition(runId, TaskRunStatus.Ready, TaskRunStatus.Running));
        var attempt = new TaskAttemptRecord { TaskRunId = runId, AttemptNumber = 1, StartedAtUtc = startedAtUtc };
        attempt = attempt with { RuntimeDirectory = Home.Paths.RuntimeAttemptDirectory(runId, attempt.Id) };
        Repository.AddAttemptWithEvent(attempt, new TaskEventRecord { EventCode = "TASK_DISPATCHING" });
        var context = new RuntimeFolderService(Home.Paths).Create(Repository.GetSnapshot(runId), attempt.Id, 1);
        Assert.True(Repository.BindAttemptWorkerWithEvent(attempt.Id, attempt.FenceToken, worker, new TaskEventRecord { EventCode = "ENGINE_STARTED" }));
        // The record built above predates the worker binding, so the returned copy fills in the
        // PID and start ticks itself.
        return (attempt with { WorkerPid = worker.ProcessId, WorkerStartTimeUtcTicks = worker.StartTimeUtcTicks }, context);
    }

    /// <summary>A process standing in for a Worker (a plain sleep; it never connects or writes).</summary>
    public ProcessIdentity StartProcess(bool keepRunning)
    {
        var process = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        var identity = new ProcessIdentity { ProcessId = process.Id, StartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks };
        // Killing the process and waiting before returning leaves an identity whose process has
        // already exited.
        if (!keepRunning)
        {
            process.Kill();
            process.WaitForExit();
        }
        _processes.Add(process);
        return identity;
    }

    public TaskRunStatus Status(Guid runId) => Repository.GetRun(runId)!.Status;

    public static async Task<bool> WaitUntil(Func<bool> condition)
    {
        for (var tick = 0; tick < 200 && !condition(); tick++)
        {
            await Task.Delay(100);
        }
        return condition();
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
        Home.Dispose();
    }

    /// <summary>What the license source answers on a machine without a license.</summary>
    private sealed class UnlicensedSource : ILicenseDecisionSource
    {
        /// <summary>
        /// A fixed decision: unknown status, no entitlement, no features and zero concurrent tasks.
        /// </summary>
        public LicensePolicyDecision GetCurrentDecision() => new()
        {
            Status = LicenseStatus.Unknown,
            Reason = LicenseDenialReason.NoEntitlement,
            EffectiveNowUtc = DateTimeOffset.UtcNow,
            Features = new HashSet<string>(),
            MaxConcurrentTasks = 0
        };
    }
}
