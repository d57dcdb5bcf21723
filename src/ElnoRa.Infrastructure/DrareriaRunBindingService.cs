/*
 * Turns a resolved task run snapshot into sealed run evidence. BuildIntent compiles the legacy
 * task into an OFL RunIntent, and BuildBound then checks that the intent, snapshot and runtime
 * context agree before deriving the engine, implementation identity, a reliability contract and an
 * environment fingerprint, and sealing the result. BuildActualCandidate and BuildColdStartModel
 * reuse a bound snapshot to describe the route that actually ran and a prior-only model for it,
 * and RouteId supplies the key that joins them. The helpers read only their arguments, the
 * operating system description and file sizes on disk, so no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Converts the already resolved transactional task snapshot into the DRARERIA's immutable execution evidence.
/// This infrastructure-layer service intentionally accepts only the task/runtime snapshots: it must not scan
/// Office processes or query a detector, otherwise claiming would reintroduce a global Office side effect.
/// </summary>
public static class DrareriaRunBindingService
{
    public const string SnapshotSchemaVersion = "1";
    /// <summary>
    /// Written into both the bound snapshot and its environment fingerprint, so changing it changes
    /// the content that both seals cover.
    /// </summary>
    public const string WorkerAdapterVersion = "elnora-worker/1";

    /// <summary>
    /// Any compile failure, or a successful result without a RunIntent, throws
    /// InvalidDataException. Each issue appears as Code@Path, joined by commas; for example, two
    /// issues give "...: A@x, B@y".
    /// </summary>
    public static RunIntentSnapshot BuildIntent(TaskRunSnapshot snapshot, Guid? scheduleId, DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        OflCompilationResult compiled = OflLegacyTaskIntentAdapter.Compile(snapshot, scheduleId, createdAtUtc);
        if (!compiled.Succeeded || compiled.RunIntent is null)
        {
            throw new InvalidDataException("Legacy task could not compile to the OFL RunIntent boundary: " + string.Join(", ", compiled.Issues.Select(item => item.Code + "@" + item.Path)));
        }

        return compiled.RunIntent;
    }

    /// <summary>
    /// Validation runs before anything else is derived, so mismatched inputs throw before any file
    /// on disk is inspected. licenseAuthorized defaults to false, which records
    /// "authorization-unverified".
    /// </summary>
    public static BoundRunSnapshot BuildBound(
        TaskRunSnapshot snapshot,
        RunIntentSnapshot intent,
        RuntimeContext context,
        EngineCheckResult engineCheck,
        DateTimeOffset createdAtUtc,
        bool licenseAuthorized = false)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(context);

        TaskDefinition task = snapshot.Task;
        string engine = EngineId(task);
        ValidateBindingInputs(snapshot, intent, context, engine);
        string implementationId = ImplementationId(snapshot);
        string implementationVersion = ImplementationVersion(snapshot);
        string assetHash = context.DrareriaImplementationDigest;
        // The contract takes the capability and action from the intent rather than recomputing
        // them from the task, because validation can accept an OFL intent whose ids differ from
        // the legacy task mapping.
        ReliabilityContract contract = BuildReliabilityContract(snapshot, intent.CapabilityId, intent.ActionId, engine, implementationId, implementationVersion, assetHash);
        // The fingerprint is built here so that the Office product, version, architecture and
        // isolation fields on the bound snapshot can be copied from it and match the embedded
        // fingerprint.
        EnvironmentFingerprint fingerprint = BuildEnvironmentFingerprint(snapshot, engineCheck, assetHash);
        // An empty or whitespace digest takes precedence and gives "unverified". Otherwise the
        // status depends on the plugin: an official plugin, no resolved plugin (the macro path,
        // e.g. "unsigned-integrity-only"), or a plugin from any other source.
        string signature = string.IsNullOrWhiteSpace(assetHash)
            ? "unverified"
            : snapshot.ResolvedPlugin?.SourceType == PluginSourceType.Official
                ? "built-in-integrity-verified"
                : snapshot.ResolvedPlugin is null
                    ? "unsigned-integrity-only"
                    : "trusted-source-integrity-verified";
        // Most version fields are fixed labels. BackupPolicyVersion and IsolationMode both carry
        // the BackupPolicy enum name, and the timeout label follows the dynamic-timeout flag on
        // the runtime context.
        var bound = new BoundRunSnapshot
        {
            RunId = snapshot.TaskRunId,
            AttemptId = context.AttemptId,
            IntentSnapshotHash = intent.ContentHash,
            CapabilityId = intent.CapabilityId,
            ActionId = intent.ActionId,
            EnginePolicy = intent.EnginePolicy,
            Engine = engine,
            ImplementationId = implementationId,
            ImplementationVersion = implementationVersion,
            AssetHash = assetHash,
            SignatureStatus = signature,
            AuthorizationStatus = licenseAuthorized ? "license-preflight-authorized" : "authorization-unverified",
            WorkerAdapter = "ElnoRa.TaskWorker",
            WorkerAdapterVersion = WorkerAdapterVersion,
            OfficeProduct = fingerprint.OfficeProduct,
            OfficeVersion = fingerprint.OfficeVersion,
            OfficeArchitecture = fingerprint.OfficeArchitecture,
            IsolationMode = fingerprint.IsolationMode,
            EnvironmentFingerprintId = fingerprint.FingerprintId,
            EnvironmentFingerprint = fingerprint,
            ReliabilityContractVersion = contract.ContractVersion,
            ReliabilityContract = contract,
            RuleVersion = DrareriaFeatureExtractor.FeatureSchemaVersion,
            WeightVersion = "expected-loss/1",
            ModelVersion = "beta-conservative/1",
            StagingPolicyVersion = "artifact-staging/1",
            BackupPolicyVersion = snapshot.Task.BackupPolicy.ToString(),
            TimeoutPolicyVersion = context.DrareriaDynamicTimeoutEnabled ? "dynamic-soft-timeout/1" : "legacy-fixed-timeout/1",
            ArtifactValidatorVersion = "drareria-artifact-validator-set/1",
            CreatedAtUtc = createdAtUtc
        };
        // The sealed copy returned by Seal is what callers receive, not the unsealed object built
        // above.
        return DrareriaExecutionContractBuilder.Seal(bound);
    }

    /// <summary>
    /// Public and accepts a null engine check. In that case the Office product falls back to the
    /// task's engine enum name, and the version and architecture become empty strings.
    /// </summary>
    public static EnvironmentFingerprint BuildEnvironmentFingerprint(TaskRunSnapshot snapshot, EngineCheckResult? engineCheck, string assetHash)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        TaskDefinition task = snapshot.Task;
        string engine = EngineId(task);
        string implementationId = ImplementationId(snapshot);
        string implementationVersion = ImplementationVersion(snapshot);
        var fingerprint = new EnvironmentFingerprint
        {
            OfficeProduct = engineCheck?.EngineName ?? task.Engine.ToString(),
            OfficeVersion = engineCheck?.Version ?? "",
            OfficeArchitecture = engineCheck?.Architecture ?? "",
            WindowsVersion = Environment.OSVersion.VersionString,
            WindowsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            Engine = engine,
            WorkerAdapterVersion = WorkerAdapterVersion,
            ImplementationId = implementationId,
            ImplementationVersion = implementationVersion,
            AssetHash = assetHash,
            FileExtensions = ExecutionPaths(snapshot).Select(Path.GetExtension).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!).ToArray(),
            FileCountBucket = CountBucket(ExecutionPaths(snapshot).Count),
            FileSizeBucket = SizeBucket(ExecutionPaths(snapshot)),
            PathContainsCjk = ExecutionPaths(snapshot).Any(ContainsCjk),
            PathContainsSpace = ExecutionPaths(snapshot).Any(path => path.Contains(' ')),
            PathContainsSpecialCharacters = ExecutionPaths(snapshot).Any(path => path.IndexOfAny(['#', '%', '&', '+', '[', ']', ';']) >= 0),
            PathIsLong = ExecutionPaths(snapshot).Any(path => path.Length >= 240),
            BatchMode = task.InputIterationMode.ToString(),
            SavePolicy = task.BackupPolicy.ToString(),
            ConcurrencyMode = task.AllowParallel ? "parallel" : "exclusive",
            ModifiesOriginal = task.BackupPolicy == BackupPolicy.BackupBeforeInPlace,
            IsolationMode = task.BackupPolicy.ToString()
        };
        return DrareriaExecutionContractBuilder.Seal(fingerprint);
    }

    /// <summary>
    /// Builds a model for a single route that holds only prior counts of one success and one
    /// failure, along with a fixed scoring policy: time weight 0.001, at least 20 effective samples
    /// and a cold-start penalty of 1.
    /// </summary>
    public static DrareriaModelSnapshot BuildColdStartModel(string routeId, DateTimeOffset evidenceCutoffUtc)
    {
        return DrareriaRouteDecisionAlgorithm.Seal(new DrareriaModelSnapshot
        {
            Version = "cold-start/1",
            EvidenceCutoffUtc = evidenceCutoffUtc,
            ScoringPolicy = new DrareriaScoringPolicy { Version = "expected-loss/1", LambdaTime = 0.001, MinimumEffectiveSamples = 20, ColdStartPenalty = 1 },
            Routes = [new DrareriaRouteReliability { RouteId = routeId, PriorSuccess = 1, PriorFailure = 1 }]
        });
    }

    /// <summary>
    /// Describes the route the bound snapshot actually used. Compatibility, boundary, resource and
    /// upstream flags are fixed to true, and the cross-engine, equivalence and compensation flags
    /// are fixed to false, since this candidate is the bound route itself. The remaining flags are
    /// read from the bound snapshot and the task.
    /// </summary>
    public static DrareriaCandidateRoute BuildActualCandidate(TaskRunSnapshot snapshot, BoundRunSnapshot bound, string routeId)
    {
        return new DrareriaCandidateRoute
        {
            RouteId = routeId,
            CapabilityId = bound.CapabilityId,
            ActionId = bound.ActionId,
            Engine = bound.Engine,
            ImplementationId = bound.ImplementationId,
            ImplementationVersion = bound.ImplementationVersion,
            AssetHash = bound.AssetHash,
            ProtocolCompatible = true,
            SchemaCompatible = true,
            Registered = snapshot.Task.TaskKind == AutomationTaskKind.ExecutablePlugin ? snapshot.ResolvedPlugin is not null : !string.IsNullOrWhiteSpace(bound.EnvironmentFingerprint.OfficeVersion),
            AssetHashValid = !string.IsNullOrWhiteSpace(bound.AssetHash),
            SignatureValid = bound.SignatureStatus is "trusted-source-integrity-verified" or "built-in-integrity-verified",
            Authorized = bound.AuthorizationStatus == "license-preflight-authorized",
            EnvironmentCompatible = !string.IsNullOrWhiteSpace(bound.EnvironmentFingerprint.OfficeVersion) || bound.EnvironmentFingerprint.OfficeProduct.Equals("Executable", StringComparison.OrdinalIgnoreCase),
            IsCrossEngineRoute = false,
            EquivalenceCertificateValid = false,
            PathsWithinBoundary = true,
            ResourcesAvailable = true,
            RiskLevel = RiskLevel(snapshot.Task),
            RecoveryPointAvailable = snapshot.Task.BackupPolicy != BackupPolicy.None,
            CompensationAvailable = false,
            RequestsAutomaticRetry = snapshot.Task.RetryCount > 0,
            RetrySafe = bound.ReliabilityContract.RetrySafe,
            UpstreamArtifactsCommitted = true,
            ReliabilityContractRequired = true,
            ReliabilityContractValid = DrareriaReliabilityContractValidator.AllowsBoundedInputIsolation(bound.ReliabilityContract, bound.Engine, bound.AssetHash),
            FailureImpact = Math.Max(1, RiskLevel(snapshot.Task) + 1),
            ResourceConflictCost = snapshot.Task.AllowParallel ? 0.1 : 0,
            RecoveryCost = snapshot.Task.BackupPolicy == BackupPolicy.None ? 1 : 0.25,
            PreferredDeviationCost = 0,
            BaseUncertaintyCost = 0.5
        };
    }

    /// <summary>
    /// For example, engine "excel", implementation "inline-vba" and version "3" give
    /// "excel:inline-vba:3". On the legacy unresolved path the engine is empty, which gives
    /// ":inline-vba:3".
    /// </summary>
    public static string RouteId(BoundRunSnapshot bound) => $"{bound.Engine}:{bound.ImplementationId}:{bound.ImplementationVersion}";

    /// <summary>
    /// An empty result is the pre-detection value that ValidateBindingInputs accepts only for a
    /// legacy engine policy.
    /// </summary>
    public static string EngineId(TaskDefinition task)
        => LegacyEnginePolicyMapper.Map(task).RequiredEngine;

    /// <summary>
    /// Checks run in order: the intent seal, then identity agreement, then engine policy, then
    /// capability and action. The first failure throws InvalidDataException.
    /// </summary>
    private static void ValidateBindingInputs(TaskRunSnapshot snapshot, RunIntentSnapshot intent, RuntimeContext context, string engine)
    {
        if (!DrareriaExecutionContractBuilder.Verify(intent))
        {
            throw new InvalidDataException("The DRARERIA RunIntent seal or engine policy is invalid.");
        }
        // The run, task definition and workflow ids must agree across the intent, the snapshot,
        // the task and the runtime context, and the attempt id must not be Guid.Empty.
        if (intent.RunId != snapshot.TaskRunId || intent.TaskId != snapshot.TaskDefinitionId || snapshot.Task.Id != snapshot.TaskDefinitionId ||
            intent.WorkflowId != snapshot.WorkflowRunId || context.TaskRunId != snapshot.TaskRunId ||
            context.TaskDefinitionId != snapshot.TaskDefinitionId || context.AttemptId == Guid.Empty)
        {
            throw new InvalidDataException("The DRARERIA RunIntent, task snapshot and runtime context identities do not match.");
        }
        if (intent.EnginePolicy.IsResolved)
        {
            // A resolved policy needs a non-empty engine that the policy allows.
            if (engine.Length == 0 || !intent.EnginePolicy.Allows(engine))
            {
                throw new InvalidDataException("The actual engine is outside the sealed RunIntent engine policy.");
            }
        }
        else
        {
            // An empty resolved engine is the explicit predetection sentinel for the legacy core marker-only worker path.
            bool legacyUnresolved = intent.EnginePolicy.Source == "legacy" && engine.Length == 0;
            // An unresolved policy is accepted only when its source is "legacy" and the mapped
            // engine is empty; any other combination cannot be bound.
            if (!legacyUnresolved)
            {
                throw new InvalidDataException("An unresolved engine policy cannot be bound to an implementation.");
            }
        }
        // The compiled-runtime check runs on every call, even when the capability and action
        // already match the task.
        OflIntentTemplateValidationResult compiledRuntime = OflRuntimeClosure.ValidateCompiledIntent(snapshot, intent);
        // A capability or action that differs from the legacy mapping is tolerated only when the
        // policy source is "ofl" and the compiled-runtime validation succeeded.
        if (((intent.CapabilityId != CapabilityId(snapshot.Task) || intent.ActionId != ActionId(snapshot.Task)))
            && (intent.EnginePolicy.Source != "ofl" || !compiledRuntime.Succeeded))
        {
            throw new InvalidDataException("The DRARERIA RunIntent capability or action does not match the resolved task snapshot.");
        }
    }

    private static ReliabilityContract BuildReliabilityContract(
        TaskRunSnapshot snapshot,
        string capabilityId,
        string actionId,
        string engine,
        string implementationId,
        string implementationVersion,
        string assetHash)
    {
        // Without a resolved plugin, a default PluginRetrySafety is used. With one, the manifest's
        // effective settings for the task's plugin action apply.
        PluginRetrySafety retrySafety = snapshot.ResolvedPlugin is null
            ? new PluginRetrySafety()
            : PluginManifestRules.EffectiveRetrySafety(snapshot.ResolvedPlugin.Manifest, snapshot.Task.PluginActionId);
        return new ReliabilityContract
        {
            ContractId = "contract-" + DrareriaCanonicalDigest.Sha256(new { snapshot.TaskRunId, implementationId, implementationVersion, engine, assetHash })[7..23],
            ContractVersion = "platform-inferred/1",
            CapabilityId = capabilityId,
            ActionId = actionId,
            PluginId = snapshot.ResolvedPlugin?.Id ?? "office-macro",
            ImplementationId = implementationId,
            PluginVersion = implementationVersion,
            Engine = engine,
            Idempotent = retrySafety.OperationType == PluginOperationType.ReadOnly || retrySafety.SupportsIdempotencyKey,
            RetrySafe = retrySafety.SafeToRetry && (retrySafety.OperationType == PluginOperationType.ReadOnly || retrySafety.SupportsIdempotencyKey),
            SideEffectLevel = retrySafety.OperationType == PluginOperationType.ReadOnly ? 0 : snapshot.Task.BackupPolicy == BackupPolicy.BackupBeforeInPlace ? 2 : 1,
            SupportsCancellation = true,
            SupportsCheckpoint = snapshot.Task.IndexedWorkbookBatch.Enabled,
            SupportsBatchSplit = snapshot.Task.InputIterationMode != InputIterationMode.RunOnce,
            ArtifactValidators = ["drareria-artifact-validator-set/1"],
            MinimumTimeoutSeconds = Math.Max(1, snapshot.Task.InactivityTimeoutMinutes) * 60,
            BuilderTestSuiteVersion = "platform-inferred/1",
            AssetHash = assetHash
        };
    }

    /// <summary>
    /// Used only by ValidateBindingInputs to compare against the intent's capability.
    /// </summary>
    private static string CapabilityId(TaskDefinition task)
        => task.TaskKind == AutomationTaskKind.ExecutablePlugin ? "plugin:" + task.PluginId : "office:macro";

    private static string ActionId(TaskDefinition task)
        => task.TaskKind == AutomationTaskKind.ExecutablePlugin ? task.PluginActionId : "macro:" + task.MacroEntry;

    /// <summary>
    /// A resolved plugin's id takes precedence. Otherwise the macro source kind names the
    /// implementation, and any kind other than the two listed maps to "workbook-macro".
    /// </summary>
    private static string ImplementationId(TaskRunSnapshot snapshot)
        => snapshot.ResolvedPlugin?.Id ?? (snapshot.Task.MacroSource switch
        {
            MacroSourceKind.InlineVba => "inline-vba",
            MacroSourceKind.ModuleLibrary => "vba-module-library",
            _ => "workbook-macro"
        });

    /// <summary>
    /// Uses the plugin version when a plugin was resolved. Otherwise, with no VBA modules it uses
    /// the task version; with modules it joins their versions in ModuleId order, so modules B at
    /// version 2 and A at version 1 give "1.2".
    /// </summary>
    private static string ImplementationVersion(TaskRunSnapshot snapshot)
        => snapshot.ResolvedPlugin?.Version
            ?? (snapshot.ResolvedVbaModules.Count == 0
                ? snapshot.Task.Version.ToString()
                : string.Join(".", snapshot.ResolvedVbaModules.OrderBy(item => item.ModuleId).Select(item => item.Version)));

    /// <summary>
    /// The workbook path is appended after the input paths, blank entries are removed, and
    /// duplicates are dropped ignoring case, keeping the first occurrence.
    /// </summary>
    private static IReadOnlyList<string> ExecutionPaths(TaskRunSnapshot snapshot)
        => snapshot.Task.InputPaths.Append(snapshot.Task.WorkbookPath).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static int RiskLevel(TaskDefinition task)
        => task.BackupPolicy == BackupPolicy.BackupBeforeInPlace ? 2 : 1;

    /// <summary>
    /// Buckets: 0 or less gives 0, 1 to 10 gives 1, 11 to 100 gives 2, 101 to 1000 gives 3, and
    /// more gives 4.
    /// </summary>
    private static int CountBucket(int count) => count is <= 0 ? 0 : count <= 10 ? 1 : count <= 100 ? 2 : count <= 1000 ? 3 : 4;

    /// <summary>
    /// Sums the sizes of the paths that exist, silently skipping missing ones. An IO, access or
    /// overflow error on any path makes the whole result 0, the same bucket as zero bytes.
    /// </summary>
    private static int SizeBucket(IEnumerable<string> paths)
    {
        long bytes = 0;
        foreach (string path in paths)
        {
            try
            {
                if (File.Exists(path))
                {
                    bytes = checked(bytes + new FileInfo(path).Length);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException)
            {
                return 0;
            }
        }
        // Thresholds are 10 MiB, 100 MiB and 1 GiB; for example, 15 MiB in total falls in bucket
        // 2.
        return bytes switch { <= 0 => 0, <= 10L * 1024 * 1024 => 1, <= 100L * 1024 * 1024 => 2, <= 1024L * 1024 * 1024 => 3, _ => 4 };
    }

    // NoAutoRelevantSuppressedWarningCheck: contains UCS-2 code point constants (U+3400 and U+9FFF) used to derive the fingerprint bit.
    private static bool ContainsCjk(string value) => value.Any(character => character is >= '\u3400' and <= '\u9FFF');
}
