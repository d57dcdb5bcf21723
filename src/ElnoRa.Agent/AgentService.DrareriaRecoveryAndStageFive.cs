/*
 * Decides whether a failed task run gets a delayed retry on the same route, and rechecks before a
 * stage-five run that the material its execution plan relied on is still valid.
 * ScheduleDrareriaSameRouteRecovery loads the latest attempt, the persisted run intent and the
 * bound snapshot. It derives a risk level from the bound reliability contract and passes settings
 * and run facts to the controlled-recovery policy. It then either logs a blocked-retry event or
 * seals a delayed retry command and gives it to the repository. StageFiveTrustedMaterialStillValid
 * fetches fresh material from the plan provider, compares it with the digests fixed in the plan,
 * runs three verifiers, and combines the results with the path-boundary, upstream-artifact and
 * recovery-point checks below. The boundary, artifact and trusted-material checks return false
 * instead of throwing for the exception types they catch.
 */
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

public sealed partial class AgentService : IAsyncDisposable
{
    /// <summary>
    /// Returns false after writing a TASK_RETRY_BLOCKED warning when the policy refuses or required
    /// records are missing. Otherwise it returns whatever the repository's scheduling call returns
    /// for the sealed command.
    /// </summary>
    private bool ScheduleDrareriaSameRouteRecovery(
        TaskRunRecord original,
        TaskRunSnapshot snapshot,
        TaskRunRecord current,
        TaskRunStatus failureStatus,
        ElnoRa.Contracts.FailureDiagnosticDocument? failureDiagnostic,
        AppSettings settings)
    {
        var attempt = _repository.GetLatestAttempt(original.Id);
        var intent = _repository.GetDrareriaRunIntent(original.Id);
        // The bound snapshot is looked up only for the latest attempt. With no attempt it stays
        // null, which makes the contract check fail and later blocks the retry.
        var boundSnapshot = attempt is null
            ? null
            : _repository.GetDrareriaBoundSnapshot(original.Id, attempt.Id);
        var currentEngine = DrareriaRunBindingService.EngineId(snapshot.Task);
        var digest = DrareriaEvidenceBinding.ImplementationDigest(snapshot);
        // The contract approves a same-route retry only for an official executable plugin. Its
        // bound contract must allow a read-only retry for this engine and implementation digest,
        // and it must also carry certified evidence. If any of these fails, the value is false.
        var contractAllowsSameRoute = attempt is not null &&
                                      intent is not null &&
                                      boundSnapshot is not null &&
                                      snapshot.Task.TaskKind == AutomationTaskKind.ExecutablePlugin &&
                                      snapshot.ResolvedPlugin?.SourceType == PluginSourceType.Official &&
                                      DrareriaReliabilityContractValidator.AllowsSameRouteRetry(
                                          boundSnapshot.ReliabilityContract,
                                          currentEngine,
                                          digest,
                                          requireReadOnly: true) &&
                                      HasCertifiedRecoveryEvidence(boundSnapshot.ReliabilityContract);
        // Several flags mirror contractAllowsSameRoute, so the policy sees either a fully backed
        // R0 request or an unbacked R4 one. For example, a CopyToWorkspace task reports
        // new-artifacts-only and an isolated workspace, and any backup policy except
        // BackupBeforeInPlace counts as leaving the source input untouched.
        var input = new DrareriaControlledRecoveryInput
        {
            Settings = new DrareriaControlledRecoverySettings
            {
                Mode = settings.DrareriaRecoveryControlMode,
                KillSwitchEngaged = settings.DrareriaKillSwitchEngaged,
                SameRouteRecoveryEnabled = settings.DrareriaSameEngineRecoveryEnabled && settings.DrareriaSameRouteRetryEnabled,
                FileIsolationEnabled = settings.DrareriaFileIsolationEnabled,
                SameEngineVersionFallbackEnabled = settings.DrareriaSameEngineVersionFallbackEnabled,
                MaximumActionsPerRun = settings.DrareriaMaximumActionsPerRun,
                ConsecutiveFailureThreshold = settings.DrareriaConsecutiveFailureThreshold
            },
            Action = DrareriaControlledRecoveryAction.RetrySameRouteDelayed,
            RiskLevel = contractAllowsSameRoute ? DrareriaRiskLevel.R0 : DrareriaRiskLevel.R4,
            TaskKind = snapshot.Task.TaskKind,
            MacroRuntime = snapshot.Task.MacroRuntime,
            CurrentEngine = currentEngine,
            TargetEngine = currentEngine,
            AutomaticExecutionRequested = true,
            ApprovedControlledUnit = false,
            ReliabilityContractPresent = boundSnapshot is not null,
            ContractAllowsAction = contractAllowsSameRoute,
            ReadOnlyOperation = contractAllowsSameRoute,
            CreatesNewArtifactsOnly =
                snapshot.Task.BackupPolicy == BackupPolicy.CopyToWorkspace,
            UsesIsolatedWorkspace =
                snapshot.Task.BackupPolicy == BackupPolicy.CopyToWorkspace,
            ExternalSideEffectsAbsent = contractAllowsSameRoute,
            IdempotencyProven = contractAllowsSameRoute,
            SourceInputRemainsUntouched =
                snapshot.Task.BackupPolicy != BackupPolicy.BackupBeforeInPlace,
            ActionsAlreadyConsumed = ConsumedRecoveryActions(
                original.Id,
                ""),
            ConsecutiveRecoveryFailures =
                _repository.GetDrareriaCircuit(DrareriaCircuitKey(snapshot))?.ConsecutiveFailures ?? 0,
            CircuitOpen =
                _repository.GetDrareriaCircuit(DrareriaCircuitKey(snapshot))?.State == DrareriaCircuitState.Open
        };
        var evaluation = DrareriaControlledRecoveryPolicy.Evaluate(input);
        // A null attempt, intent or bound snapshot blocks the retry even if the policy allowed it,
        // because the command below needs their ids and content hashes.
        if (!evaluation.Allowed || attempt is null || intent is null || boundSnapshot is null)
        {
            // The blocked event carries the policy's reason and reason codes. It also names the
            // action that was refused, so the log shows which recovery was considered.
            _repository.AddEvent(new TaskEventRecord
            {
                Level = EventLevel.Warn,
                EventCode = "TASK_RETRY_BLOCKED",
                WorkflowRunId = original.WorkflowRunId,
                TaskRunId = original.Id,
                AttemptId = attempt?.Id,
                TaskName = original.TaskName,
                Engine = original.Engine.ToString(),
                ErrorCode = "OF-RETRY-001",
                ErrorMessage = evaluation.Reason,
                DrareriaDecisionId = failureDiagnostic?.DrareriaDecisionId ?? "",
                DrareriaReasonCodes = evaluation.ReasonCodes,
                DrareriaSelectedRecovery =
                    DrareriaControlledRecoveryAction.RetrySameRouteDelayed.ToString()
            });
            return false;
        }

        // A single timestamp serves as both the creation time and the base for the delay. For
        // example, a RetryDelaySeconds of 30 gives a not-before time 30 seconds after scheduling.
        var scheduledAtUtc = DateTimeOffset.UtcNow;
        var notBeforeUtc = scheduledAtUtc.AddSeconds(snapshot.Task.RetryDelaySeconds);
        // The diagnostic's decision id is reused when it is present. Otherwise the id is "retry-"
        // followed by the attempt id in N format, which is 32 hex digits with no hyphens.
        var decisionId = string.IsNullOrWhiteSpace(failureDiagnostic?.DrareriaDecisionId)
            ? $"retry-{attempt.Id:N}"
            : failureDiagnostic.DrareriaDecisionId;
        // The command id joins the run id and the next attempt number padded to four digits, so a
        // failed attempt 2 yields a suffix of 0003. The command is sealed through the ledger
        // before it reaches the repository, and it requires the previous worker to have exited.
        var command = DrareriaControlLedger.Seal(new DrareriaRecoveryCommand
        {
            CommandId = $"drareria-recovery-{original.Id:N}-{current.AttemptNumber + 1:D4}",
            TaskRunId = original.Id,
            SourceAttemptId = attempt.Id,
            SourceAttemptNumber = current.AttemptNumber,
            TargetAttemptNumber = current.AttemptNumber + 1,
            DecisionId = decisionId,
            Action = DrareriaControlledRecoveryAction.RetrySameRouteDelayed,
            Engine = currentEngine,
            ImplementationDigest = digest,
            IntentSnapshotHash = intent.ContentHash,
            BoundSnapshotHash = boundSnapshot.ContentHash,
            NotBeforeUtc = notBeforeUtc,
            RequiresPriorWorkerExit = true,
            ReasonCodes = evaluation.ReasonCodes,
            CreatedAtUtc = scheduledAtUtc
        });
        // The failure status, the sealed command and the TASK_RETRYING event go to the repository
        // in one call. The event's Action text records the command id and the not-before time in
        // round-trip ("O") format.
        return _repository.ScheduleDrareriaRecovery(original.Id, failureStatus, command, new()
        {
            Level = EventLevel.Warn,
            EventCode = "TASK_RETRYING",
            WorkflowRunId = original.WorkflowRunId,
            AttemptId = attempt.Id,
            TaskName = original.TaskName,
            Engine = original.Engine.ToString(),
            DrareriaDecisionId = decisionId,
            DrareriaReasonCodes = command.ReasonCodes,
            DrareriaSelectedRecovery = command.Action.ToString(),
            Action = $"drareria-command={command.CommandId}; state=Scheduled; " +
                     $"notBefore={command.NotBeforeUtc:O}"
        });
    }

    /// <summary>
    /// Checks presence only: a non-blank builder certificate hash, a non-blank signature and at
    /// least one certified environment. No signature is verified here.
    /// </summary>
    private static bool HasCertifiedRecoveryEvidence(ReliabilityContract contract) =>
        !string.IsNullOrWhiteSpace(contract.BuilderCertificateHash) &&
        !string.IsNullOrWhiteSpace(contract.Signature) &&
        contract.CertifiedEnvironments.Count > 0;

    /// <summary>
    /// Confirms that the runtime context names exactly the expected directories for this run and
    /// attempt, and that every directory on that chain exists and is not a reparse point.
    /// </summary>
    private bool StageFivePathsWithinBoundary(
        TaskRunSnapshot snapshot,
        RuntimeContext context)
    {
        try
        {
            var attemptDirectory = Path.GetFullPath(
                _paths.RuntimeAttemptDirectory(snapshot.TaskRunId, context.AttemptId));
            var runDirectory = Path.GetFullPath(_paths.RuntimeDirectory(snapshot.TaskRunId));
            var recoveryDirectory = Path.Combine(attemptDirectory, "recovery");
            // Each path is resolved with GetFullPath and then compared ordinally, ignoring case.
            // Relative segments or casing differences that resolve to the same place therefore
            // still match. The recovery directory must be "recovery" directly under the attempt
            // directory.
            if (context.TaskRunId != snapshot.TaskRunId ||
                context.TaskDefinitionId != snapshot.TaskDefinitionId ||
                !Path.GetFullPath(context.RuntimeDirectory).Equals(
                    attemptDirectory,
                    StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFullPath(context.RunRuntimeDirectory).Equals(
                    runDirectory,
                    StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFullPath(context.RecoveryDirectory).Equals(
                    recoveryDirectory,
                    StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFullPath(context.PluginsDirectory).Equals(
                    Path.GetFullPath(_paths.PluginsDirectory),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The list runs from the root down to the recovery directory and includes the attempt
            // directory's parent. A null parent becomes an empty string and fails the blank check
            // below.
            var directories = new[]
            {
                _paths.Root,
                _paths.RuntimeRoot,
                runDirectory,
                Path.GetDirectoryName(attemptDirectory) ?? "",
                attemptDirectory,
                recoveryDirectory
            };
            foreach (var directory in directories)
            {
                // A missing directory fails the check, and so does a reparse point at any level,
                // such as a symbolic link or junction. This keeps each matched path from resolving
                // somewhere else.
                if (string.IsNullOrWhiteSpace(directory) ||
                    !Directory.Exists(directory) ||
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException)
        {
            // Path resolution or attribute reads that fail with one of these exception types count
            // as outside the boundary.
            return false;
        }
    }

    /// <summary>
    /// Every upstream receipt must exist, contain no rolled-back artifact, and pass
    /// committed-artifact verification. An intent with no upstream receipt ids passes, because All
    /// is true for an empty sequence.
    /// </summary>
    private bool StageFiveUpstreamArtifactsCommitted(RunIntentSnapshot intent)
    {
        try
        {
            return intent.UpstreamArtifactReceiptIds.All(receiptId =>
            {
                var receipt = _repository.GetArtifactReceipt(receiptId);
                return receipt is not null &&
                       receipt.Artifacts.All(item =>
                           item.Status != DrareriaArtifactCommitStatus.RolledBack) &&
                       DrareriaArtifactReceiptService.VerifyCommittedArtifacts(receipt)
                           .Succeeded;
            });
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            InvalidDataException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null proof fails without calling the verifier. Otherwise the proof must verify against
    /// this run, attempt, rollback snapshot hash, target registration digest and recovery root at
    /// the given time.
    /// </summary>
    private static bool StageFiveRecoveryPointVerified(
        DrareriaStageFiveRecoveryPointProof? proof,
        Guid taskRunId,
        Guid attemptId,
        string rollbackBoundSnapshotHash,
        string targetRegistrationDigest,
        string allowedRecoveryRoot,
        DateTimeOffset evaluatedAtUtc) =>
        proof is not null &&
        DrareriaStageFiveRecoveryPointVerifier.Verify(
            proof,
            taskRunId,
            attemptId,
            rollbackBoundSnapshotHash,
            targetRegistrationDigest,
            allowedRecoveryRoot,
            evaluatedAtUtc).Succeeded;

    /// <summary>
    /// Returns true only when fresh provider material matches the plan's digests, and every
    /// verifier, boundary, license, slot, registration, freshness and environment check passes.
    /// </summary>
    private bool StageFiveTrustedMaterialStillValid(
        TaskRunRecord run,
        TaskRunSnapshot snapshot,
        RuntimeContext context,
        AppSettings settings,
        DrareriaStageFiveExecutionPlan plan,
        LicensePolicyDecision licenseDecision)
    {
        // Without a provider, an executable bound or a policy scope grant there is nothing to
        // recheck. The final comparison also dereferences plan.ExecutableBound.
        if (_drareriaStageFivePlanProvider is null ||
            plan.ExecutableBound is null ||
            plan.PolicyScopeGrant is null)
        {
            return false;
        }
        try
        {
            // A missing intent throws InvalidDataException, which the catch below turns into
            // false.
            var intent = _repository.GetDrareriaRunIntent(run.Id) ??
                         throw new InvalidDataException("The persisted DRARERIA intent is missing.");
            var material = _drareriaStageFivePlanProvider.GetMaterial(
                new DrareriaStageFivePlanProviderContext
                {
                    Run = run,
                    Snapshot = snapshot,
                    RuntimeContext = context,
                    Settings = settings,
                    LicenseDecision = licenseDecision,
                    Intent = intent,
                    ProvisionalBound = plan.RollbackBound
                });
            // The fresh material must reproduce every digest recorded in the plan. Trusted keys
            // are compared by their ES256 identity digest. A missing recovery-point proof is
            // compared as an empty string.
            if (material is null ||
                material.SourceRegistration.ContentHash !=
                    plan.SourceRegistrationDigest ||
                material.TargetRegistration.ContentHash !=
                    plan.TargetRegistrationDigest ||
                material.EquivalenceCertificate?.ContentHash !=
                    plan.EquivalenceCertificateDigest ||
                material.PolicyScopeGrant?.ContentHash != plan.PolicyScopeGrantDigest ||
                material.CertificateTrustedKey is null ||
                material.BuilderTrustedKey is null ||
                material.PolicyScopeTrustedKey is null ||
                DrareriaTrustedEs256PublicKeyIdentity.Digest(material.CertificateTrustedKey) !=
                    plan.CertificateTrustedKeyDigest ||
                DrareriaTrustedEs256PublicKeyIdentity.Digest(material.BuilderTrustedKey) !=
                    plan.BuilderTrustedKeyDigest ||
                DrareriaTrustedEs256PublicKeyIdentity.Digest(material.PolicyScopeTrustedKey) !=
                    plan.PolicyScopeTrustedKeyDigest ||
                (material.RecoveryPointProof?.ContentHash ?? "") !=
                    plan.RecoveryPointProofDigest)
            {
                return false;
            }
            // One timestamp is shared by all three verifiers, the recovery-point check and the
            // freshness window, so they all judge the same instant.
            var evaluatedAtUtc = DateTimeOffset.UtcNow;
            var equivalence = DrareriaEngineEquivalenceVerifier.Verify(
                material.EquivalenceCertificate,
                material.SourceRegistration,
                material.TargetRegistration,
                new DrareriaEquivalenceVerificationContext
                {
                    EnvironmentId = material.RuntimeFacts.CurrentEnvironmentId,
                    ScenarioId = material.RuntimeFacts.ScenarioId,
                    EvaluatedAtUtc = evaluatedAtUtc
                },
                material.CertificateTrustedKey);
            var certification = DrareriaReliabilityContractCertificationVerifier.Verify(
                material.TargetRegistration.ReliabilityContract,
                material.TargetRegistration,
                material.RuntimeFacts.CurrentEnvironmentId,
                evaluatedAtUtc,
                material.BuilderTrustedKey);
            var policyScope = DrareriaStageFivePolicyScopeVerifier.Verify(
                material.PolicyScopeGrant,
                _repository.GetDrareriaRunIntent(run.Id),
                material.SourceRegistration,
                material.TargetRegistration,
                material.RuntimeFacts.CurrentEnvironmentId,
                plan.Candidate.RiskLevel,
                evaluatedAtUtc,
                material.PolicyScopeTrustedKey);
            var currentEnvironment = material.RuntimeFacts.TargetEnvironmentFingerprint;
            var currentIntent = _repository.GetDrareriaRunIntent(run.Id);
            // The feature is "excel" only for the excel_vba engine. Because the final check
            // requires a non-empty feature, only excel_vba targets can pass. The slot concurrency
            // limit is ExcelMaxConcurrency for excel_vba and 0 otherwise.
            var feature = material.TargetRegistration.Engine == "excel_vba"
                ? "excel"
                : "";
            var ownsSlot = _repository.OwnsEngineSlot(
                run.Id,
                material.TargetRegistration.Engine,
                material.TargetRegistration.Engine == "excel_vba"
                    ? settings.ExcelMaxConcurrency
                    : 0,
                evaluatedAtUtc);
            // R2 candidates also need the cross-engine R2 setting and a verified recovery point
            // under the context's recovery directory, while other risk levels skip that test.
            // Runtime facts must be no more than 5 seconds from now in either direction: facts
            // from 3 seconds ago pass, and facts from 6 seconds ago fail. The observed asset and
            // manifest hashes must match the registration, and the verified environment
            // fingerprint must equal the plan's bound fingerprint.
            return equivalence.Succeeded &&
                   certification.Succeeded &&
                   policyScope.Succeeded &&
                   StageFivePathsWithinBoundary(snapshot, context) &&
                   StageFiveUpstreamArtifactsCommitted(currentIntent) &&
                   (plan.Candidate.RiskLevel != (int)DrareriaRiskLevel.R2 ||
                    (settings.DrareriaCrossEngineR2Enabled &&
                     StageFiveRecoveryPointVerified(
                         material.RecoveryPointProof,
                         run.Id,
                         context.AttemptId,
                         plan.RollbackBoundSnapshotHash,
                         plan.TargetRegistrationDigest,
                         context.RecoveryDirectory,
                         evaluatedAtUtc))) &&
                   (material.PolicyScopeGrant.SuccessfulShadowObservations >=
                        settings.DrareriaCrossEngineMinimumShadowObservations) &&
                   feature.Length > 0 &&
                   licenseDecision.CanExecuteRequestedTask &&
                   licenseDecision.Features.Contains(feature) &&
                   ownsSlot &&
                   material.TargetRegistration.Enabled &&
                   material.TargetRegistration.AuthorizationStatus ==
                       DrareriaImplementationAuthorizationStatus.Authorized &&
                   material.RuntimeFacts.EvaluatedAtUtc != default &&
                   material.RuntimeFacts.EvaluatedAtUtc <=
                       evaluatedAtUtc.AddSeconds(5) &&
                   evaluatedAtUtc - material.RuntimeFacts.EvaluatedAtUtc <=
                       TimeSpan.FromSeconds(5) &&
                   material.RuntimeFacts.ObservedAssetHash ==
                       material.TargetRegistration.AssetHash &&
                   material.RuntimeFacts.ObservedManifestHash ==
                       material.TargetRegistration.ManifestHash &&
                   currentEnvironment is not null &&
                   DrareriaExecutionContractBuilder.Verify(currentEnvironment) &&
                   currentEnvironment.ContentHash ==
                       plan.ExecutableBound.EnvironmentFingerprint.ContentHash;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            InvalidDataException or
            System.Security.Cryptography.CryptographicException)
        {
            // These exception types, whether raised by the provider, the verifiers or the intent
            // lookup, make the material count as no longer valid.
            return false;
        }
    }
}
