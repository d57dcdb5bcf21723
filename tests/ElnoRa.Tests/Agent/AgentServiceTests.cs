/*
 * Exercises the real AgentService over a temporary home built by AgentTestHome. Each test places
 * runs and attempts in the repository as an earlier agent would have left them. It then drives an
 * agent, whose license source grants nothing, through RunOneCycleAsync, RecoverAsync or its
 * supervision step. Afterwards it checks the run status, the event log, the agent status file and
 * files in the attempt's runtime folder. Worker processes are sleep processes that are either
 * killed up front for a dead worker or left running for a live one.
 */
using System.Diagnostics;
using System.Reflection;
using ElnoRa.Agent;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Tests.Infrastructure;

namespace ElnoRa.Tests.Agent;

public sealed class AgentServiceTests
{
    [Fact]
    public async Task Unlicensed_cycle_moves_the_ready_run_to_license_wait_and_writes_status()
    {
        using var home = new AgentTestHome();
        // QueueTask leaves the run Ready, because StartAttempt can move a queued run from Ready to
        // Running, so the license check is the first gate the cycle applies to it.
        var runId = home.QueueTask();

        // The agent is disposed before the assertions, so they read the state it left behind
        // instead of racing a live agent.
        await using (var agent = home.CreateAgent())
        {
            await agent.RunOneCycleAsync();
        }

        Assert.Equal(TaskRunStatus.WaitingForLicense, home.Status(runId));
        // Assert.Single demands exactly one waiting event, so a cycle that logged the transition
        // twice fails here.
        var waiting = Assert.Single(home.Repository.ListEvents(runId), item => item.EventCode == "TASK_WAITING_FOR_LICENSE");
        Assert.Equal("OF-LIC-EXEC-001", waiting.ErrorCode);
        Assert.Contains("not activated", waiting.ErrorMessage, StringComparison.OrdinalIgnoreCase);
        // The status document is read straight from disk, and the ! assumes the agent wrote it; a
        // missing file fails on the next line.
        var status = AtomicJsonFile.Read<AgentStatusDocument>(home.Home.Paths.AgentStatusPath)!;
        // The agent runs inside the test host, so the recorded PID is this process's own ID.
        Assert.Equal(("WAITING_FOR_LICENSE", Environment.ProcessId), (status.Status, status.ProcessId));
        // Any version that parses to 2.0 or higher passes, for example "2.1"; an unparseable
        // string fails, and the string itself becomes the assertion message.
        Assert.True(Version.TryParse(status.Version, out var written) && written >= new Version(2, 0), status.Version);
        // Inspect is healthy only for a process named ElnoRa.Agent (not this test host): check the
        // freshness and the PID/creation time it compares against.
        var health = AgentStatusHealth.Inspect(home.Home.Paths);
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        // Both sides are UTC ticks, which is the same form AgentTestHome uses to build
        // ProcessIdentity start times.
        Assert.Equal(self.StartTime.ToUniversalTime().Ticks, health.Status!.ProcessStartTimeUtcTicks);
        // The status written by the cycle above must still be younger than MaximumStatusAge when
        // this line runs.
        Assert.True(DateTimeOffset.UtcNow - health.Status.UpdatedAtUtc < AgentStatusHealth.MaximumStatusAge);
    }

    [Fact]
    public async Task Recover_completes_a_written_result_and_holds_a_lost_attempt_for_review()
    {
        using var home = new AgentTestHome();
        // Both attempts point at processes that have already exited, and only completedRun gets a
        // result.json, which is the difference recovery must tell apart.
        var completedRun = home.QueueTask();
        var lostRun = home.QueueTask(task => task with { Name = "Lost" });
        var (attempt, context) = home.StartAttempt(completedRun, home.StartProcess(keepRunning: false), DateTimeOffset.UtcNow);
        home.StartAttempt(lostRun, home.StartProcess(keepRunning: false), DateTimeOffset.UtcNow);
        // result.json sits in the attempt's runtime folder and carries the matching run and
        // attempt IDs; its Code is expected to reach the run's ErrorCode.
        AtomicJsonFile.Write(Path.Combine(context.RuntimeDirectory, "result.json"), new ResultDocument
        {
            TaskRunId = completedRun, AttemptId = attempt.Id, Code = "OF-MACRO-002", Message = "The macro reported a failure."
        });

        await using (var agent = home.CreateAgent())
        {
            await agent.RecoverAsync();
        }

        // A written failure code ends the run as Failed, not NeedsReview, even though the worker
        // process is gone.
        Assert.Equal(TaskRunStatus.Failed, home.Status(completedRun));
        Assert.Equal("OF-MACRO-002", home.Repository.GetRun(completedRun)!.ErrorCode);
        // With no result file and no live process, the outcome is unknown, so the run is held for
        // review under OF-OUTCOME-001.
        Assert.Equal(TaskRunStatus.NeedsReview, home.Status(lostRun));
        Assert.Contains(home.Repository.ListEvents(lostRun), item => item.EventCode == "TASK_NEEDS_REVIEW" && item.ErrorCode == "OF-OUTCOME-001");
    }

    [Fact]
    public async Task Cancel_request_on_a_running_attempt_writes_cancel_request_and_cancels()
    {
        using var home = new AgentTestHome();
        var runId = home.QueueTask();
        // The live process never reads the cancel request; QueueTask sets GracefulCancelSeconds to
        // 1, which keeps the graceful wait before Cancelled short.
        var (_, context) = home.StartAttempt(runId, home.StartProcess(keepRunning: true), DateTimeOffset.UtcNow);
        // The cancellation is recorded before the agent exists, so RecoverAsync finds it already
        // pending.
        home.Repository.RequestTaskCancellation(runId, "USER");

        await using var agent = home.CreateAgent();
        // There is no block scope here, so the agent stays alive while WaitUntil polls and is
        // disposed at the end of the test.
        await agent.RecoverAsync();

        // WaitUntil polls up to 200 times at 100 ms intervals, about 20 seconds, for the
        // background cancellation to land.
        Assert.True(await AgentTestHome.WaitUntil(() => home.Status(runId) == TaskRunStatus.Cancelled));
        Assert.True(File.Exists(Path.Combine(context.RuntimeDirectory, "cancel.request")));
        Assert.Contains(home.Repository.ListEvents(runId), item => item.EventCode == "TASK_CANCELLING");
    }

    [Fact]
    public async Task Attempt_past_its_inactivity_limit_is_stopped_and_held_for_review()
    {
        using var home = new AgentTestHome();
        var runId = home.QueueTask(task => task with { InactivityTimeoutMinutes = 1 });
        // The attempt start and the heartbeat are both five minutes old, so with a one-minute
        // limit the attempt is four minutes past it when recovery looks.
        var longAgo = DateTimeOffset.UtcNow.AddMinutes(-5);
        var (_, context) = home.StartAttempt(runId, home.StartProcess(keepRunning: true), longAgo);
        // CurrentStep is free text; UpdatedAtUtc is the timestamp that sits past the limit.
        AtomicJsonFile.Write(Path.Combine(context.RuntimeDirectory, "heartbeat.json"),
            new HeartbeatDocument { TaskRunId = runId, UpdatedAtUtc = longAgo, CurrentStep = "Running the macro" });

        await using var agent = home.CreateAgent();
        await agent.RecoverAsync();

        Assert.True(await AgentTestHome.WaitUntil(() => home.Status(runId) == TaskRunStatus.NeedsReview));
        Assert.Contains(home.Repository.ListEvents(runId), item => item.EventCode == "STALL_DETECTED" && item.ErrorCode == "OF-WATCHDOG-001");
        // Stopping a stalled attempt writes the same cancel.request file as a user cancellation.
        Assert.True(File.Exists(Path.Combine(context.RuntimeDirectory, "cancel.request")));
    }

    [Fact]
    public async Task Unlicensed_cycle_creates_no_run_for_a_due_schedule()
    {
        using var home = new AgentTestHome();
        var task = InfrastructureTestHome.ExcelTask();
        home.Repository.SaveTask(task);
        // The schedule is a Once schedule due 200 ms from now in UTC, and the 400 ms delay below
        // puts it in the past before the cycle runs.
        home.Repository.SaveSchedule(new ScheduleDefinition
        {
            Name = "Once", TaskDefinitionId = task.Id, Kind = ScheduleKind.Once, TimeZoneId = "UTC", LocalStart = DateTime.UtcNow.AddMilliseconds(200)
        });
        await Task.Delay(400);

        await using (var agent = home.CreateAgent())
        {
            await agent.RunOneCycleAsync();
        }

        // The due schedule produced no run of any status, not even one waiting for a license.
        Assert.Empty(home.Repository.ListRuns());
    }

    [Fact]
    public async Task Once_style_recover_cycle_and_dispose_leave_the_running_attempt_its_lease()
    {
        using var home = new AgentTestHome();
        var runId = home.QueueTask();
        // A live worker and a fresh start time, so nothing makes this attempt look lost or
        // stalled.
        var (attempt, _) = home.StartAttempt(runId, home.StartProcess(keepRunning: true), DateTimeOffset.UtcNow);

        // Recover, one cycle, then dispose, in that order, as a single pass of the agent.
        await using (var agent = home.CreateAgent())
        {
            await agent.RecoverAsync();
            await agent.RunOneCycleAsync();
        }

        Assert.Equal(TaskRunStatus.Running, home.Status(runId));
        // True means the run, the attempt and the fence token still hold the lease on the task's
        // resource key right now, so neither the cycle nor disposal released it.
        Assert.True(home.Repository.OwnsAttemptResources(runId, attempt.Id, attempt.FenceToken,
            WindowsResourceKey.For(home.Repository.GetSnapshot(runId).Task), DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task Plugin_worker_that_exits_without_a_result_is_held_for_review()
    {
        using var home = new AgentTestHome();
        // The plugin record is marked Valid, so the run's PluginId below names a registered
        // plugin.
        home.Repository.SavePlugin(new PluginRecord
        {
            Id = "demo.tool", Version = "1.0.0", Name = "Demo tool", ValidationStatus = PluginValidationStatus.Valid,
            Manifest = new PluginManifest { Id = "demo.tool", Name = "Demo tool", Version = "1.0.0", EntryPoint = "tool.exe" }
        });
        var runId = home.QueueTask(task => task with
        {
            TaskKind = AutomationTaskKind.ExecutablePlugin, Engine = SpreadsheetEngineKind.Executable, PluginId = "demo.tool"
        });
        // Started here rather than through StartProcess because the Process object itself is
        // passed to supervision below.
        using var worker = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        var identity = new ProcessIdentity { ProcessId = worker.Id, StartTimeUtcTicks = worker.StartTime.ToUniversalTime().Ticks };
        var (attempt, context) = home.StartAttempt(runId, identity, DateTimeOffset.UtcNow);
        var snapshot = home.Repository.GetSnapshot(runId);
        // Takes a two-minute lease, so supervision meets an attempt that owns its resources, as it
        // would after a launch.
        Assert.True(home.Repository.TryAcquireResources(runId, attempt.Id, attempt.FenceToken,
            WindowsResourceKey.For(snapshot.Task), TimeSpan.FromMinutes(2), out _));
        // The worker is dead before supervision starts, and nothing wrote result.json.
        worker.Kill();
        worker.WaitForExit();

        // Supervision runs after the license gate and the credential hand-off: called directly.
        await using var agent = home.CreateAgent();
        // Looked up by name with non-public instance flags; the ! makes a renamed method fail here
        // with a null reference.
        var supervise = typeof(AgentService).GetMethod("SuperviseAttemptAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The argument array must match the method's parameters in order and type, or Invoke
        // throws; the returned object is cast to Task so it can be awaited.
        await (Task)supervise.Invoke(agent, [home.Repository.GetRun(runId), snapshot, attempt, context, identity, worker, CancellationToken.None])!;

        Assert.Equal(TaskRunStatus.NeedsReview, home.Status(runId));
        Assert.Contains(home.Repository.ListEvents(runId), item => item.EventCode == "TASK_NEEDS_REVIEW" && item.ErrorCode == "OF-OUTCOME-001");
    }
}
