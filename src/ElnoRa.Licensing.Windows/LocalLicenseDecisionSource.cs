/*
 * Decides whether the locally stored license allows work, and issues short-lived execution tickets
 * signed by the device key. Every public entry point that touches the stored envelope takes the
 * in-process _sync lock and then the cross-process named mutex through WithStateLock, so each
 * load, verify, evaluate and occasional save runs as one unit across processes sharing a state
 * path. GetCurrentDecisionUnderStateLock is the shared evaluation path used by status queries,
 * decisions and ticket issuance. Security events live in a separate queue file beside the device
 * key and carry hashed identifiers taken from the verified license.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElnoRa.Licensing.Windows;

public sealed class LocalLicenseDecisionSource : ILicenseExecutionAuthority, ILicenseDecisionSource, IDisposable
{
    private readonly DpapiStateStore<LocalLicenseEnvelope> _state;
    private readonly Es256KeySet? _serverKeys;
    private readonly IDeviceSigningKey _deviceKey;
    private readonly SecurityEventQueue _securityEvents;
    private readonly object _sync = new();
    private readonly System.Threading.Mutex _stateMutex;
    private readonly System.Diagnostics.Stopwatch _session = System.Diagnostics.Stopwatch.StartNew();
    private readonly ValidationSessionClock _validationClock = new();
    private readonly string _expectedIssuer;
    private readonly string _expectedAudience;
    /// <summary>
    /// Starting at MinValue means the first evaluation of a session that reaches the persistence
    /// check saves trusted time; after that, saves are throttled to one per minute.
    /// </summary>
    private DateTimeOffset _lastPersistedAt = DateTimeOffset.MinValue;

    public LocalLicenseDecisionSource(string statePath, string publicKeyFile,
        string deviceKeyDirectory, string installationId, string expectedIssuer, string expectedAudience)
    {
        _state = new DpapiStateStore<LocalLicenseEnvelope>(statePath, "LicenseState");
        _securityEvents = new SecurityEventQueue(Path.Combine(deviceKeyDirectory, "security-events.bin"));
        _deviceKey = new DeviceKeyStore(deviceKeyDirectory, installationId).OpenOrCreate(createIfMissing: true);
        _expectedIssuer = expectedIssuer;
        _expectedAudience = expectedAudience;
        _serverKeys = LicensePublicKeys.Load(publicKeyFile);
        // The mutex name comes from the SHA-256 hex of the upper-cased full path, so processes
        // that spell the same state file with different casing or relative forms share one lock,
        // while different files get different locks. The Local\ prefix limits the name to the
        // current session.
        var pathFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(statePath).ToUpperInvariant())));
        _stateMutex = new System.Threading.Mutex(false, @"Local\ElnoRa.LicenseState." + pathFingerprint);
    }

    public string DeviceKeyId => _deviceKey.KeyId;
    public DeviceKeyProvider DeviceKeyProvider => _deviceKey.Provider;
    public Es256PublicJwk DevicePublicJwk => _deviceKey.PublicJwk;
    /// <summary>
    /// Any failure while reading the queue is reported as no pending events instead of an
    /// exception.
    /// </summary>
    public bool HasPendingSecurityEvents { get { try { return _securityEvents.HasPending(); } catch { return false; } } }
    /// <summary>
    /// An event can only be queued while a verified license is installed, because the license id is
    /// hashed into it. A missing license, unreadable state or failed token check returns false, and
    /// so does a failed enqueue.
    /// </summary>
    public bool QueueSecurityEvent(string eventType, string reasonCode, IReadOnlyDictionary<string, object?>? details = null, string? taskRunId = null)
    {
        OnlineLicenseSnapshot snapshot;
        try { snapshot = GetOnlineLicenseSnapshot(); }
        catch (Exception ex) when (ex is InvalidOperationException or ProtectedStateException or LicenseTokenException) { return false; }
        try
        {
            _securityEvents.Enqueue(new SecurityEventItem
            {
                EventId = Guid.NewGuid(),
                EventType = eventType,
                OccurredAtUtc = DateTimeOffset.UtcNow,
                ReasonCode = reasonCode,
                LicenseIdHash = SecurityEventQueue.HashIdentifier(snapshot.LicenseId),
                TaskRunIdHash = string.IsNullOrWhiteSpace(taskRunId) ? "" : SecurityEventQueue.HashIdentifier(taskRunId!),
                ClientVersion = typeof(LocalLicenseDecisionSource).Assembly.GetName().Version?.ToString(3) ?? "4.0.1",
                Details = details ?? new Dictionary<string, object?>()
            });
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Peek and AcknowledgeSecurityEvents work as a pair: read a batch, then acknowledge it by
    /// event id. Errors in either are swallowed, and a failed peek yields an empty list.
    /// </summary>
    public IReadOnlyList<SecurityEventItem> PeekSecurityEvents(int maximum = 50)
    { try { return _securityEvents.Peek(maximum); } catch { return Array.Empty<SecurityEventItem>(); } }
    public void AcknowledgeSecurityEvents(IEnumerable<Guid> eventIds)
    { try { _securityEvents.Acknowledge(eventIds); } catch { } }
    public LicensePolicyDecision GetCurrentDecision()
    {
        // Every public entry point takes _sync first and the mutex second. Keeping that order
        // everywhere prevents two threads from each holding one lock while waiting for the other.
        lock (_sync) return WithStateLock(GetCurrentDecisionUnderStateLock);
    }

    public LocalLicenseStatusDetails GetStatusDetails()
    {
        lock (_sync) return WithStateLock(() =>
    {
        // The decision is computed first and returned on every branch, so status details always
        // include a decision. Edition, device and timing fields are filled only when both stored
        // tokens verify.
        var decision = GetCurrentDecisionUnderStateLock();
        try
        {
            var snapshot = _state.Load();
            if (snapshot is null || _serverKeys is null)
                return new LocalLicenseStatusDetails { Decision = decision };
            // Both tokens are verified again here so their claims can be read; the decision object
            // does not expose edition or the next validation time.
            var license = StrictJws.Verify<ServerLicenseClaims>(snapshot.LicenseJws, "OFD-LICENSE+jws", _serverKeys);
            var assertion = StrictJws.Verify<ValidationAssertionClaims>(snapshot.ValidationAssertionJws, "OFD-VALIDATION+jws", _serverKeys);
            return new LocalLicenseStatusDetails
            {
                Decision = decision,
                Edition = license.Edition,
                DeviceId = license.DeviceId,
                LastSuccessfulValidationUtc = snapshot.TrustedTime.LastSuccessfulValidationUtc,
                NextValidationAtUtc = DateTimeOffset.FromUnixTimeSeconds(assertion.NextValidationAt)
            };
        }
        catch (Exception ex) when (ex is ProtectedStateException or LicenseTokenException or ArgumentOutOfRangeException)
        {
            // ArgumentOutOfRangeException comes from FromUnixTimeSeconds when the assertion's
            // timestamp lies outside the DateTimeOffset range.
            return new LocalLicenseStatusDetails { Decision = decision };
        }
    });
    }

    public bool IsOnlineValidationDue()
    {
        // GetStatusDetails takes both locks itself. Unknown status, which means no envelope is
        // stored, is never due. An explicit OnlineValidationRequired or a missing next time is due
        // at once. Otherwise validation is due once UTC now reaches NextValidationAtUtc.
        var status = GetStatusDetails();
        if (status.Decision.Status == LicenseStatus.Unknown) return false;
        if (status.Decision.Status == LicenseStatus.OnlineValidationRequired || status.NextValidationAtUtc is null) return true;
        return DateTimeOffset.UtcNow >= status.NextValidationAtUtc.Value;
    }

    public OnlineLicenseSnapshot GetOnlineLicenseSnapshot()
    {
        lock (_sync) return WithStateLock(() =>
    {
        // Unlike the decision path, this method throws when state or keys are missing, and it lets
        // verification failures propagate to the caller.
        var envelope = _state.Load() ?? throw new InvalidOperationException("No activated license is installed.");
        if (_serverKeys is null) throw new InvalidOperationException("No server verification keys are installed.");
        var license = StrictJws.Verify<ServerLicenseClaims>(envelope.LicenseJws, "OFD-LICENSE+jws", _serverKeys);
        var assertion = StrictJws.Verify<ValidationAssertionClaims>(envelope.ValidationAssertionJws, "OFD-VALIDATION+jws", _serverKeys);
        return new OnlineLicenseSnapshot
        {
            LicenseJws = envelope.LicenseJws,
            LicenseId = license.LicenseId,
            DeviceId = license.DeviceId,
            LastValidationId = assertion.ValidationId,
            MaximumTrustedUtc = envelope.TrustedTime.MaximumTrustedUtc
        };
    });
    }

    public void InstallValidatedEntitlement(string licenseJws, string validationAssertionJws, DateTimeOffset serverTimeUtc)
    {
        lock (_sync) WithStateLock(() =>
        {
            InstallValidatedEntitlementUnderStateLock(licenseJws, validationAssertionJws, serverTimeUtc);
            return true;
        });
    }

    private void InstallValidatedEntitlementUnderStateLock(string licenseJws, string validationAssertionJws, DateTimeOffset serverTimeUtc)
    {
        if (_serverKeys is null) throw new InvalidOperationException("No server verification keys are installed.");
        // Trusted time restarts from the server's time with sequence 1, and the local clock is
        // recorded as the last successful validation.
        var trustedTime = new TrustedTimeState
        {
            MaximumTrustedUtc = serverTimeUtc,
            LastServerUtc = serverTimeUtc,
            LastSuccessfulValidationUtc = DateTimeOffset.UtcNow,
            StateSequence = 1
        };
        var license = StrictJws.Verify<ServerLicenseClaims>(licenseJws, "OFD-LICENSE+jws", _serverKeys);
        var envelope = new LocalLicenseEnvelope
        {
            LicenseJws = licenseJws,
            ValidationAssertionJws = validationAssertionJws,
            DeviceKeyId = _deviceKey.KeyId,
            TrustedTime = trustedTime,
            EntitlementRevision = license.EntitlementRevision
        };
        // The new tokens are evaluated through the same TrustedTime and LicensePolicy path as
        // stored state, before anything is saved. A rejected entitlement throws at the next check
        // and leaves the previous envelope untouched.
        var observed = TrustedTime.Evaluate(trustedTime, new TrustedTimeObservation
        {
            SystemUtc = DateTimeOffset.UtcNow,
            SessionMonotonicElapsed = _validationClock.ElapsedSinceObservation(validationAssertionJws,
                _session.Elapsed)
        });
        var decision = LicensePolicy.Evaluate(licenseJws, validationAssertionJws, _serverKeys,
            _expectedIssuer, _expectedAudience, _deviceKey.KeyId, observed);
        if (!decision.CanStartNewTask)
            throw new LicenseTokenException("OF-LIC-INSTALL-001", $"Entitlement was not accepted: {decision.Status}/{decision.Reason}");
        _state.Save(envelope);
        // Recording the save time stops the next decision from rewriting the state that was just
        // stored.
        _lastPersistedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Signs with the device key without taking either lock.
    /// </summary>
    public byte[] SignDeviceProofInput(ReadOnlySpan<byte> signingInput) => _deviceKey.Sign(signingInput);
    public ExecutionAuthorizationMaterial CreateExecutionAuthorization(ExecutionAuthorizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_sync) return WithStateLock(() =>
        {
        // A request must use protocol 2, a positive worker pid and start ticks, a 64-character
        // context hash (the hex length of a SHA-256 digest) and at least one feature.
        if (request.ProtocolVersion != 2 || request.WorkerPid <= 0 || request.WorkerStartTicks <= 0 ||
            request.ContextSha256.Length != 64 || request.RequiredFeatures.Count == 0)
            throw new LicenseTokenException("OF-LIC-EXEC-002", "Execution authorization request is invalid.");
        // The feature check runs on the live decision before the envelope is loaded for signing,
        // so an unlicensed request never produces a ticket.
        var decision = LicensePolicy.EnforceTask(GetCurrentDecisionUnderStateLock(), request.RequiredFeatures, 0);
        if (!decision.CanExecuteRequestedTask)
            throw new LicenseTokenException("OF-LIC-EXEC-003", $"Execution is not licensed: {decision.Status}/{decision.Reason}.");
        var envelope = _state.Load() ?? throw new LicenseTokenException("OF-LIC-EXEC-004", "Validated local entitlement is missing.");
        if (_serverKeys is null) throw new LicenseTokenException("OF-LIC-EXEC-005", "Server verification keys are missing.");
        var license = StrictJws.Verify<ServerLicenseClaims>(envelope.LicenseJws, "OFD-LICENSE+jws", _serverKeys);
        var now = DateTimeOffset.UtcNow;
        var issuedAt = now.ToUnixTimeSeconds();
        // Sorting case-insensitively gives the same claim order however the caller lists the
        // features. Duplicates are kept.
        var features = request.RequiredFeatures.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
        // The ticket is valid from 5 seconds before issue until 120 seconds after, so issuing at
        // 1000 gives a not-before of 995 and an expiry of 1120. The jti is 32 random bytes in
        // base64url. The device key signs the ticket, so DevicePublicJwk is returned with it for
        // verification.
        var ticket = StrictJws.Sign<ExecutionTicketClaims>(new ExecutionTicketClaims
        {
            LicenseId = license.LicenseId,
            DeviceId = license.DeviceId,
            TaskRunId = request.TaskRunId,
            AttemptId = request.AttemptId,
            Engine = request.Engine,
            Features = features,
            ContextSha256 = request.ContextSha256,
            WorkerPid = request.WorkerPid,
            WorkerStartTicks = request.WorkerStartTicks,
            IssuedAt = issuedAt,
            NotBefore = issuedAt - 5,
            ExpiresAt = issuedAt + 120,
            Jti = StrictJws.EncodeBase64Url(RandomNumberGenerator.GetBytes(32)),
            ProtocolVersion = request.ProtocolVersion
        }, "OFD-EXECUTION-TICKET+jws", _deviceKey.KeyId, data => _deviceKey.Sign(data));
        return new ExecutionAuthorizationMaterial
        {
            LicenseJws = envelope.LicenseJws,
            ValidationAssertionJws = envelope.ValidationAssertionJws,
            ExecutionTicketJws = ticket,
            DevicePublicJwk = _deviceKey.PublicJwk,
            ProtocolVersion = request.ProtocolVersion
        };
    });
    }

    public void Dispose()
    {
        _securityEvents.Dispose();
        _deviceKey.Dispose();
        _stateMutex.Dispose();
    }

    /// <summary>
    /// The caller must hold the state lock, because this method may save the envelope.
    /// </summary>
    private LicensePolicyDecision GetCurrentDecisionUnderStateLock()
    {
        LocalLicenseEnvelope? envelope;
        // A ProtectedStateException from the store yields TamperDetected, while an absent envelope
        // yields Unknown with NoEntitlement.
        try { envelope = _state.Load(); }
        catch (ProtectedStateException) { return Denied(LicenseStatus.TamperDetected, LicenseDenialReason.ClockRollbackDetected); }
        if (envelope is null) return Denied(LicenseStatus.Unknown, LicenseDenialReason.NoEntitlement);
        if (_serverKeys is null) return Denied(LicenseStatus.TamperDetected, LicenseDenialReason.ClockRollbackDetected);
        // The stored envelope is tied to the device key id that installed it, compared ordinally;
        // a different key denies with DeviceMismatch.
        if (!string.Equals(envelope.DeviceKeyId, _deviceKey.KeyId, StringComparison.Ordinal))
            return Denied(LicenseStatus.DeviceMismatch, LicenseDenialReason.DeviceMismatch);
        // Wall-clock time and the session stopwatch reading are both passed, so
        // TrustedTime.Evaluate has a monotonic measure alongside the system clock.
        var observed = TrustedTime.Evaluate(envelope.TrustedTime, new TrustedTimeObservation
        {
            SystemUtc = DateTimeOffset.UtcNow,
            SessionMonotonicElapsed = _validationClock.ElapsedSinceObservation(envelope.ValidationAssertionJws,
                _session.Elapsed)
        });
        var decision = LicensePolicy.Evaluate(envelope.LicenseJws, envelope.ValidationAssertionJws, _serverKeys,
            _expectedIssuer, _expectedAudience, _deviceKey.KeyId, observed);
        // Trusted time advances in memory on every evaluation, but it is saved at most once a
        // minute. With decisions at 10:00:00, 10:00:30 and 10:01:05, only the first and third
        // save. The save happens whether or not the decision allows work, and it replaces only
        // TrustedTime.
        if (DateTimeOffset.UtcNow - _lastPersistedAt >= TimeSpan.FromMinutes(1))
        {
            _state.Save(envelope with { TrustedTime = observed.NextState });
            _lastPersistedAt = DateTimeOffset.UtcNow;
        }
        return decision;
    }

    private T WithStateLock<T>(Func<T> action)
    {
        var owned = false;
        try
        {
            // A wait that ends in AbandonedMutexException still grants ownership; the previous
            // holder exited without releasing. Ownership is therefore kept, and finally releases
            // it.
            try { owned = _stateMutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { owned = true; }
            // After 10 seconds without the mutex the call fails with IOException, and the action
            // never runs.
            if (!owned) throw new IOException("Timed out acquiring the license-state lock.");
            return action();
        }
        finally { if (owned) _stateMutex.ReleaseMutex(); }
    }

    /// <summary>
    /// A denial carries an empty case-insensitive feature set and zero concurrent tasks, so it
    /// grants nothing.
    /// </summary>
    private static LicensePolicyDecision Denied(LicenseStatus status, LicenseDenialReason reason)
    { return new LicensePolicyDecision { Status = status, Reason = reason, EffectiveNowUtc = DateTimeOffset.UtcNow,
        Features = new HashSet<string>(StringComparer.OrdinalIgnoreCase), MaxConcurrentTasks = 0 }; }
}
