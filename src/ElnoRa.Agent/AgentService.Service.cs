/*
 * Hosts the Agent's main loop and the state its attempt controllers share. The constructor builds
 * the logger, runtime folder service and an initialized repository; RunAsync runs RecoverAsync
 * once, starts background loops for license, service messages and the remote worker, then repeats
 * RunOneCycleAsync every five seconds. Each cycle enqueues due schedules, applies the license gate
 * and dispatches ready runs through Launch, waiting for their credential handovers. Controllers
 * are kept in _controllers by run id, added by Track and removed when they end, and both recovery
 * and dispatch skip runs that already have one.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Agent;

public sealed partial class AgentService : IAsyncDisposable
{
    /// <summary>
    /// Waited after each cycle ends, so cycles start at least five seconds apart plus the cycle's
    /// own duration.
    /// </summary>
    private static readonly TimeSpan CycleInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Pause between license maintenance rounds; network work happens only when a round finds
    /// something due.
    /// </summary>
    private static readonly TimeSpan LicenseMaintenanceInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RemoteWorkerCycleInterval = TimeSpan.FromSeconds(5);
    private readonly ElnoRaPaths _paths;
    private readonly ElnoRaRepository _repository;
    private readonly StructuredFileLogger _log;
    private readonly OwnedProcessTerminator _terminator = new();
    private readonly RuntimeFolderService _runtimeFolders;
    private readonly ILicenseDecisionSource _license;
    private readonly string _workerExecutable;
    /// <summary>
    /// One controller task per run id; its count is the running-task figure given to license
    /// enforcement and to the remote worker state.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> _controllers = new();
    /// <summary>
    /// Filled by Launch during a cycle, then awaited and cleared at the end of that cycle.
    /// </summary>
    private readonly List<Task> _handoffs = [];
    /// <summary>
    /// Its token is given to controllers and linked into RunAsync; shutdown cancellations on it are
    /// swallowed by Track.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private readonly ServiceCenterMessageMonitor? _serviceMessageMonitor;
    private readonly IRemoteWorkerCoordinator? _remoteWorkerCoordinator;
    private readonly IDrareriaStageFiveExecutionPlanProvider? _drareriaStageFivePlanProvider;
    private readonly ResultIoRepairService _resultIo = new();
    private readonly string _version;
    private readonly string _executablePath;
    private readonly long _processStartTimeUtcTicks;
    private Task? _licenseMaintenance;
    private Task? _serviceMessageMaintenance;
    private Task? _remoteWorkerMaintenance;

    public AgentService(
        ElnoRaPaths paths,
        string workerExecutable,
        ILicenseDecisionSource license,
        ServiceCenterMessageMonitor? serviceMessageMonitor,
        IDrareriaStageFiveExecutionPlanProvider? drareriaStageFivePlanProvider,
        Func<ElnoRaRepository, IRemoteWorkerCoordinator>? remoteWorkerFactory)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(workerExecutable);
        _paths = paths;
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _workerExecutable = Path.GetFullPath(workerExecutable);
        _log = new StructuredFileLogger(paths, "agent");
        _runtimeFolders = new RuntimeFolderService(paths);
        _repository = new ElnoRaRepository(paths);
        // The repository is initialized here, before RunAsync or any loop reads it.
        _repository.Initialize();
        _drareriaStageFivePlanProvider = drareriaStageFivePlanProvider;
        _serviceMessageMonitor = serviceMessageMonitor;
        if (_serviceMessageMonitor is not null)
        {
            _serviceMessageMonitor.Prompting += OnServiceMessagesPrompting;
        }
        // The factory receives this repository, so the coordinator works on the same store as
        // dispatch.
        _remoteWorkerCoordinator = remoteWorkerFactory?.Invoke(_repository);
        using var current = Process.GetCurrentProcess();
        _processStartTimeUtcTicks = current.StartTime.ToUniversalTime().Ticks;
        _executablePath = Environment.ProcessPath ?? "";
        _version = (_executablePath.Length > 0 && File.Exists(_executablePath)
                ? FileVersionInfo.GetVersionInfo(_executablePath).ProductVersion
                : null)
            ?? typeof(AgentService).Assembly.GetName().Version?.ToString(3)
            ?? "";
    }

    /// <summary>Runs until cancelled: recovery once, then a scheduling cycle every few seconds.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // The token fires on either the caller's cancellation or the internal shutdown source.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        var token = stop.Token;
        // Recovery runs before any background loop or cycle, so runs left by a previous Agent are
        // reclaimed before new dispatch.
        await RecoverAsync().ConfigureAwait(false);
        if (_license is LocalLicenseDecisionSource local)
        {
            // Only a local license source gets the validation and security-event loop.
            _licenseMaintenance = Task.Run(() => MaintainLicenseAsync(local, token), token);
        }
        if (_serviceMessageMonitor is not null)
        {
            _serviceMessageMaintenance = Task.Run(() => MaintainServiceMessagesAsync(_serviceMessageMonitor, token), token);
        }
        if (_remoteWorkerCoordinator is not null)
        {
            _remoteWorkerMaintenance = Task.Run(() => MaintainRemoteWorkerAsync(_remoteWorkerCoordinator, token), token);
        }
        _log.Write(EventLevel.Info, "AGENT_STARTED", $"pid={Environment.ProcessId}; version={_version}; root={_paths.Root}");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // A failing cycle writes DEGRADED and the loop continues; only cancellation ends it.
            try
            {
                await RunOneCycleAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _log.Write(EventLevel.Error, "AGENT_CYCLE_FAILED", exception.Message);
                WriteStatus("DEGRADED");
            }
            // The delay throws when the token fires, which ends RunAsync with an
            // OperationCanceledException.
            await Task.Delay(CycleInterval, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Start-up reconciliation of runs left active by a previous Agent: a live Worker is watched
    /// again, a written result is completed, and an attempt whose Worker is gone without a
    /// result is held for review.
    /// </summary>
    public Task RecoverAsync()
    {
        // Failures of the listed types are logged per run and the rest continue; other exception
        // types propagate to the caller.
        foreach (var run in _repository.ListActiveRuns())
        {
            if (_controllers.ContainsKey(run.Id))
            {
                continue;
            }
            try
            {
                RecoverRun(run);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidDataException or InvalidOperationException or System.Text.Json.JsonException)
            {
                _log.Write(EventLevel.Error, "AGENT_RECOVERY_FAILED", $"run={run.Id:D}; {exception.Message}");
            }
        }
        WriteStatus("RUNNING");
        // The work is synchronous and is only wrapped in a completed task.
        return Task.CompletedTask;
    }

    /// <summary>
    /// One scheduling pass: due schedules, license gate, DRARERIA recovery commands, ready runs
    /// launched and their credentials handed over, status written.
    /// </summary>
    public async Task RunOneCycleAsync()
    {
        // Settings are read once and passed to every dispatch in this cycle.
        var settings = _repository.GetSettings();
        if (settings.SchedulerPaused)
        {
            WriteStatus("PAUSED");
            return;
        }
        var now = DateTimeOffset.UtcNow;
        var license = _license.GetCurrentDecision();
        if (license.CanCreateScheduledRun)
        {
            _repository.EnqueueDueSchedules(now);
        }
        // Runs parked for license are handed to RestoreLicenseWaitingRuns on every cycle, before
        // the start gate is checked.
        RestoreLicenseWaitingRuns(license);
        if (!license.CanStartNewTask)
        {
            MoveReadyRunsToLicenseWait(license);
            WriteStatus("WAITING_FOR_LICENSE");
            return;
        }
        // At most 100 ready runs are considered per cycle; the rest wait for later cycles.
        foreach (var run in _repository.ListReadyRuns(100))
        {
            if (_shutdown.IsCancellationRequested)
            {
                break;
            }
            if (_controllers.ContainsKey(run.Id))
            {
                continue;
            }
            try
            {
                DispatchReadyRun(run, settings, license, now);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidDataException or InvalidOperationException or ArgumentException)
            {
                _log.Write(EventLevel.Error, "TASK_DISPATCH_FAILED", $"run={run.Id:D}; {exception.Message}");
            }
        }
        // The cycle waits for every controller started in it to finish its credential handover,
        // which can take up to the 30-second connect limit for a slow Worker.
        await Task.WhenAll(_handoffs).ConfigureAwait(false);
        _handoffs.Clear();
        WriteStatus("RUNNING");
    }

    private void DispatchReadyRun(TaskRunRecord run, AppSettings settings, LicensePolicyDecision license, DateTimeOffset now)
    {
        var snapshot = _repository.GetSnapshot(run.Id);
        var required = RequiredFeatures(run, snapshot.Task.Engine);
        // Enforcement sees the current number of controllers, so each launch in this loop raises
        // the count the next run is checked against.
        var decision = LicensePolicy.EnforceTask(license, required, _controllers.Count);
        if (!decision.CanExecuteRequestedTask)
        {
            MoveReadyRunToLicenseWait(run, decision, FeatureLabel(required));
            return;
        }
        // The command looked up is for the attempt number Launch will create, one past the run's
        // count.
        var command = _repository.GetDrareriaRecoveryCommand(run.Id, run.AttemptNumber + 1);
        if (command is { State: DrareriaRecoveryCommandState.Scheduled })
        {
            // A command not yet due leaves the run Ready, and it is looked at again next cycle.
            if (command.NotBeforeUtc > now)
            {
                return;
            }
            IReadOnlyList<string> reasons;
            try
            {
                reasons = ValidateRecoveryCommandForDispatch(run, snapshot, settings, command);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or ArgumentException)
            {
                _log.Write(EventLevel.Error, "DRARERIA_CONTROLLED_ACTION_BLOCKED",
                    "DRARERIA dispatch validation failed closed: " + error.Message);
                // Validation that throws is treated as a denial reason, so the command is denied
                // rather than launched.
                reasons = ["dispatch.state-unverifiable"];
            }
            if (reasons.Count > 0)
            {
                DenyRecoveryCommand(run, command, reasons);
                return;
            }
            Launch(run, snapshot, settings, decision, command);
            return;
        }
        Launch(run, snapshot, settings, decision, null);
    }

    /// <summary>
    /// Reconciles one active run after a restart: a missing attempt row leads to a held claim or
    /// review, a verified live Worker is tracked again, and anything else is completed as a stopped
    /// attempt.
    /// </summary>
    private void RecoverRun(TaskRunRecord run)
    {
        var attempt = _repository.GetLatestAttempt(run.Id);
        // A run counted past its latest attempt row, or with none, stopped between the transition
        // to Running and the attempt row being written in Launch.
        if (attempt is null || attempt.AttemptNumber != run.AttemptNumber)
        {
            const string detail = "The Agent stopped before the attempt was durably recorded; no Worker is known for this run.";
            // HoldAmbiguousClaimedRecovery is tried first; only when it returns false is the run
            // marked for review.
            if (!HoldAmbiguousClaimedRecovery(run, detail))
            {
                _repository.MarkNeedsReview(run.Id, detail, new TaskEventRecord
                {
                    Level = EventLevel.Error,
                    EventCode = "TASK_NEEDS_REVIEW",
                    WorkflowRunId = run.WorkflowRunId,
                    TaskName = run.TaskName,
                    Engine = run.Engine.ToString(),
                    ErrorCode = "OF-OUTCOME-001",
                    ErrorMessage = detail
                });
            }
            return;
        }
        var snapshot = _repository.GetSnapshot(run.Id);
        // Interrupted result publication is recovered before the context and Worker are examined.
        ResultCommitService.RecoverPublication(
            attempt.RuntimeDirectory,
            receiptCommitted: false,
            run.Id,
            attempt.Id,
            PublicationAllowedRoots(snapshot),
            PublicationJournalDirectory());
        var contextPath = Path.Combine(attempt.RuntimeDirectory, "context.json");
        var context = File.Exists(contextPath) ? AtomicJsonFile.Read<RuntimeContext>(contextPath) : null;
        var identity = new ProcessIdentity { ProcessId = attempt.WorkerPid, StartTimeUtcTicks = attempt.WorkerStartTimeUtcTicks };
        // A Worker counts as alive only with a readable context, a positive PID and a passing
        // identity check.
        if (context is not null && attempt.WorkerPid > 0 && VerifyWorkerIdentity(identity, context))
        {
            // The Worker is watched again only if the lease can be restored; otherwise the attempt
            // is contained as one that lost its fence.
            if (!TryRestoreAttemptLease(run, snapshot, attempt))
            {
                ContainLostAttemptFence(run, snapshot, attempt, context, identity);
                return;
            }
            _log.Write(EventLevel.Info, "TASK_RECOVERY_MONITORING", $"run={run.Id:D}; attempt={attempt.Id:D}; worker={identity.ProcessId}");
            Track(run.Id, () => SuperviseRecoveredAsync(run, snapshot, attempt, context, identity, _shutdown.Token));
            return;
        }
        CompleteStoppedAttempt(run, snapshot, attempt, context);
    }

    /// <summary>Completes an attempt whose Worker is gone: from its result.json, else held for review.</summary>
    private void CompleteStoppedAttempt(TaskRunRecord run, TaskRunSnapshot snapshot, TaskAttemptRecord attempt, RuntimeContext? context)
    {
        // A terminal run is left alone; a run already in review still passes, and this method
        // writes a fresh review record or completes it from a result.
        var current = _repository.GetRun(run.Id);
        if (current is null || TaskStateMachine.IsTerminal(current.Status))
        {
            return;
        }
        var resultPath = Path.Combine(attempt.RuntimeDirectory, "result.json");
        if (File.Exists(resultPath))
        {
            // A result can be applied only while this attempt still holds its lease; otherwise it
            // is recorded as stale.
            if (!TryRestoreAttemptLease(current, snapshot, attempt))
            {
                RecordStaleAttemptResult(current, attempt, resultPath);
                return;
            }
            try
            {
                CompleteFromResultFile(current, attempt, resultPath);
            }
            finally
            {
                // Slot and resources are released even if completing from the file throws.
                ReleaseAttempt(current, attempt, context);
            }
            return;
        }
        if (context is not null)
        {
            // Reconciliation is recorded but its outcome is not used: the attempt goes to review
            // either way.
            TryReconcileExternalActions(current, attempt, context, null, out _, out _);
        }
        const string lost = "The Worker of this attempt is gone without writing result.json; its outcome is unknown.";
        _repository.MarkNeedsReviewForAttempt(run.Id, attempt.Id, attempt.FenceToken, lost, new TaskEventRecord
        {
            Level = EventLevel.Error,
            EventCode = "TASK_NEEDS_REVIEW",
            WorkflowRunId = run.WorkflowRunId,
            AttemptId = attempt.Id,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            WorkerPid = attempt.WorkerPid > 0 ? attempt.WorkerPid : null,
            ErrorCode = "OF-OUTCOME-001",
            ErrorMessage = lost,
            RecoveryPath = context?.RecoveryDirectory ?? attempt.RuntimeDirectory
        });
    }

    /// <summary>
    /// Creates the controller task cold and starts it only after its unwrapped form is stored, so
    /// the finally's TryRemove cannot run before the entry exists; Unwrap yields a task that
    /// completes when the async body does.
    /// </summary>
    private void Track(Guid taskRunId, Func<Task> controller)
    {
        var task = new Task<Task>(async () =>
        {
            try
            {
                await controller().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                _log.Write(EventLevel.Error, "TASK_CONTROLLER_FAILED", $"run={taskRunId:D}; {exception.Message}");
            }
            finally
            {
                _controllers.TryRemove(taskRunId, out _);
            }
        });
        _controllers[taskRunId] = task.Unwrap();
        task.Start(TaskScheduler.Default);
    }

    private async Task MaintainLicenseAsync(LocalLicenseDecisionSource license, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // HTTP work happens only when online validation is due or security events are
                // pending.
                if (license.IsOnlineValidationDue() || license.HasPendingSecurityEvents)
                {
                    // Configuration is reloaded each round, and only the scheme, host and port of
                    // its service address are used as the base address.
                    var configuration = LicenseRuntimeConfiguration.Load(AppContext.BaseDirectory);
                    using var http = new HttpClient
                    {
                        BaseAddress = new Uri(new Uri(configuration.ServiceBaseUri).GetLeftPart(UriPartial.Authority)),
                        Timeout = TimeSpan.FromSeconds(30)
                    };
                    var client = new LicenseApiClient(http, license);
                    if (license.IsOnlineValidationDue())
                    {
                        var validation = await client.ValidateAsync(cancellationToken).ConfigureAwait(false);
                        _log.Write(EventLevel.Info, "LICENSE_VALIDATED", $"status={validation.Status}");
                    }
                    // Up to 50 events are sent per round and acknowledged only after the upload
                    // succeeds; the rest wait for the next round 15 minutes later.
                    var events = license.PeekSecurityEvents(50);
                    if (events.Count > 0)
                    {
                        await client.UploadSecurityEventsAsync(events, cancellationToken).ConfigureAwait(false);
                        license.AcknowledgeSecurityEvents(events.Select(item => item.EventId));
                    }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _log.Write(EventLevel.Warn, "LICENSE_VALIDATION_FAILED", exception.Message);
            }
            await Task.Delay(LicenseMaintenanceInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task MaintainServiceMessagesAsync(ServiceCenterMessageMonitor monitor, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await monitor.CheckAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _log.Write(EventLevel.Warn, "SERVICE_CENTER_MESSAGES_UNAVAILABLE", exception.Message);
            }
            await Task.Delay(ServiceCenterMessageMonitor.CheckInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task MaintainRemoteWorkerAsync(IRemoteWorkerCoordinator coordinator, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var paused = _repository.GetSettings().SchedulerPaused;
                // Reports the paused flag, the number of running controllers and the Agent version
                // to the coordinator on every cycle.
                await coordinator.RunCycleAsync(
                    new RemoteWorkerAgentState(paused ? "PAUSED" : "RUNNING", _controllers.Count, paused, _version),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Only the error code derived from the exception is logged, not its message.
                _log.Write(EventLevel.Warn, "REMOTE_WORKER_CYCLE_FAILED", RemoteWorkerRetryPolicy.ErrorCode(exception));
            }
            await Task.Delay(RemoteWorkerCycleInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Logs the ids of the messages being prompted, joined by commas.
    /// </summary>
    private void OnServiceMessagesPrompting(object? sender, ServiceCenterMessagePromptingEventArgs e) =>
        _log.Write(EventLevel.Info, "SERVICE_CENTER_MESSAGES_PROMPTED",
            "ids=" + string.Join(",", e.Messages.Select(item => item.Id)));
}
