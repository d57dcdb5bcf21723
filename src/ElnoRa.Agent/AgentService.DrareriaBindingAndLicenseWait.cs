/*
 * Binds a DRARERIA run to its runtime facts before the worker starts, checks the signed-task gate,
 * launches the worker process, publishes agent status, moves runs between Ready and
 * WaitingForLicense, and shuts the service down. RecordDrareriaBindingAndShadowDecision loads or
 * builds the run intent and stores it. It computes a bound snapshot and rewrites context.json. It
 * then takes one of three paths: a controlled stage-five plan, a log-only observation, or a
 * cold-start shadow decision. StartWorker passes that same context.json path to the worker, so
 * every rewrite here changes what the worker reads. The license-wait methods rely on conditional
 * repository transitions, so a run already moved by another caller is left alone. DisposeAsync
 * cancels the shared shutdown source, waits briefly for background tasks, and disposes the
 * repository.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing.Windows;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

public sealed partial class AgentService : IAsyncDisposable
{
    private static readonly TimeSpan AttemptLeaseDuration = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Four 30-second renewal intervals fit inside one two-minute attempt lease.
    /// </summary>
    private static readonly TimeSpan AttemptLeaseRenewalInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The commit lease is five times the ordinary attempt lease.
    /// </summary>
    private static readonly TimeSpan AttemptCommitLeaseDuration = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Validates first-observation DRARERIA facts after resource ownership exists. Runtime/manifest
    /// drift is not self-healing and must fail the attempt instead of silently rebinding a paid run.
    /// </summary>
    private RuntimeContext RecordDrareriaBindingAndShadowDecision(TaskRunRecord run, TaskRunSnapshot snapshot, RuntimeContext context, AppSettings settings, Licensing.LicensePolicyDecision licenseDecision)
    {
        // Declared outside the try so the catch can tell whether the intent was OFL. A fault
        // raised before the intent is known is treated as non-OFL and only recorded as a warning.
        var observeBinding = false;
        try
        {
            // Prefers the intent already stored for this run. Otherwise it builds one stamped with
            // the snapshot's creation time rather than the current attempt's time.
            var intent = _repository.GetDrareriaRunIntent(run.Id)
                ?? DrareriaRunBindingService.BuildIntent(snapshot, run.ScheduleId, snapshot.CreatedAtUtc);
            // Only an engine policy source that exactly equals "ofl" (case-sensitive) makes
            // binding faults fatal; the catch rethrows for these and swallows the rest.
            observeBinding = intent.EnginePolicy.Source == "ofl";
            // Called for both a reloaded intent and a freshly built one.
            _repository.AddDrareriaRunIntent(intent);

            // Matches the capability entry to the context engine by case-insensitive name. The
            // result is null when no entry exists, and BuildBound receives it either way.
            var status = _repository.ListEngineCapabilities().FirstOrDefault(item => string.Equals(item.EngineName, context.Engine.ToString(), StringComparison.OrdinalIgnoreCase));
            // The policy provider already verified the live spreadsheet manifest. Keep that
            // provenance unchanged; referencing the optional WPS manifest must not discard it.
            var bound = DrareriaRunBindingService.BuildBound(snapshot, intent, context, status, DateTimeOffset.UtcNow, true);
            // Copies the context record with the bound hash and reliability contract, then
            // persists it. Once this line runs, the method returns the bound context even if a
            // later step fails non-fatally.
            context = context with { DrareriaBoundSnapshotHash = bound.ContentHash, DrareriaReliabilityContract = bound.ReliabilityContract };
            AtomicJsonFile.Write(Path.Combine(context.RuntimeDirectory, "context.json"), context);

            // Routing is controlled only for OFL intents under Auto, or under Allowed when the
            // normalized preferred engine differs from the bound engine. For example, Allowed with
            // a preferred engine that normalizes to the bound engine gives false, and no
            // cross-engine planning is attempted.
            var controlledByIntent = observeBinding && (intent.EnginePolicy.Mode == DrareriaEnginePolicyMode.Auto ||
                (intent.EnginePolicy.Mode == DrareriaEnginePolicyMode.Allowed && DrareriaEngineIds.Normalize(intent.EnginePolicy.PreferredEngine) != bound.Engine));
            // A controlled intent always has observeBinding true, so this exception is rethrown by
            // the catch and fails the attempt.
            if (controlledByIntent && _drareriaStageFivePlanProvider is null)
            {
                throw new InvalidDataException("DRARERIA_NO_ADMISSIBLE_ROUTE: no trusted stage-5 plan provider is configured.");
            }
            // A cold process cannot fabricate trustworthy historical evidence. The full
            // coordinator audits the same immutable intent, runtime facts, license decision,
            // and implementation declarations before any controlled cross-engine launch.
            if (_drareriaStageFivePlanProvider is not null
                && settings.DrareriaRouteDecisionMode is DrareriaControlMode.Controlled
                && controlledByIntent)
            {
                var planMaterial = _drareriaStageFivePlanProvider.GetMaterial(new DrareriaStageFivePlanProviderContext
                {
                    Run = run, Snapshot = snapshot, RuntimeContext = context, Settings = settings,
                    LicenseDecision = licenseDecision, Intent = intent, ProvisionalBound = bound
                });
                if (planMaterial is null)
                {
                    throw new InvalidDataException("DRARERIA_NO_ADMISSIBLE_ROUTE: the trusted plan provider found no eligible route.");
                }
                // Only a target engine of "excel_vba" maps to a license feature. Any other target
                // leaves the feature empty, which later forces LicenseAuthorized and
                // ExecutionTicketIssuerSupportsTargetEngine to false.
                var targetFeature = planMaterial.TargetRegistration.Engine == "excel_vba" ? "excel" : "";
                var now = DateTimeOffset.UtcNow;
                // Resource ownership is checked at the same captured time used for the recovery
                // proof and the planner record.
                var resourcesOwned = _repository.OwnsResources(run.Id, WindowsResourceKey.For(snapshot.Task), now);
                // Path, upstream and recovery checks are computed locally and then combined with
                // what the provider reports.
                var pathsVerified = StageFivePathsWithinBoundary(snapshot, context);
                var upstreamVerified = StageFiveUpstreamArtifactsCommitted(intent);
                var recoveryVerified = StageFiveRecoveryPointVerified(
                    planMaterial.RecoveryPointProof, run.Id, context.AttemptId,
                    bound.ContentHash, planMaterial.TargetRegistration.ContentHash,
                    context.RecoveryDirectory, now);
                // Each provider-reported fact is ANDed with its local check, so the provider can
                // only lower a fact, never raise it. Compensation also requires the target's
                // checkpoint support, and RequestsAutomaticRetry comes from the task's retry count
                // alone.
                var runtimeFacts = planMaterial.RuntimeFacts with
                {
                    PathsWithinBoundary = planMaterial.RuntimeFacts.PathsWithinBoundary && pathsVerified,
                    ResourcesAvailable = planMaterial.RuntimeFacts.ResourcesAvailable && resourcesOwned,
                    UpstreamArtifactsCommitted = planMaterial.RuntimeFacts.UpstreamArtifactsCommitted && upstreamVerified,
                    RecoveryPointAvailable = planMaterial.RuntimeFacts.RecoveryPointAvailable && recoveryVerified,
                    CompensationAvailable = planMaterial.RuntimeFacts.CompensationAvailable
                        && planMaterial.TargetRegistration.ReliabilityContract.SupportsCheckpoint,
                    RequestsAutomaticRetry = snapshot.Task.RetryCount > 0
                };
                // Live evidence counts as current only when its timestamp is set and lies within 5
                // seconds either side of now, and both observed hashes match the target
                // registration. For example, evidence evaluated 3 s ago passes, while evidence
                // from 6 s ago fails.
                var currentObservation = runtimeFacts.EvaluatedAtUtc != default
                    && runtimeFacts.EvaluatedAtUtc <= now.AddSeconds(5)
                    && now - runtimeFacts.EvaluatedAtUtc <= TimeSpan.FromSeconds(5)
                    && runtimeFacts.ObservedAssetHash == planMaterial.TargetRegistration.AssetHash
                    && runtimeFacts.ObservedManifestHash == planMaterial.TargetRegistration.ManifestHash;
                // The planner receives every trust input together with the kill switches and mode
                // flags. Without a scope grant, successful shadow observations count as 0, and
                // license authorization needs a non-empty feature that the decision both permits
                // and lists.
                var plan = DrareriaStageFiveExecutionPlanner.Build(new()
                {
                    Intent = intent,
                    ProvisionalBound = bound,
                    SourceRegistration = planMaterial.SourceRegistration,
                    TargetRegistration = planMaterial.TargetRegistration,
                    EquivalenceCertificate = planMaterial.EquivalenceCertificate,
                    CertificateTrustedKey = planMaterial.CertificateTrustedKey,
                    BuilderTrustedKey = planMaterial.BuilderTrustedKey,
                    PolicyScopeGrant = planMaterial.PolicyScopeGrant,
                    PolicyScopeTrustedKey = planMaterial.PolicyScopeTrustedKey,
                    RuntimeFacts = runtimeFacts,
                    Model = planMaterial.Model,
                    ActualRouteId = DrareriaRunBindingService.RouteId(bound),
                    RouteMode = settings.DrareriaRouteDecisionMode,
                    ShadowEnabled = settings.DrareriaCrossEngineShadowEnabled,
                    ControlledEnabled = settings.DrareriaCrossEngineControlledEnabled,
                    CrossEngineKillSwitchEngaged = settings.DrareriaCrossEngineKillSwitchEngaged,
                    GlobalKillSwitchEngaged = settings.DrareriaKillSwitchEngaged,
                    R2Enabled = settings.DrareriaCrossEngineR2Enabled,
                    MinimumShadowObservations = settings.DrareriaCrossEngineMinimumShadowObservations,
                    SuccessfulShadowObservations = planMaterial.PolicyScopeGrant?.SuccessfulShadowObservations ?? 0,
                    LicenseAuthorized = targetFeature.Length > 0 && licenseDecision.CanExecuteRequestedTask
                        && licenseDecision.Features.Contains(targetFeature),
                    LiveEvidenceReverified = currentObservation,
                    RecoveryPointProof = planMaterial.RecoveryPointProof,
                    RecoveryPointRoot = context.RecoveryDirectory,
                    RecordedAtUtc = now
                });
                // Only an excel_vba target gets the configured Excel concurrency limit; any other
                // target passes 0 as the limit.
                var targetConcurrency = plan.ExecutableBound?.Engine == "excel_vba"
                    ? settings.ExcelMaxConcurrency : 0;
                // The active-run count given to license enforcement is for the current context
                // engine, not the planned target engine.
                var license = LicensePolicy.EnforceTask(licenseDecision,
                    targetFeature.Length == 0 ? [] : [targetFeature],
                    _repository.ListActiveRuns().Count(item => item.Engine == context.Engine));
                // A slot is requested only when the plan has an executable bound. It is held for
                // the task's maximum runtime plus 10 minutes, so a 30-minute task holds it for 40
                // minutes.
                var concurrencyAvailable = plan.ExecutableBound is not null
                    && _repository.TryAcquireEngineSlot(run.Id, plan.ExecutableBound.Engine,
                        targetConcurrency, TimeSpan.FromMinutes(snapshot.Task.MaxRuntimeMinutes + 10));
                // After a slot on a different engine is acquired, the slot held for the original
                // bound engine is released so the run does not hold two.
                if (concurrencyAvailable && plan.ExecutableBound is not null && plan.ExecutableBound.Engine != bound.Engine)
                {
                    _repository.ReleaseEngineSlot(run.Id, bound.Engine);
                }
                // Ownership is re-read after slot acquisition, still using the earlier captured
                // time.
                var activationFacts = new DrareriaStageFiveRuntimeActivationFacts
                {
                    LicensedFeatures = licenseDecision.Features,
                    TargetEngineConcurrencyAvailable = concurrencyAvailable,
                    ResourcesStillOwned = _repository.OwnsResources(
                        run.Id, WindowsResourceKey.For(snapshot.Task), now),
                    ExecutionTicketIssuerSupportsTargetEngine = targetFeature.Length > 0 && license.CanExecuteRequestedTask,
                    LivePolicyReverified = true
                };
                // Apply decides whether the plan actually changes the runtime topology. Its
                // Applied flag and reason codes drive the outcome below.
                var topology = DrareriaStageFiveRuntimeBindingService.Apply(context, plan, activationFacts);
                // Registrations, model, decision, candidate snapshot and plan are all persisted
                // before the admission check, so a denied plan is still on record.
                _repository.AddDrareriaImplementationRegistration(planMaterial.SourceRegistration);
                _repository.AddDrareriaImplementationRegistration(planMaterial.TargetRegistration);
                // The equivalence certificate is stored only for a cross-engine route whose seal
                // verifies and whose signature is non-blank.
                if (plan.Candidate.IsCrossEngineRoute && planMaterial.EquivalenceCertificate is not null
                    && DrareriaStageFiveContractBuilder.VerifySeal(planMaterial.EquivalenceCertificate)
                    && !string.IsNullOrWhiteSpace(planMaterial.EquivalenceCertificate.Signature))
                {
                    _repository.AddDrareriaEngineEquivalenceCertificate(planMaterial.EquivalenceCertificate);
                }
                _repository.SaveDrareriaModel(plan.Model);
                _repository.AddDrareriaDecision(plan.Decision);
                _repository.AddDrareriaCandidateRouteSnapshot(plan.Decision.DecisionId, plan.Candidate,
                    plan.TargetRegistrationDigest, plan.EquivalenceCertificateDigest, plan.Decision.RecordedAtUtc);
                _repository.AddDrareriaStageFiveExecutionPlan(plan);
                // Switching needs three things at once: an applied topology, an executable bound,
                // and an admission for the plan's own candidate route.
                if (topology.Applied && plan.ExecutableBound is not null
                    && plan.Decision.Admissions.Any(item => item.RouteId == plan.Candidate.RouteId && item.Admitted))
                {
                    _repository.AddDrareriaBoundSnapshot(plan.ExecutableBound);
                    // Starts from the topology's context and marks the plan as required, with its
                    // id and hash, so the worker can tie execution to this exact plan.
                    context = topology.Context with
                    {
                        DrareriaStageFivePlanRequired = true,
                        DrareriaStageFivePlanId = plan.PlanId,
                        DrareriaStageFivePlanHash = plan.ContentHash
                    };
                    AtomicJsonFile.Write(Path.Combine(context.RuntimeDirectory, "context.json"), context);
                    _repository.AddEvent(new TaskEventRecord
                    {
                        EventCode = "DRARERIA_SHADOW_DECISION_RECORDED", WorkflowRunId = run.WorkflowRunId,
                        TaskRunId = run.Id, AttemptId = context.AttemptId, TaskName = run.TaskName,
                        Engine = context.Engine.ToString(), DrareriaDecisionId = plan.Decision.DecisionId,
                        DrareriaHardGatePassed = true, DrareriaReasonCodes = plan.ReasonCodes,
                        RecommendedAction = plan.Candidate.RouteId,
                        Action = $"controlled-bound={plan.ExecutableBound.SnapshotId}; rollback={plan.RollbackBoundSnapshotHash}"
                    });
                    return context;
                }
                // Merges plan and topology codes, removes duplicates and sorts them ordinally so
                // the event and message are stable. For example, ["B","A"] and ["A","C"] become
                // "A,B,C".
                var denialCodes = plan.ReasonCodes.Concat(topology.ReasonCodes).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToArray();
                _repository.AddEvent(new TaskEventRecord
                {
                    Level = EventLevel.Error, EventCode = "DRARERIA_OBSERVATION_FAILED", WorkflowRunId = run.WorkflowRunId,
                    TaskRunId = run.Id, AttemptId = context.AttemptId, TaskName = run.TaskName,
                    Engine = context.Engine.ToString(), DrareriaDecisionId = plan.Decision.DecisionId,
                    DrareriaHardGatePassed = false, DrareriaReasonCodes = denialCodes,
                    ErrorCode = "DRARERIA_NO_ADMISSIBLE_ROUTE",
                    ErrorMessage = "DRARERIA controlled route admission was denied.",
                    RecommendedAction = "manual-review"
                });
                // Because controlled routing implies an OFL intent, the catch rethrows this and
                // the attempt fails.
                throw new InvalidDataException($"DRARERIA_NO_ADMISSIBLE_ROUTE: {string.Join(',', denialCodes)}");
            }
            // Reached with a provider present but a mode other than Controlled. An OFL
            // Allowed/Auto intent then still needs at least Observe mode.
            if (controlledByIntent && settings.DrareriaRouteDecisionMode < DrareriaControlMode.Observe)
            {
                throw new InvalidDataException("DRARERIA_NO_ADMISSIBLE_ROUTE: an OFL allowed/auto policy requires the DRARERIA route admission gate.");
            }
            // Ordinary-user mode deliberately starts no shadow-observation coordinator. It
            // keeps the immutable run intent above while skipping the full active history audit.
            if (settings.DrareriaRouteDecisionMode == DrareriaControlMode.Off && settings.DrareriaUiErrorControlMode < DrareriaControlMode.Advisory)
            {
                _log.Write(EventLevel.Info, "DRARERIA_RUN_BINDING_OBSERVED", $"run={run.Id:D}; attempt={context.AttemptId:D}; status={bound.AuthorizationStatus}; hash={bound.ContentHash}");
                return context;
            }
            // Any other mode below Observe also only logs the binding.
            if (settings.DrareriaRouteDecisionMode < DrareriaControlMode.Observe)
            {
                _log.Write(EventLevel.Info, "DRARERIA_RUN_BINDING_OBSERVED", $"run={run.Id:D}; attempt={context.AttemptId:D}; status={bound.AuthorizationStatus}; hash={bound.ContentHash}");
                return context;
            }

            _log.Write(EventLevel.Info, "DRARERIA_RUN_BINDING_OBSERVED", $"run={run.Id:D}; attempt={context.AttemptId:D}; status={bound.AuthorizationStatus}; hash={bound.ContentHash}");
            // At Observe or above, a cold-start model is built for the actual route alone, and the
            // decision weighs that single candidate.
            var actualRouteId = DrareriaRunBindingService.RouteId(bound);
            var model = DrareriaRunBindingService.BuildColdStartModel(actualRouteId, DateTimeOffset.UtcNow);
            _repository.SaveDrareriaModel(model);
            var decision = DrareriaRouteDecisionAlgorithm.Decide(new DrareriaRouteDecisionInput
            {
                Mode = settings.DrareriaRouteDecisionMode, Intent = intent, Bound = bound, Model = model,
                Candidates = [DrareriaRunBindingService.BuildActualCandidate(snapshot, bound, actualRouteId)],
                ActualRouteId = actualRouteId, RecordedAtUtc = DateTimeOffset.UtcNow
            });
            _repository.AddDrareriaDecision(decision);
            // For OFL intents, a decision with no admitted route fails the attempt. Non-OFL runs
            // record the event whatever the admissions.
            if (observeBinding && !decision.Admissions.Any(item => item.Admitted))
            {
                throw new InvalidDataException("DRARERIA_NO_ADMISSIBLE_ROUTE: the OFL intent has no admissible execution route.");
            }
            // This event takes the engine from the run record, whereas the controlled branch uses
            // the context engine.
            _repository.AddEvent(new TaskEventRecord
            {
                EventCode = "DRARERIA_SHADOW_DECISION_RECORDED", WorkflowRunId = run.WorkflowRunId,
                TaskRunId = run.Id, AttemptId = context.AttemptId, TaskName = run.TaskName,
                Engine = run.Engine.ToString(), DrareriaDecisionId = decision.DecisionId,
                DrareriaHardGatePassed = decision.Admissions.Any(item => item.Admitted),
                DrareriaReasonCodes = decision.ReasonCodes,
                RecommendedAction = decision.RecommendedRouteId,
                Action = $"actual={decision.ActualRouteId}; recommended={decision.RecommendedRouteId}"
            });
        }
        // Record observation/policy faults without changing the otherwise valid execution result.
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // OFL binding faults are never downgraded to warnings.
            if (observeBinding) { throw; }
            // The message is redacted before storage. A failure to record the warning is swallowed
            // so the run's otherwise valid result stands.
            try { _repository.AddEvent(new TaskEventRecord { Level = EventLevel.Warn, EventCode = "DRARERIA_OBSERVATION_FAILED", WorkflowRunId = run.WorkflowRunId, TaskRunId = run.Id, AttemptId = context.AttemptId, TaskName = run.TaskName, Engine = run.Engine.ToString(), ErrorMessage = SecretRedactor.Redact(ex.Message) }); }
            catch (Exception recordException) when (recordException is IOException or UnauthorizedAccessException or InvalidOperationException) { }
            // The log write is guarded separately, so a logging failure cannot mask the recorded
            // event.
            try { _log.Write(EventLevel.Warn, "DRARERIA_OBSERVATION_FAILED", $"run={run.Id:D}; attempt={context.AttemptId:D}; {SecretRedactor.Redact(ex.Message)}"); }
            catch (Exception logException) when (logException is IOException or UnauthorizedAccessException) { }
        }

        // Returns the latest context. After a swallowed fault this may already carry the bound
        // hash written earlier.
        return context;
    }

    private void RequireSignedTaskGate(Guid taskRunId, Core.SignedTaskAuthorizationGateStage stage)
    {
        // Runs without a signed bound snapshot skip the gate entirely.
        var binding = _repository.GetSignedBoundRunSnapshot(taskRunId);
        if (binding is null) { return; }
        var license = _license.GetCurrentDecision();
        var deviceId = binding.DeviceId;
        var deviceKeyId = binding.DeviceKeyId;
        // With a LocalLicenseDecisionSource, the live device id and key id replace those stored in
        // the binding.
        if (_license is Licensing.Windows.LocalLicenseDecisionSource licensingSource)
        {
            var details = licensingSource.GetStatusDetails();
            deviceId = details.DeviceId;
            deviceKeyId = licensingSource.DeviceKeyId;
        }
        // Execution is allowed by license only when the source is local and the current decision
        // permits the task.
        var decision = new SignedTaskAuthorizationService(_repository).EvaluateRun(taskRunId, stage,
            new SignedTaskAuthorizationGateContextV1
            {
                DeviceId = deviceId,
                DeviceKeyId = deviceKeyId,
                LicenseAllowsExecution = _license is LocalLicenseDecisionSource && license.CanExecuteRequestedTask,
                NowUtc = DateTimeOffset.UtcNow
            });
        if (!decision.Allowed)
        {
            // A denial surfaces as a SignedProtocolException carrying the decision's stable code.
            throw new Core.SignedProtocolException(decision.StableCode,
                $"Signed task gate {stage} denied: {decision.Reason}");
        }
    }

    /// <summary>
    /// Checks the edition policy and the worker file before launching. The worker gets the
    /// context.json path and pipe name, with the application base directory as its working
    /// directory.
    /// </summary>
    private Process StartWorker(RuntimeContext context, string pipeName)
    {
        EnglishEditionRuntimePolicy.EnsureSupported(context);
        if (!File.Exists(_workerExecutable)) { throw new FileNotFoundException("TaskWorker does not exist.", _workerExecutable); }
        return SecureChildProcessLauncher.StartPluginCompatibleWorker(_workerExecutable,
        [
            "--context", Path.Combine(context.RuntimeDirectory, "context.json"), "--pipe", pipeName
        ], AppContext.BaseDirectory);
    }

    private void WriteStatus(string status)
    {
        // Falls back to a default connector status when no remote worker coordinator exists.
        var connector = _remoteWorkerCoordinator?.CurrentStatus ?? new RemoteWorkerCoordinatorStatus();
        // ActiveWorkers is the number of controllers currently tracked. The status file is written
        // atomically, so readers never see a partial document.
        AtomicJsonFile.Write(_paths.AgentStatusPath, new AgentStatusDocument { Status = status,
            ProcessId = Environment.ProcessId, ProcessStartTimeUtcTicks = _processStartTimeUtcTicks, Version = _version,
            ExecutablePath = _executablePath, UpdatedAtUtc = DateTimeOffset.UtcNow, ActiveWorkers = _controllers.Count,
            RemoteWorkerEnabled = connector.Enabled, RemoteWorkerState = connector.State,
            RemoteWorkerLastContactUtc = connector.LastContactUtc, RemoteWorkerLastError = connector.LastError,
            RemoteWorkerNextRetryUtc = connector.NextRetryUtc,
            RemoteWorkerConsecutiveFailures = connector.ConsecutiveFailures });
    }

    private void RestoreLicenseWaitingRuns(Licensing.LicensePolicyDecision license)
    {
        // Nothing is restored while the license forbids starting new tasks.
        if (!license.CanStartNewTask) { return; }
        // At most 100 waiting runs are examined per call; any remainder waits for a later call.
        foreach (var run in _repository.ListLicenseWaitingRuns(100))
        {
            var required = RequiredFeatures(run);
            var featureLabel = FeatureLabel(required);
            // Passes 0 as the active count, so only license state and granted features decide
            // restoration.
            var decision = Licensing.LicensePolicy.EnforceTask(license, required, 0);
            if (!decision.CanExecuteRequestedTask) { continue; }
            // The transition succeeds only if the run is still WaitingForLicense. The log line is
            // written only when this call moved it.
            if (_repository.TransitionWithEvent(run.Id, TaskRunStatus.WaitingForLicense, TaskRunStatus.Ready,
                new TaskEventRecord
                {
                    EventCode = "TASK_LICENSE_RESTORED", WorkflowRunId = run.WorkflowRunId, TaskName = run.TaskName,
                    Engine = run.Engine.ToString(), Action = "feature=" + featureLabel
                }))
            {
                _log.Write(EventLevel.Info, "TASK_LICENSE_RESTORED", $"run={run.Id:D}; task={run.TaskName}; feature={featureLabel}");
            }
        }
    }

    private void MoveReadyRunsToLicenseWait(Licensing.LicensePolicyDecision license)
    {
        // At most 100 ready runs are processed per call, all judged against the same decision.
        foreach (var run in _repository.ListReadyRuns(100))
        {
            // The feature label is computed per run because workflow runs also require the
            // workflow feature.
            MoveReadyRunToLicenseWait(run, license, FeatureLabel(RequiredFeatures(run)));
        }
    }

    private void MoveReadyRunToLicenseWait(TaskRunRecord run, Licensing.LicensePolicyDecision decision, string feature)
    {
        // A concurrency limit is a capacity condition rather than a license fault, so the run
        // stays Ready.
        if (decision.Reason == Licensing.LicenseDenialReason.ConcurrencyLimitReached)
        {
            return;
        }

        var message = LicenseWaitMessage(decision, feature);
        // The move happens only if the run is still Ready. A run already moved elsewhere gets no
        // log line.
        if (!_repository.TransitionWithEvent(
            run.Id,
            TaskRunStatus.Ready,
            TaskRunStatus.WaitingForLicense,
            new TaskEventRecord
            {
                Level = EventLevel.Warn,
                EventCode = "TASK_WAITING_FOR_LICENSE",
                WorkflowRunId = run.WorkflowRunId,
                TaskName = run.TaskName,
                Engine = run.Engine.ToString(),
                ErrorCode = "OF-LIC-EXEC-001",
                ErrorMessage = message,
                Action = $"status={decision.Status}; reason={decision.Reason}; feature={feature}"
            },
            errorCode: "OF-LIC-EXEC-001",
            errorMessage: message))
        {
            return;
        }

        _log.Write(
            EventLevel.Warn,
            "TASK_WAITING_FOR_LICENSE",
            $"run={run.Id:D}; task={run.TaskName}; feature={feature}; " +
            $"status={decision.Status}; reason={decision.Reason}");
    }

    /// <summary>
    /// Maps each denial reason to a user-facing message. The fallback message embeds the raw status
    /// and reason.
    /// </summary>
    private static string LicenseWaitMessage(Licensing.LicensePolicyDecision decision, string feature)
        => decision.Reason switch
        {
            Licensing.LicenseDenialReason.FeatureNotGranted =>
                $"The current license does not grant the \"{feature}\" feature; the task will continue automatically after the entitlement is updated.",
            Licensing.LicenseDenialReason.TamperDetected =>
                "The license or signature validation failed; the task will continue automatically after the license is restored.",
            Licensing.LicenseDenialReason.DeviceMismatch =>
                "The license does not match the current device; the task will continue automatically after reactivation.",
            Licensing.LicenseDenialReason.OfflineGraceExpired =>
                "The license offline grace period has ended; the task will continue automatically after online validation succeeds.",
            Licensing.LicenseDenialReason.ClockRollbackDetected =>
                "A system clock anomaly was detected; the task will continue automatically after the license is revalidated.",
            Licensing.LicenseDenialReason.NoEntitlement =>
                "ElnoRa is not activated yet; the task will continue automatically after activation.",
            Licensing.LicenseDenialReason.Expired =>
                "The license has expired; the task will continue automatically after the license is renewed.",
            Licensing.LicenseDenialReason.Revoked =>
                "The license has been revoked; the task will continue automatically after the license is restored.",
            Licensing.LicenseDenialReason.Suspended =>
                "The license is suspended; the task will continue automatically after the license is restored.",
            _ =>
                $"The license currently does not allow running the \"{feature}\" task" +
                $" ({decision.Status}/{decision.Reason}); it will continue automatically after the entitlement is restored."
        };

    /// <summary>
    /// The set is case-insensitive, so the engine feature and "workflow" can never appear twice
    /// under different casing.
    /// </summary>
    private static IReadOnlySet<string> RequiredFeatures(TaskRunRecord run)
    {
        var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            TaskLicenseFeatures.RequiredFeature(run.Engine)
        };
        // Runs that belong to a workflow run also require the workflow feature.
        if (run.WorkflowRunId.HasValue)
        {
            required.Add("workflow");
        }
        return required;
    }

    /// <summary>
    /// Same rule as the overload above, but for an explicitly given engine instead of the run's
    /// own.
    /// </summary>
    private static IReadOnlySet<string> RequiredFeatures(TaskRunRecord run, SpreadsheetEngineKind engine)
    {
        var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            TaskLicenseFeatures.RequiredFeature(engine)
        };
        if (run.WorkflowRunId.HasValue)
        {
            required.Add("workflow");
        }
        return required;
    }

    /// <summary>
    /// Sorts features case-insensitively before mapping them to display names, so the label is
    /// stable. For example, {"workflow", "excel"} yields the display name of "excel", then " + ",
    /// then that of "workflow".
    /// </summary>
    private static string FeatureLabel(IEnumerable<string> features)
    {
        return string.Join(
            " + ",
            features.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .Select(TaskLicenseFeatures.DisplayName));
    }

    /// <summary>
    /// Pairs the process id with its UTC start ticks, so a reused process id is not mistaken for
    /// the original process.
    /// </summary>
    private static ProcessIdentity Identity(Process process) => new() { ProcessId = process.Id, StartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks };
    public async ValueTask DisposeAsync()
    {
        // Cancels first so controllers and maintenance loops can observe shutdown before being
        // awaited.
        _shutdown.Cancel();
        var controllers = _controllers.Values.ToArray();
        if (controllers.Length > 0)
        {
            // Controllers get up to 5 seconds in total. A timeout or their faults are ignored so
            // disposal continues.
            try { await Task.WhenAll(controllers).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        if (_licenseMaintenance is not null)
        {
            // Each maintenance task gets up to 2 seconds, and its timeout or fault is ignored.
            try { await _licenseMaintenance.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        if (_serviceMessageMaintenance is not null)
        {
            try { await _serviceMessageMaintenance.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        if (_remoteWorkerMaintenance is not null)
        {
            try { await _remoteWorkerMaintenance.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        if (_remoteWorkerCoordinator is not null)
        {
            await _remoteWorkerCoordinator.DisposeAsync().ConfigureAwait(false);
        }
        if (_serviceMessageMonitor is not null)
        {
            // Unsubscribes before disposing so no prompt arrives during teardown.
            _serviceMessageMonitor.Prompting -= OnServiceMessagesPrompting;
            _serviceMessageMonitor.Dispose();
        }
        // The repository is disposed after all users of it have been awaited or disposed, and the
        // cancellation source is disposed last.
        _repository.Dispose();
        _shutdown.Dispose();
    }
}
