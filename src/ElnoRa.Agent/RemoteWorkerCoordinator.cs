/*
 * Runs one cycle at a time of a worker's exchange with a remote controller. Each cycle checks the
 * license, registers a session when there is none and sends a heartbeat when one is due. It then
 * seals and uploads signed results, and finally pulls, verifies and admits signed job commands,
 * acknowledging each one. Session, tenant, schedule and failure state live on the coordinator and
 * change only inside the cycle gate, while status snapshots are published under a separate lock.
 * RemoteWorkerRetryPolicy turns a failure into a backoff delay and an error code, and decides
 * whether the session is discarded or a result is rejected for good.
 */
using System.IO;
using System.Net;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Agent;

/// <summary>
/// Input to each cycle: Status, ActiveWorkers and SchedulerPaused go into the heartbeat,
/// ProductVersion into registration, and SchedulerPaused also skips command polling.
/// </summary>
public sealed record RemoteWorkerAgentState(
    string Status,
    int ActiveWorkers,
    bool SchedulerPaused,
    string ProductVersion);

/// <summary>
/// Immutable snapshot that SetStatus replaces whole; the defaults describe a disabled coordinator,
/// while a new coordinator starts as STARTING.
/// </summary>
public sealed record RemoteWorkerCoordinatorStatus
{
    public bool Enabled { get; init; }

    public string State { get; init; } = "OFF";

    public DateTimeOffset? LastContactUtc { get; init; }

    public string LastError { get; init; } = "";

    public DateTimeOffset? NextRetryUtc { get; init; }

    /// <summary>
    /// Capped at 31 by the coordinator.
    /// </summary>
    public int ConsecutiveFailures { get; init; }
}

public static class RemoteWorkerRetryPolicy
{
    /// <summary>
    /// Applied again after any Retry-After value, so a server hint never pushes the wait past 15
    /// minutes.
    /// </summary>
    public static readonly TimeSpan MaximumDelay = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Base seconds by failure kind, doubled per failure up to 16 times, capped at 900, scaled by
    /// jitter of 0.90 to 1.10, raised to any Retry-After, then clamped to 1..900. Example: a 429 on
    /// the third failure gives 60 × 4 = 240 s, and jitter 5 makes it 240 × 0.95 = 228 s.
    /// </summary>
    public static TimeSpan ComputeDelay(
        Exception exception,
        int consecutiveFailures,
        string stableSeed)
    {
        var attempt = Math.Clamp(consecutiveFailures, 1, 31);
        // Arms match top-down, so 403 and 429 are caught before the general status cases; other
        // 5xx and HTTP errors without a status both get 10 s, and non-HTTP failures get 60 s.
        var baseSeconds = exception switch
        {
            HttpRequestException { StatusCode: HttpStatusCode.Forbidden } => 30,
            HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } => 60,
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.NotFound } => 60,
            HttpRequestException { StatusCode: { } status }
                when (int)status >= 500 => 10,
            HttpRequestException => 10,
            _ => 60
        };
        // attempt 1 → ×1, 2 → ×2, 3 → ×4, 4 → ×8, 5 and later → ×16.
        var multiplier = 1 << Math.Min(attempt - 1, 4);
        var bounded = Math.Min(MaximumDelay.TotalSeconds, baseSeconds * multiplier);
        // The uint cast keeps the remainder non-negative, giving 0..20. The same seed gives the
        // same jitter within a process, so each controller keeps a steady offset.
        var jitterBasisPoints = (int)((uint)StringComparer.Ordinal.GetHashCode(stableSeed ?? "") % 21u);
        var jittered = bounded * (0.9 + jitterBasisPoints / 100d);
        // A server-supplied Retry-After can only lengthen the wait, never shorten it.
        if (exception is RemoteWorkerHttpException { RetryAfter: { } retryAfter })
        {
            jittered = Math.Max(jittered, retryAfter.TotalSeconds);
        }

        // The lower bound of 1 s keeps a failed cycle from retrying at once.
        return TimeSpan.FromSeconds(Math.Min(MaximumDelay.TotalSeconds, Math.Max(1, jittered)));
    }

    /// <summary>
    /// Precedence: a non-blank controller code, then HTTP_ plus the numeric status (a 503 gives
    /// "HTTP_503"), then a license reason code, else the exception type name.
    /// </summary>
    public static string ErrorCode(Exception exception)
    {
        if (exception is RemoteWorkerHttpException controller &&
            !string.IsNullOrWhiteSpace(controller.ControllerCode))
        {
            return controller.ControllerCode;
        }

        if (exception is HttpRequestException { StatusCode: { } status })
        {
            return $"HTTP_{(int)status}";
        }

        return exception is LicenseTokenException licenseException
            ? licenseException.ReasonCode
            : exception.GetType().Name;
    }

    /// <summary>
    /// 401, 403 and 404 make the coordinator drop its session and tenant, so the next cycle
    /// registers again.
    /// </summary>
    public static bool ShouldResetSession(Exception exception)
    {
        return exception is HttpRequestException
        {
            StatusCode: HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden
                or HttpStatusCode.NotFound
        };
    }

    /// <summary>
    /// These failures mean resending the same result cannot succeed, so the upload loop marks it
    /// REMOTE_REJECTED instead of failing the cycle.
    /// </summary>
    public static bool IsPermanentResultRejection(Exception exception)
    {
        return exception is RemoteWorkerHttpException
               {
                   ControllerCode: "RESULT_SIGNATURE_INVALID" or "SIGNED_RESULT_SIGNATURE_INVALID"
               } ||
               exception is HttpRequestException
               {
                   StatusCode: HttpStatusCode.BadRequest
                       or HttpStatusCode.Conflict
                       or HttpStatusCode.RequestEntityTooLarge
                       or HttpStatusCode.UnsupportedMediaType
                       or HttpStatusCode.UnprocessableEntity
               };
    }
}

/// <summary>
/// Not reentrant: concurrent RunCycleAsync calls queue on the cycle gate.
/// </summary>
public sealed class RemoteWorkerCoordinator : IRemoteWorkerCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Serializes cycles; every session, schedule and failure field below is read and written only
    /// while this is held.
    /// </summary>
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    /// <summary>
    /// Guards only _status, so readers of CurrentStatus never wait for a running cycle.
    /// </summary>
    private readonly object _statusGate = new();
    private readonly RemoteWorkerRuntimeConfiguration _configuration;
    private readonly ElnoRaRepository _repository;
    private readonly IRemoteWorkerDeviceAuthority _device;
    private readonly IRemoteWorkerControlClient _client;
    /// <summary>
    /// Empty means no registered session; cleared on license denial and on errors that
    /// ShouldResetSession selects.
    /// </summary>
    private string _workerSessionId = "";
    private string _tenantId = "";
    /// <summary>
    /// MinValue makes the heartbeat and the poll due on the first cycle.
    /// </summary>
    private DateTimeOffset _nextHeartbeatUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _nextPollUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// MinValue means no backoff is active, and SetStatus then reports NextRetryUtc as null.
    /// </summary>
    private DateTimeOffset _nextRetryUtc = DateTimeOffset.MinValue;
    private int _consecutiveFailures;
    private RemoteWorkerCoordinatorStatus _status = new() { Enabled = true, State = "STARTING" };

    /// <summary>
    /// Throws if validation fails or the configuration is disabled, so a coordinator always runs
    /// with an enabled, validated configuration.
    /// </summary>
    public RemoteWorkerCoordinator(
        RemoteWorkerRuntimeConfiguration configuration,
        ElnoRaRepository repository,
        IRemoteWorkerDeviceAuthority device,
        IRemoteWorkerControlClient client)
    {
        configuration.Validate();
        if (!configuration.Enabled)
        {
            throw new ArgumentException("Remote Worker coordinator requires an enabled configuration.", nameof(configuration));
        }

        _configuration = configuration;
        _repository = repository;
        _device = device;
        _client = client;
    }

    public RemoteWorkerCoordinatorStatus CurrentStatus
    {
        // The snapshot is replaced whole rather than mutated, so returning the reference gives a
        // consistent view.
        get { lock (_statusGate) { return _status; } }
    }

    /// <summary>
    /// The same device authority is handed to both the control client and the coordinator. The HTTP
    /// client follows no redirects, allows 10 s to connect and 30 s per request, and resolves paths
    /// against ServiceBaseUri.
    /// </summary>
    public static RemoteWorkerCoordinator Create(
        RemoteWorkerRuntimeConfiguration configuration,
        ElnoRaRepository repository,
        LocalLicenseDecisionSource license)
    {
        var device = new LocalRemoteWorkerDeviceAuthority(license);
        var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        })
        {
            BaseAddress = new Uri(configuration.ServiceBaseUri),
            Timeout = TimeSpan.FromSeconds(30)
        };
        var client = new RemoteWorkerControlClient(http, device, true);
        return new RemoteWorkerCoordinator(configuration, repository, device, client);
    }

    public async Task RunCycleAsync(RemoteWorkerAgentState state, CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before the try block, so the gate is not released
        // without having been taken.
        await _cycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var decision = _device.GetCurrentDecision();
            // Checked before the backoff test, so a license denial is reported even while a retry
            // is pending; it neither throws nor counts as a failure.
            if (!decision.AllowsFeature("remote_worker"))
            {
                _workerSessionId = "";
                _tenantId = "";
                SetStatus("LICENSE_DENIED", null, "remote_worker entitlement is required.");
                return;
            }

            var device = _device.GetSnapshot();
            var now = DateTimeOffset.UtcNow;
            // While backing off, the cycle does nothing, not even heartbeats or uploads.
            if (now < _nextRetryUtc)
            {
                return;
            }

            if (_workerSessionId.Length == 0)
            {
                var taskCatalog = _repository
                    .ListTasks()
                    .Select(task => new RemoteWorkerTaskCatalogItem(
                        task.Id,
                        task.Version,
                        task.Enabled,
                        task.TaskKind.ToString(),
                        task.Engine.ToString()))
                    .ToArray();
                var registration = await _client.RegisterAsync(
                    device,
                    _configuration.ControllerId,
                    state.ProductVersion,
                    taskCatalog,
                    _repository.ListRemoteTaskRegistrations()
                        .Where(item =>
                            item.Payload.Eligible &&
                            item.Payload.DeviceId == device.DeviceId &&
                            !string.IsNullOrWhiteSpace(item.Payload.BindingProfileId) &&
                            DateTimeOffset.Parse(item.Payload.ValidUntil) > now)
                        .Take(200)
                        .ToArray(),
                    cancellationToken).ConfigureAwait(false);
                _workerSessionId = registration.WorkerSessionId;
                _tenantId = registration.TenantId;
                _nextHeartbeatUtc = now.AddSeconds(registration.NextHeartbeatSeconds);
                // Makes a command poll due in this same cycle.
                _nextPollUtc = now;
                ResetFailures();
                SetStatus("CONNECTED", now, "");
            }

            if (now >= _nextHeartbeatUtc)
            {
                // Provisional time, kept if the heartbeat call throws; replaced below by the
                // server's interval.
                _nextHeartbeatUtc = now.AddSeconds(_configuration.HeartbeatIntervalSeconds);
                var heartbeat = await _client.HeartbeatAsync(
                    device,
                    _configuration.ControllerId,
                    _workerSessionId,
                    state.Status,
                    state.ActiveWorkers,
                    state.SchedulerPaused,
                    cancellationToken).ConfigureAwait(false);
                _nextHeartbeatUtc = now.AddSeconds(heartbeat.NextHeartbeatSeconds);
                ResetFailures();
                SetStatus(state.SchedulerPaused ? "PAUSED" : "CONNECTED", now, "");
            }

            // Seals up to 20 finished signed runs per cycle. A SignedProtocolException is logged
            // as an event against that run and the loop goes on, while any other exception fails
            // the cycle.
            var sealingService = new SignedResultPackageService(_repository);
            foreach (var signedJobRunId in _repository.ListTerminalSignedJobRunsWithoutResult(20))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    sealingService.BuildAndSave(
                        signedJobRunId,
                        new SignedResultBuildContextV1
                        {
                            DeviceId = device.DeviceId,
                            DeviceSignerKeyId = device.DeviceKeyId,
                            ControllerId = _configuration.ControllerId,
                            CreatedAtUtc = now
                        },
                        data => _device.Sign(data));
                }
                catch (SignedProtocolException exception)
                {
                    _repository.AddEvent(new TaskEventRecord
                    {
                        TaskRunId = signedJobRunId,
                        TimestampUtc = DateTimeOffset.UtcNow,
                        Level = EventLevel.Error,
                        EventCode = "SIGNED_RESULT_SEAL_REJECTED",
                        ErrorCode = exception.Code
                    });
                }
            }

            // Uploads up to 20 sealed results per cycle. Permanent rejections are recorded with a
            // controller code or an HTTP_ code and skipped. Other errors end the cycle and trigger
            // backoff.
            foreach (var submission in _repository.ListSignedResultsPendingRemoteUpload(20))
            {
                cancellationToken.ThrowIfCancellationRequested();
                RemoteWorkerResultSubmissionReceipt receipt;
                try
                {
                    receipt = await _client.SubmitResultAsync(
                        device,
                        _configuration.ControllerId,
                        _workerSessionId,
                        submission,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (RemoteWorkerHttpException exception)
                    when (RemoteWorkerRetryPolicy.IsPermanentResultRejection(exception))
                {
                    _repository.RecordSignedResultRemoteOutcome(
                        submission.Result.ResultId,
                        "REMOTE_REJECTED",
                        !string.IsNullOrWhiteSpace(exception.ControllerCode)
                            ? exception.ControllerCode
                            : (exception.StatusCode is { } status ? $"HTTP_{(int)status}" : "HTTP_RESULT_REJECTED"),
                        DateTimeOffset.UtcNow);
                    continue;
                }

                // The receipt must match this result before its outcome is stored. An outcome
                // other than ACCEPTED or DUPLICATE throws, which fails the cycle and leaves later
                // results for another try.
                receipt.ValidateForSubmission(submission.Result.ResultId);
                var remoteStatus = receipt.Outcome switch
                {
                    "ACCEPTED" => "REMOTE_ACCEPTED",
                    "DUPLICATE" => "REMOTE_DUPLICATE",
                    _ => throw new InvalidDataException("Remote Worker result receipt outcome is invalid.")
                };
                _repository.RecordSignedResultRemoteOutcome(
                    submission.Result.ResultId,
                    remoteStatus,
                    receipt.StableCode,
                    DateTimeOffset.UtcNow);
            }

            // A paused scheduler still sends heartbeats and uploads results but pulls no new
            // commands.
            if (state.SchedulerPaused || now < _nextPollUtc)
            {
                return;
            }

            // Provisional poll time, kept if the pull throws; replaced by the server's
            // NextPollSeconds.
            _nextPollUtc = now.AddSeconds(_configuration.PollIntervalSeconds);
            var pull = await _client.PullCommandsAsync(
                device,
                _configuration.ControllerId,
                _workerSessionId,
                _configuration.MaximumCommandsPerPoll,
                cancellationToken).ConfigureAwait(false);
            _nextPollUtc = now.AddSeconds(pull.NextPollSeconds);
            ResetFailures();
            SetStatus("CONNECTED", now, "");

            foreach (var jws in pull.CommandJws)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The decision is read again per command, so a license change during the batch
                // applies to the remaining commands.
                var authority = _device.GetCurrentDecision();
                VerifiedSignedJobCommand verified;
                try
                {
                    // Verification binds the command to the trusted keys, this controller, the
                    // registered tenant, this device and the authority's effective time.
                    verified = SignedJobCommandVerifier.Verify(
                        jws,
                        _configuration.TrustedCommandKeySet,
                        _configuration.ControllerId,
                        _tenantId,
                        device.DeviceId,
                        authority.EffectiveNowUtc);
                }
                catch (LicenseTokenException exception)
                {
                    // A command that fails verification is skipped without any acknowledgement,
                    // and only the status records its reason.
                    SetStatus("COMMAND_REJECTED", now, exception.ReasonCode);
                    continue;
                }

                // Pause is read from stored settings here, separately from the pause flag given in
                // state. A pause is reported before a license denial, and either one rejects the
                // command with no task run.
                var localReason = _repository.GetSettings().SchedulerPaused
                    ? "SCHEDULER_PAUSED"
                    : !authority.AllowsFeature("remote_worker")
                        ? "REMOTE_WORKER_LICENSE_DENIED"
                        : "";
                if (localReason.Length > 0)
                {
                    await _client.AcknowledgeAsync(
                        device,
                        _configuration.ControllerId,
                        _workerSessionId,
                        new RemoteWorkerCommandAcknowledgement(
                            verified.CommandId,
                            "REJECTED",
                            null,
                            localReason),
                        cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Execution needs both permission for the requested task and the remote_worker
                // feature. The admission outcome and any task run id are sent back as the
                // acknowledgement.
                var admission = new SignedJobAdmissionService(_repository, null).AcceptRemoteJob(new SignedJobLedgerRequestV1
                {
                    Job = verified.Job,
                    CommandId = verified.CommandId,
                    JobContentHash = verified.JobContentHash,
                    CommandDigest = verified.CommandDigest,
                    ReceivedAtUtc = now
                }, new SignedTaskAuthorizationGateContextV1
                {
                    DeviceId = device.DeviceId,
                    DeviceKeyId = device.DeviceKeyId,
                    LicenseAllowsExecution =
                        authority.CanExecuteRequestedTask &&
                        authority.AllowsFeature("remote_worker"),
                    RequestedScope = SignedTaskExecutionScope.Remote,
                    NowUtc = authority.EffectiveNowUtc
                });
                await _client.AcknowledgeAsync(
                    device,
                    _configuration.ControllerId,
                    _workerSessionId,
                    new RemoteWorkerCommandAcknowledgement(
                        verified.CommandId,
                        admission.Outcome.ToString().ToUpperInvariant(),
                        admission.TaskRunId,
                        admission.ReasonCode),
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
            when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            if (RemoteWorkerRetryPolicy.ShouldResetSession(exception))
            {
                _workerSessionId = "";
                _tenantId = "";
            }

            // Capped at 31, matching the clamp in ComputeDelay.
            _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 31);
            // Seeded with the controller id so the jitter stays steady across failures of one
            // controller.
            _nextRetryUtc = DateTimeOffset.UtcNow.Add(
                RemoteWorkerRetryPolicy.ComputeDelay(exception, _consecutiveFailures, _configuration.ControllerId));
            // LastContactUtc is kept from the previous status. The exception is rethrown so the
            // caller still sees the failure.
            SetStatus("ERROR", null, RemoteWorkerRetryPolicy.ErrorCode(exception));
            throw;
        }
        finally
        {
            _cycleGate.Release();
        }
    }

    /// <summary>
    /// Reads _nextRetryUtc and _consecutiveFailures when called, so callers update those first. A
    /// null contact time keeps the previous one.
    /// </summary>
    private void SetStatus(string state, DateTimeOffset? lastContactUtc, string lastError)
    {
        lock (_statusGate)
        {
            _status = new RemoteWorkerCoordinatorStatus
            {
                Enabled = true,
                State = state,
                LastContactUtc = lastContactUtc ?? _status.LastContactUtc,
                LastError = lastError,
                NextRetryUtc = _nextRetryUtc == DateTimeOffset.MinValue ? null : _nextRetryUtc,
                ConsecutiveFailures = _consecutiveFailures
            };
        }
    }

    /// <summary>
    /// Called after each successful controller call, so one success clears both the backoff and the
    /// failure count.
    /// </summary>
    private void ResetFailures()
    {
        _consecutiveFailures = 0;
        _nextRetryUtc = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Does not wait on the cycle gate before disposing it.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        _cycleGate.Dispose();
        return ValueTask.CompletedTask;
    }
}
