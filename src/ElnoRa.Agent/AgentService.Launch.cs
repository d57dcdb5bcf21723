/*
 * Launches a Ready task run into a separate Worker process and then supervises it until the
 * attempt settles. Launch takes the task's resources and, for Excel, an engine slot. It moves the
 * run to Running or claims a scheduled DRARERIA recovery, records the attempt, builds the runtime
 * folder, starts the Worker with a named pipe, and hands everything to ControlAttemptAsync through
 * Track. ControlAttemptAsync sends the credential envelope over the pipe, then
 * SuperviseAttemptAsync runs the Worker monitor beside WatchAttemptAsync, the watchdog. Every
 * repository call is keyed by the attempt id and fence token, and ReleaseAttempt gives the slot
 * and resources back when the attempt ends.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

public sealed partial class AgentService : IAsyncDisposable
{
    /// <summary>
    /// Bounds both the wait for the Worker to connect and its READY line; when it expires, the
    /// linked token cancels and ControlAttemptAsync logs a delivery failure, because shutdown was
    /// not requested.
    /// </summary>
    private static readonly TimeSpan WorkerConnectTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Tick of the watchdog loop, so cancel requests, heartbeats, timeouts and lease renewal are
    /// noticed up to one second late.
    /// </summary>
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Resources and engine slot, Ready → Running (or the claimed DRARERIA recovery), attempt row,
    /// runtime folder, DRARERIA binding, signed-task gate, then the Worker and its controller.
    /// </summary>
    private void Launch(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        AppSettings settings,
        LicensePolicyDecision licenseDecision,
        DrareriaRecoveryCommand? scheduledRecovery)
    {
        // The new attempt is numbered one past the run's count; its Id and FenceToken, read from
        // this record, key every lock and transition below.
        var attempt = new TaskAttemptRecord { TaskRunId = run.Id, AttemptNumber = run.AttemptNumber + 1 };
        // The runtime directory is derived from attempt.Id, so it can only be set on a copy after
        // the record exists.
        attempt = attempt with { RuntimeDirectory = _paths.RuntimeAttemptDirectory(run.Id, attempt.Id) };
        // Nothing has been written yet, so when the task's resource key is held elsewhere a plain
        // return leaves the run Ready for a later cycle.
        if (!_repository.TryAcquireResources(run.Id, attempt.Id, attempt.FenceToken,
                WindowsResourceKey.For(snapshot.Task), AttemptLeaseDuration, out _))
        {
            return;
        }
        // Only Excel runs have a pool ("excel_vba"); an empty pool skips slot accounting, and the
        // slot count is capped by settings.ExcelMaxConcurrency.
        var pool = EnginePool(run);
        if (pool.Length > 0 && !_repository.TryAcquireEngineSlot(run.Id, attempt.Id, attempt.FenceToken,
                pool, settings.ExcelMaxConcurrency, AttemptLeaseDuration))
        {
            // Resources taken above are returned so a run that waits for an engine slot does not
            // keep its resource key locked meanwhile.
            _repository.ReleaseResources(run.Id, attempt.Id, attempt.FenceToken);
            return;
        }
        var startedEvent = new TaskEventRecord
        {
            EventCode = "TASK_STARTED",
            WorkflowRunId = run.WorkflowRunId,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            Action = $"attempt={attempt.AttemptNumber}"
        };
        // A plain launch is a Ready to Running transition; with a scheduled recovery the command
        // is claimed in the same repository call, and the started event carries the decision and
        // command ids. Either returns false when the run is no longer in the expected state.
        var started = scheduledRecovery is null
            ? _repository.TransitionWithEvent(run.Id, TaskRunStatus.Ready, TaskRunStatus.Running, startedEvent)
            : _repository.ClaimDrareriaRecoveryAndDispatch(run.Id, scheduledRecovery,
                DrareriaControlLedger.Claim(scheduledRecovery, DateTimeOffset.UtcNow),
                startedEvent with { DrareriaDecisionId = scheduledRecovery.DecisionId, Action = "drareria-command=" + scheduledRecovery.CommandId + "; state=Claimed" });
        if (!started)
        {
            // No attempt row or runtime folder exists yet, so only the slot and resources are
            // released; the null context skips runtime redaction.
            ReleaseAttempt(run, attempt, null);
            return;
        }
        // Re-read so the checks below see the status and attempt number the repository now holds;
        // the passed record is the fallback if the row is missing.
        var current = _repository.GetRun(run.Id) ?? run;
        if (scheduledRecovery is not null)
        {
            // Checked after the claim and before the target attempt exists, so a blocked launch is
            // held as an ambiguous claim rather than replayed.
            var claimed = _repository.GetDrareriaRecoveryCommand(run.Id, current.AttemptNumber);
            // A missing or invalid claimed command only releases the locks; the run is left in the
            // state the claim gave it, with no failure recorded.
            if (claimed is null || !ValidateClaimedRecoveryAtLaunch(current, snapshot, claimed, "launch"))
            {
                ReleaseAttempt(current, attempt, null);
                return;
            }
        }
        // The attempt row is written only after the run is Running; from here on every failure
        // goes through FailLaunch, which fails this attempt under its fence.
        _repository.AddAttemptWithEvent(attempt, new TaskEventRecord
        {
            EventCode = "TASK_DISPATCHING",
            WorkflowRunId = run.WorkflowRunId,
            TaskName = run.TaskName,
            Engine = run.Engine.ToString(),
            Action = $"attempt={attempt.AttemptNumber}; fence={attempt.FenceToken:D}"
        });
        // These start null so the finally block disposes only what was created; after a successful
        // handover they are cleared so the controller owns them.
        RuntimeContext? context = null;
        Process? worker = null;
        NamedPipeServerStream? pipe = null;
        try
        {
            // A missing circuit counts as zero consecutive failures and closed.
            var circuit = _repository.GetDrareriaCircuit(DrareriaCircuitKey(snapshot));
            context = _runtimeFolders.Create(snapshot, attempt.Id, attempt.AttemptNumber, settings,
                ConsumedRecoveryActions(run.Id), circuit?.ConsecutiveFailures ?? 0,
                circuit?.State == DrareriaCircuitState.Open);
            context = RecordDrareriaBindingAndShadowDecision(current, snapshot, context, settings, licenseDecision);
            // When the context needs a stage-5 plan, both a stored plan for this attempt and a
            // fresh validity check are required; the message prefix is what FailLaunch matches to
            // report DRARERIA_NO_ADMISSIBLE_ROUTE.
            if (context.DrareriaStageFivePlanRequired
                && (_repository.GetDrareriaStageFiveExecutionPlan(run.Id, attempt.Id) is not { } plan
                    || !StageFiveTrustedMaterialStillValid(current, snapshot, context, settings, plan, licenseDecision)))
            {
                throw new InvalidDataException("DRARERIA_NO_ADMISSIBLE_ROUTE: the stage-5 trusted material is no longer valid.");
            }
            // This gate runs just before any Worker process exists, and anything it throws lands
            // in FailLaunch like the other steps.
            RequireSignedTaskGate(run.Id, SignedTaskAuthorizationGateStage.WorkerLaunch);
            // External actions are registered under the fence before the Worker starts, so
            // reconciliation after a crash has a record to compare against.
            if (context.ExternalActions.Count > 0
                && !_repository.PrepareExternalActions(run.Id, attempt.Id, attempt.FenceToken, context.ExternalActions))
            {
                throw new InvalidDataException("The external actions of this attempt could not be registered before launch.");
            }
            // The name is unique per attempt (the Guid in "N" format, 32 hex digits); the server
            // accepts one instance and only the current user, so only a process of the same
            // account can connect.
            var pipeName = $"ElnoRa.Worker.{attempt.Id:N}";
            pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // The pipe server must exist before the Worker starts, since the Worker is given this
            // name to connect to.
            worker = StartWorker(context, pipeName);
            // PID plus start time identify the Worker; OpenWorker compares both, so a reused PID
            // is not taken for it.
            var identity = Identity(worker);
            // If binding fails, the Worker tree just started is terminated before throwing, so no
            // process runs outside a bound attempt.
            if (!_repository.BindAttemptWorkerWithEvent(attempt.Id, attempt.FenceToken, identity, new TaskEventRecord
                {
                    EventCode = "ENGINE_STARTED",
                    WorkflowRunId = run.WorkflowRunId,
                    TaskRunId = run.Id,
                    TaskName = run.TaskName,
                    Engine = context.Engine.ToString(),
                    Action = "worker-started"
                }))
            {
                _terminator.TerminateWorkerTree(identity);
                throw new InvalidOperationException("The Worker could not be bound to the fenced attempt.");
            }
            // The local copy gains the PID and start time so the record handed to the controller
            // matches the bound row.
            attempt = attempt with { WorkerPid = identity.ProcessId, WorkerStartTimeUtcTicks = identity.StartTimeUtcTicks };
            if (scheduledRecovery is not null)
            {
                // The recovery command is completed only once its target attempt has a bound
                // Worker.
                CompleteClaimedRecoveryCommand(current, attempt);
            }
            // Fresh locals are captured by the closure, because worker and pipe are set to null
            // right after and the controller must still receive them.
            var (launchedContext, launchedWorker, launchedPipe, boundAttempt) = (context, worker, pipe, attempt);
            // Added to _handoffs so RunOneCycleAsync waits until credentials are handed over or
            // given up; asynchronous continuations keep that wait from running on the controller's
            // thread.
            var handedOver = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _handoffs.Add(handedOver.Task);
            Track(run.Id, () => ControlAttemptAsync(current, snapshot, boundAttempt, launchedContext, identity,
                launchedWorker, launchedPipe, handedOver, _shutdown.Token));
            // Ownership has moved to the controller; clearing these keeps the finally block from
            // disposing them.
            worker = null;
            pipe = null;
        }
        catch (Exception exception)
        {
            // The run already left Ready under this fence: whatever stopped the launch ends the attempt.
            FailLaunch(current, attempt, context, exception);
        }
        finally
        {
            // Disposes only objects created but not handed over, e.g. when StartWorker or the
            // binding threw.
            pipe?.Dispose();
            worker?.Dispose();
        }
    }

    /// <summary>
    /// Maps the exception to an error code, moves the attempt from Running to Failed with one
    /// TASK_FAILED event, logs, and releases the attempt. For example a Win32Exception from
    /// starting the Worker gives OF-PROCESS-001, while an InvalidDataException without the DRARERIA
    /// prefix, such as the external-action one, falls to OF-CONFIG-001.
    /// </summary>
    private void FailLaunch(TaskRunRecord run, TaskAttemptRecord attempt, RuntimeContext? context, Exception exception)
    {
        var code = exception switch
        {
            SignedProtocolException => "OF-SIGNED-AUTH-001",
            EnglishEditionCapabilityException => "OF-EDITION-001",
            InvalidDataException when exception.Message.StartsWith("DRARERIA_NO_ADMISSIBLE_ROUTE", StringComparison.Ordinal)
                => "DRARERIA_NO_ADMISSIBLE_ROUTE",
            FileNotFoundException or System.ComponentModel.Win32Exception => "OF-PROCESS-001",
            _ => "OF-CONFIG-001"
        };
        // The same redacted text is stored in the event, the run's failure fields and the log
        // line.
        var message = SecretRedactor.Redact(exception.Message);
        _repository.TransitionAttemptWithEvents(run.Id, attempt.Id, attempt.FenceToken,
            TaskRunStatus.Running, TaskRunStatus.Failed,
            [new TaskEventRecord
            {
                Level = EventLevel.Error,
                EventCode = "TASK_FAILED",
                WorkflowRunId = run.WorkflowRunId,
                AttemptId = attempt.Id,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                ErrorCode = code,
                ErrorMessage = message,
                Action = "launch"
            }],
            code,
            message);
        _log.Write(EventLevel.Error, "TASK_LAUNCH_FAILED", $"run={run.Id:D}; attempt={attempt.Id:D}; code={code}; {message}");
        // Release happens whether or not the transition above succeeded.
        ReleaseAttempt(run, attempt, context);
    }

    /// <summary>Hands the Worker its credentials and execution ticket, then watches it to completion.</summary>
    private async Task ControlAttemptAsync(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        RuntimeContext context,
        ProcessIdentity identity,
        Process worker,
        NamedPipeServerStream pipe,
        TaskCompletionSource handedOver,
        CancellationToken cancellationToken)
    {
        // The inner using closes the pipe once credentials are sent or given up; supervision
        // afterwards relies only on the process handle and files.
        try
        {
            using (pipe)
            {
                try
                {
                    await SendCredentialsAsync(run, context, identity, pipe, cancellationToken).ConfigureAwait(false);
                }
                catch (LicenseTokenException exception)
                {
                    // A refused execution ticket ends the attempt at once: the Worker tree is
                    // killed, the attempt fails with OF-LIC-EXEC-001 and supervision is skipped,
                    // while the finally blocks still complete the handoff and release the attempt.
                    var termination = _terminator.TerminateWorkerTree(identity);
                    _repository.TransitionAttemptWithEvents(run.Id, attempt.Id, attempt.FenceToken,
                        TaskRunStatus.Running, TaskRunStatus.Failed,
                        [new TaskEventRecord
                        {
                            Level = EventLevel.Error,
                            EventCode = "TASK_FAILED",
                            WorkflowRunId = run.WorkflowRunId,
                            AttemptId = attempt.Id,
                            TaskName = run.TaskName,
                            Engine = run.Engine.ToString(),
                            WorkerPid = identity.ProcessId,
                            ErrorCode = "OF-LIC-EXEC-001",
                            ErrorMessage = exception.Message,
                            Action = $"execution-ticket-refused; termination={termination.Code}"
                        }],
                        "OF-LIC-EXEC-001",
                        exception.Message);
                    return;
                }
                catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // Without credentials the Worker writes its own failed result or exits; the watch below settles it.
                    _log.Write(EventLevel.Warn, "WORKER_CREDENTIALS_NOT_DELIVERED", $"run={run.Id:D}; attempt={attempt.Id:D}; {exception.Message}");
                }
                finally
                {
                    // Completed on every path, shutdown included, so the cycle's wait on _handoffs
                    // cannot hang on this attempt.
                    handedOver.TrySetResult();
                }
            }
            await SuperviseAttemptAsync(run, snapshot, attempt, context, identity, worker, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            worker.Dispose();
            // On shutdown the locks are kept so the next start's recovery finds the attempt still
            // owned; otherwise slot and resources are released.
            if (!cancellationToken.IsCancellationRequested)
            {
                ReleaseAttempt(run, attempt, context);
            }
        }
    }

    /// <summary>
    /// READY from the Worker, then one JSON line: license, execution ticket bound to the Worker's
    /// PID, start time and the SHA-256 of context.json, and the task's credentials.
    /// </summary>
    private async Task SendCredentialsAsync(
        TaskRunRecord run,
        RuntimeContext context,
        ProcessIdentity identity,
        NamedPipeServerStream pipe,
        CancellationToken cancellationToken)
    {
        // The linked source combines shutdown with the 30-second limit, and the same token bounds
        // the READY read.
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        connect.CancelAfter(WorkerConnectTimeout);
        await pipe.WaitForConnectionAsync(connect.Token).ConfigureAwait(false);
        // UTF-8 without a byte-order mark on both sides; leaveOpen leaves the pipe to the caller's
        // using block, and AutoFlush makes the single line written below reach the Worker without
        // an explicit flush.
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
        var ready = await reader.ReadLineAsync(connect.Token).ConfigureAwait(false);
        // Only the exact text READY, compared ordinally, passes; a closed pipe yields null and
        // fails too.
        if (!string.Equals(ready, "READY", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The Worker did not announce READY on its credential pipe.");
        }
        // Thrown as a LicenseTokenException so ControlAttemptAsync kills the Worker and fails the
        // attempt instead of letting it run without a ticket.
        if (_license is not ILicenseExecutionAuthority authority)
        {
            throw new LicenseTokenException("OF-LIC-EXEC-001", "The license source cannot issue execution tickets.");
        }
        // The hash of context.json as it is on disk, as uppercase hex, goes into the ticket
        // request and the envelope alike, binding the ticket to that file.
        var contextSha256 = Convert.ToHexString(SHA256.HashData(
            await File.ReadAllBytesAsync(Path.Combine(context.RuntimeDirectory, "context.json"), cancellationToken).ConfigureAwait(false)));
        var material = authority.CreateExecutionAuthorization(new ExecutionAuthorizationRequest
        {
            TaskRunId = run.Id.ToString("D"),
            AttemptId = context.AttemptId.ToString("D"),
            Engine = context.Engine.ToString(),
            ContextSha256 = contextSha256,
            WorkerPid = identity.ProcessId,
            WorkerStartTicks = identity.StartTimeUtcTicks,
            RequiredFeatures = RequiredFeatures(run, context.Engine),
            ProtocolVersion = 2
        });
        var envelope = new WorkerCredentialEnvelope
        {
            ProtocolVersion = material.ProtocolVersion,
            LicenseJws = material.LicenseJws,
            ValidationAssertionJws = material.ValidationAssertionJws,
            ExecutionTicketJws = material.ExecutionTicketJws ?? "",
            DevicePublicJwk = new WorkerEs256PublicJwk
            {
                KeyId = material.DevicePublicJwk.KeyId,
                Curve = material.DevicePublicJwk.Curve,
                X = material.DevicePublicJwk.X,
                Y = material.DevicePublicJwk.Y
            },
            ContextSha256 = contextSha256,
            OpenPassword = ReadCredential(context.OpenCredentialId),
            MacroPassword = ReadCredential(context.MacroCredentialId),
            PluginSecrets = context.PluginCredentialIds.ToDictionary(item => item.Key, item => ReadCredential(item.Value), StringComparer.Ordinal)
        };
        // The envelope is serialized compactly so it stays a single line after READY.
        await writer.WriteLineAsync(ElnoRaJson.SerializeCompact(envelope).AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank id or a credential the store returns as null both become an empty string, so the
    /// envelope's password fields are never null.
    /// </summary>
    private static string ReadCredential(string? credentialId) =>
        string.IsNullOrWhiteSpace(credentialId) ? "" : new WindowsCredentialStore().Read(credentialId) ?? "";

    /// <summary>
    /// Supervises a Worker that outlived a previous Agent: there is no pipe or Process handle, so
    /// MonitorRecoveredAsync watches by identity while WatchAttemptAsync runs the watchdog; if the
    /// watchdog did not settle the attempt, it is completed as a stopped attempt.
    /// </summary>
    private async Task SuperviseRecoveredAsync(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        RuntimeContext context,
        ProcessIdentity identity,
        CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var monitor = MonitorRecoveredAsync(run, attempt, identity, stop.Token);
        var watch = WatchAttemptAsync(run, snapshot, attempt, context, identity, monitor, cancellationToken);
        try
        {
            // WhenAll returns or throws only after both tasks have ended, so watch can be awaited
            // below for its result.
            await Task.WhenAll(monitor, watch).ConfigureAwait(false);
        }
        catch (ArgumentException) when (!cancellationToken.IsCancellationRequested)
        {
            // The Worker was gone before Process.GetProcessById could open it.
        }
        // Awaiting watch again yields its result, or rethrows its exception.
        if (!await watch.ConfigureAwait(false))
        {
            CompleteStoppedAttempt(run, snapshot, attempt, context);
        }
    }

    /// <summary>
    /// Runs the Worker monitor beside the watchdog; when the watchdog did not settle the attempt,
    /// the outcome is decided in order: terminal or NeedsReview leaves it, a result.json completes
    /// it, a lost fence is contained, and otherwise an exit without result leads to review or
    /// failure.
    /// </summary>
    private async Task SuperviseAttemptAsync(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        RuntimeContext context,
        ProcessIdentity identity,
        Process worker,
        CancellationToken cancellationToken)
    {
        var monitor = MonitorWorkerAsync(run, snapshot, attempt, context, identity, worker, cancellationToken);
        var handled = await WatchAttemptAsync(run, snapshot, attempt, context, identity, monitor, cancellationToken).ConfigureAwait(false);
        // Awaited so the monitor has finished, and any exception surfaces, before the files are
        // inspected.
        await monitor.ConfigureAwait(false);
        if (handled)
        {
            return;
        }
        var current = _repository.GetRun(run.Id);
        if (current is null || TaskStateMachine.IsTerminal(current.Status) || current.Status == TaskRunStatus.NeedsReview)
        {
            return;
        }
        var resultPath = Path.Combine(context.RuntimeDirectory, "result.json");
        if (File.Exists(resultPath))
        {
            CompleteFromResultFile(current, attempt, resultPath);
            return;
        }
        // When the lease has expired or another attempt holds the key, this attempt must not write
        // an outcome and is contained instead.
        if (!_repository.OwnsAttemptResources(run.Id, attempt.Id, attempt.FenceToken,
                WindowsResourceKey.For(snapshot.Task), DateTimeOffset.UtcNow))
        {
            ContainLostAttemptFence(run, snapshot, attempt, context, identity);
            return;
        }
        // -1 is reported when the process has not exited.
        var exitCode = worker.HasExited ? worker.ExitCode : -1;
        var message = $"The Worker exited with code {exitCode} without writing result.json.";
        // Review instead of failure when reconciling external actions fails or reports an unsafe
        // outcome, or the task's policy requires review; OF-OUTCOME-001 is used only when neither
        // error nor unsafe outcome occurred, i.e. the policy case.
        if (!TryReconcileExternalActions(current, attempt, context, null, out var unsafeOutcome, out var error) || unsafeOutcome
            || ExecutionOutcomePolicy.RequiresReviewAfterUnexpectedWorkerLoss(snapshot.Task))
        {
            _repository.MarkNeedsReviewForAttempt(run.Id, attempt.Id, attempt.FenceToken, error ?? message, new TaskEventRecord
            {
                Level = EventLevel.Error,
                EventCode = "TASK_NEEDS_REVIEW",
                WorkflowRunId = run.WorkflowRunId,
                AttemptId = attempt.Id,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                WorkerPid = identity.ProcessId,
                ErrorCode = error is null && !unsafeOutcome ? "OF-OUTCOME-001" : "OF-EXTERNAL-002",
                ErrorMessage = error ?? message,
                RecoveryPath = context.RecoveryDirectory
            });
            return;
        }
        // The transition starts from the status just read rather than a fixed Running, so a
        // Stalled run also fails here; retry policy applies only if the transition succeeded.
        if (_repository.TransitionAttemptWithEvents(run.Id, attempt.Id, attempt.FenceToken, current.Status, TaskRunStatus.Failed,
            [new TaskEventRecord
            {
                Level = EventLevel.Error,
                EventCode = "TASK_FAILED",
                WorkflowRunId = run.WorkflowRunId,
                AttemptId = attempt.Id,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                WorkerPid = identity.ProcessId,
                ErrorCode = "OF-RESULT-001",
                ErrorMessage = message,
                RecoveryPath = context.RecoveryDirectory
            }],
            "OF-RESULT-001",
            message))
        {
            ApplyRetryOrFailurePolicy(run, snapshot, TaskRunStatus.Failed);
        }
    }

    /// <summary>
    /// Watchdog beside the Worker monitor: cancel requests, inactivity and maximum runtime from
    /// the task, heartbeat bookkeeping and lease renewal every <see cref="AttemptLeaseRenewalInterval"/>.
    /// Returns true when it settled the attempt itself.
    /// </summary>
    private async Task<bool> WatchAttemptAsync(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        RuntimeContext context,
        ProcessIdentity identity,
        Task monitor,
        CancellationToken cancellationToken)
    {
        // A cancel.request file in the runtime folder is one of three cancel signals checked each
        // tick.
        var cancelPath = Path.Combine(context.RuntimeDirectory, "cancel.request");
        var heartbeatPath = Path.Combine(context.RuntimeDirectory, "heartbeat.json");
        var lastRenewal = DateTimeOffset.UtcNow;
        // A recovered attempt resumes from its stored heartbeat; a new one measures inactivity
        // from its start.
        var lastHeartbeat = attempt.LastHeartbeatAtUtc ?? attempt.StartedAtUtc;
        while (!monitor.IsCompleted)
        {
            // Wakes at the next tick or when the monitor ends; WhenAny does not throw when the
            // delay is cancelled, so the next line surfaces shutdown.
            await Task.WhenAny(monitor, Task.Delay(WatchdogInterval, cancellationToken)).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (monitor.IsCompleted)
            {
                break;
            }
            // The Worker is reopened each tick and disposed at the end of the iteration; if it is
            // gone or its start time differs, the tick is skipped and the monitor settles the
            // exit.
            using var worker = OpenWorker(identity);
            if (worker is null)
            {
                continue;
            }
            var now = DateTimeOffset.UtcNow;
            var status = _repository.GetRun(run.Id)?.Status;
            if (_repository.IsTaskCancellationRequested(run.Id) || File.Exists(cancelPath) || status == TaskRunStatus.Cancelling)
            {
                await CancelRequestedAsync(run, snapshot, attempt, context, identity, worker, cancellationToken).ConfigureAwait(false);
                return true;
            }
            if (File.Exists(heartbeatPath))
            {
                try
                {
                    var heartbeat = AtomicJsonFile.Read<HeartbeatDocument>(heartbeatPath);
                    // Only a newer timestamp is kept and stored, so an older file cannot roll the
                    // heartbeat back.
                    if (heartbeat is not null && heartbeat.UpdatedAtUtc > lastHeartbeat)
                    {
                        lastHeartbeat = heartbeat.UpdatedAtUtc;
                        _repository.UpdateAttemptHeartbeat(attempt.Id, lastHeartbeat);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
                {
                    // A heartbeat being replaced is read again on the next tick.
                }
            }
            // Maximum runtime is checked before inactivity. Example: MaxRuntimeMinutes 60 and
            // InactivityTimeoutMinutes 10, started 61 minutes ago with the last heartbeat 12
            // minutes ago, gives OF-WATCHDOG-002.
            var timeoutCode = now - attempt.StartedAtUtc > TimeSpan.FromMinutes(snapshot.Task.MaxRuntimeMinutes)
                ? "OF-WATCHDOG-002"
                : now - lastHeartbeat > TimeSpan.FromMinutes(snapshot.Task.InactivityTimeoutMinutes)
                    ? "OF-WATCHDOG-001"
                    : null;
            // Timeouts act only on a Running or Stalled run; other statuses, such as Cancelling,
            // are left to their own paths.
            if (timeoutCode is not null && status is TaskRunStatus.Running or TaskRunStatus.Stalled)
            {
                _log.Write(EventLevel.Warn, "STALL_DETECTED", $"run={run.Id:D}; attempt={attempt.Id:D}; code={timeoutCode}");
                await HandleStalledAttemptAsync(run, attempt, worker, timeoutCode, context, snapshot, cancellationToken,
                    workerIdentity: identity).ConfigureAwait(false);
                return true;
            }
            // Renewal happens once AttemptLeaseRenewalInterval has passed since the last success,
            // not on every tick.
            if (now - lastRenewal >= AttemptLeaseRenewalInterval)
            {
                // A failed renewal means the fence was lost, so the attempt is contained instead
                // of left running.
                if (!RenewAttemptLease(run, snapshot, attempt, AttemptLeaseDuration, now))
                {
                    ContainLostAttemptFence(run, snapshot, attempt, context, identity);
                    return true;
                }
                lastRenewal = now;
            }
        }
        // A monitor ended by shutdown leaves the attempt to the next start's recovery.
        cancellationToken.ThrowIfCancellationRequested();
        return false;
    }

    /// <summary>
    /// Returns a live handle only when the PID exists, the process has not exited, and its start
    /// time in UTC ticks matches; any mismatch or lookup error yields null, and the caller disposes
    /// the handle.
    /// </summary>
    private static Process? OpenWorker(ProcessIdentity identity)
    {
        try
        {
            var process = Process.GetProcessById(identity.ProcessId);
            if (!process.HasExited && process.StartTime.ToUniversalTime().Ticks == identity.StartTimeUtcTicks)
            {
                return process;
            }
            process.Dispose();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Redacts inline source from the runtime folder when a context is known and from the stored
    /// run, then releases the engine slot if the run has a pool and finally the resources, all
    /// keyed by the attempt's fence token.
    /// </summary>
    private void ReleaseAttempt(TaskRunRecord run, TaskAttemptRecord attempt, RuntimeContext? context)
    {
        if (context is not null)
        {
            RuntimePrivacyService.RedactInlineSource(context);
        }
        _repository.RedactInlineSourceFromCompletedRun(run.Id);
        var pool = EnginePool(run);
        if (pool.Length > 0)
        {
            _repository.ReleaseEngineSlot(run.Id, attempt.Id, attempt.FenceToken, pool);
        }
        _repository.ReleaseResources(run.Id, attempt.Id, attempt.FenceToken);
    }

    /// <summary>
    /// Excel maps to the "excel_vba" pool; any other engine gets an empty string, meaning no slot
    /// is taken.
    /// </summary>
    private static string EnginePool(TaskRunRecord run) =>
        run.Engine == SpreadsheetEngineKind.Excel ? "excel_vba" : "";
}
