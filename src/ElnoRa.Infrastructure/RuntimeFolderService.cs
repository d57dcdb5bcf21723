/*
 * Sets up a fresh runtime folder for one attempt of a task run and records its starting state.
 * Create checks edition support, clears signal files and staging output left in the attempt
 * directory, builds a RuntimeContext from the task snapshot, the application settings and the
 * recovery counters carried over from earlier attempts, and then writes the live control file,
 * context.json and an initial heartbeat. RequestCancel signals cancellation by dropping a
 * timestamped cancel.request file into that same directory, which Create deletes for the next
 * setup.
 */
using System.Security.Cryptography;
using System.Text;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed class RuntimeFolderService
{
    private readonly ElnoRaPaths _paths;

    public RuntimeFolderService(ElnoRaPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// The edition check runs first, so an unsupported task fails before any folder is created or
    /// cleaned.
    /// </summary>
    public RuntimeContext Create(
        TaskRunSnapshot snapshot,
        Guid attemptId,
        int attemptNumber,
        AppSettings? settings = null,
        int drareriaRecoveryActionsAlreadyConsumed = 0,
        int drareriaConsecutiveRecoveryFailures = 0,
        bool drareriaRecoveryCircuitOpen = false)
    {
        // Recreate only this attempt's runtime area. The task definition stays untouched.
        EnglishEditionPolicy.EnsureSupported(snapshot.Task);

        var runRoot = _paths.RuntimeDirectory(snapshot.TaskRunId);
        var runtimeDirectory = _paths.RuntimeAttemptDirectory(snapshot.TaskRunId, attemptId);
        Directory.CreateDirectory(runRoot);
        Directory.CreateDirectory(runtimeDirectory);
        // Removes these files if the attempt directory already exists, so the attempt starts
        // without a result, cancel request, ownership record or diagnostics.
        foreach (var path in new[]
        {
            "result.json", "cancel.request", "ownership.json",
            "failure-diagnostic.json",
            "drareria-observation.json"
        }.Select(name => Path.Combine(runtimeDirectory, name)))
        {
            if (File.Exists(path)) File.Delete(path);
        }

        var recoveryDirectory = Path.Combine(runtimeDirectory, "recovery");
        Directory.CreateDirectory(recoveryDirectory);

        var outputStateRoot = Path.Combine(runtimeDirectory, "workspace", "output");
        if (!snapshot.Task.IndexedWorkbookBatch.Enabled && Directory.Exists(outputStateRoot))
        {
            // Indexed processing keeps its deterministic output/work state between attempts to
            // preserve resume and de-duplication. Other workflows remain attempt-isolated.
            Directory.Delete(outputStateRoot, recursive: true);
        }

        // Artifact staging and its marker are always cleared, unlike the indexed output state
        // above.
        var stagingDirectory = Path.Combine(runtimeDirectory, "artifact-staging");
        if (Directory.Exists(stagingDirectory))
        {
            Directory.Delete(stagingDirectory, recursive: true);
        }

        var stagingMarkerPath = Path.Combine(runtimeDirectory, "artifact-staging.json");
        if (File.Exists(stagingMarkerPath)) File.Delete(stagingMarkerPath);

        // A missing settings object falls back to AppSettings defaults for every Drareria switch
        // copied below.
        settings ??= new AppSettings();
        // RemainingAutomaticRetries is RetryCount minus the attempts already used, floored at 0:
        // with RetryCount 2, attempt 1 gets 2, attempt 3 gets 0 and attempt 4 still gets 0.
        // Carried recovery counters are clamped to non-negative. FinalOutputPath starts equal to
        // OutputPath, so Prepare can redirect OutputPath to staging while Publish still knows the
        // real target. The inline VBA hash is uppercase hex SHA-256 of the UTF-8 code, and empty
        // for other macro sources.
        var context = new RuntimeContext
        {
            TaskDefinitionId = snapshot.Task.Id,
            TaskRunId = snapshot.TaskRunId,
            AttemptId = attemptId,
            AttemptNumber = attemptNumber,
            RemainingAutomaticRetries = Math.Max(
                0,
                snapshot.Task.RetryCount - attemptNumber + 1),
            DrareriaAutomaticRecoverySafe = DrareriaOfficeMacroRecoveryPolicy
                .Evaluate(snapshot.Task).Allowed,
            DrareriaRouteDecisionMode = settings.DrareriaRouteDecisionMode,
            DrareriaUiErrorControlMode = settings.DrareriaUiErrorControlMode,
            DrareriaRecoveryControlMode = settings.DrareriaRecoveryControlMode,
            // Captured once at attempt creation. Recovery has its own consumption and
            // circuit state below.
            DrareriaKillSwitchEngaged = settings.DrareriaKillSwitchEngaged,
            DrareriaDynamicTimeoutEnabled = settings.DrareriaDynamicTimeoutEnabled,
            DrareriaSameEngineRecoveryEnabled = settings.DrareriaSameEngineRecoveryEnabled,
            DrareriaSameRouteRetryEnabled = settings.DrareriaSameRouteRetryEnabled,
            DrareriaCleanInstanceRestartEnabled = settings.DrareriaCleanInstanceRestartEnabled,
            DrareriaCheckpointRecoveryEnabled = settings.DrareriaCheckpointRecoveryEnabled,
            DrareriaBatchShrinkRecoveryEnabled = settings.DrareriaBatchShrinkRecoveryEnabled,
            DrareriaSameEngineVersionFallbackEnabled = settings.DrareriaSameEngineVersionFallbackEnabled,
            DrareriaFileIsolationEnabled = settings.DrareriaFileIsolationEnabled,
            DrareriaCrossEngineShadowEnabled = settings.DrareriaCrossEngineShadowEnabled,
            DrareriaCrossEngineControlledEnabled = settings.DrareriaCrossEngineControlledEnabled,
            DrareriaCrossEngineKillSwitchEngaged = settings.DrareriaCrossEngineKillSwitchEngaged,
            DrareriaCrossEngineR2Enabled = settings.DrareriaCrossEngineR2Enabled,
            DrareriaCrossEngineMinimumShadowObservations = settings
                .DrareriaCrossEngineMinimumShadowObservations,
            DrareriaMaximumActionsPerRun = settings.DrareriaMaximumActionsPerRun,
            DrareriaConsecutiveFailureThreshold = settings.DrareriaConsecutiveFailureThreshold,
            DrareriaRecoveryActionsAlreadyConsumed = Math.Max(0, drareriaRecoveryActionsAlreadyConsumed),
            DrareriaConsecutiveRecoveryFailures = Math.Max(0, drareriaConsecutiveRecoveryFailures),
            DrareriaRecoveryCircuitOpen = drareriaRecoveryCircuitOpen,
            DrareriaImplementationDigest = DrareriaEvidenceBinding.ImplementationDigest(snapshot),
            DrareriaRuleCatalogDigest = DrareriaUiErrorRuleCatalog.CatalogDigest,
            DrareriaLiveControlInitialized = true,
            IdempotencyKey = PluginIdempotency.ForTaskRun(snapshot.TaskRunId),
            TaskName = snapshot.Task.Name,
            TaskKind = snapshot.Task.TaskKind,
            Engine = EnglishEditionPolicy.ResolveEngine(snapshot.Task.Engine),
            MacroRuntime = snapshot.Task.MacroRuntime,
            WorkbookPath = snapshot.Task.WorkbookPath,
            MacroEntry = snapshot.Task.MacroEntry,
            MacroSource = snapshot.Task.MacroSource,
            InlineVbaCode = snapshot.Task.InlineVbaCode,
            InlineVbaSha256 = snapshot.Task.MacroSource == MacroSourceKind.InlineVba
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot.Task.InlineVbaCode)))
                : "",
            InlineVbaRiskAccepted = snapshot.Task.InlineVbaRiskAccepted,
            VbaModules = [.. snapshot.ResolvedVbaModules.Select(item => new RuntimeVbaModule
            {
                ModuleId = item.ModuleId,
                Version = item.Version,
                Name = item.Name,
                CodeName = item.CodeName,
                SourceCode = item.SourceCode,
                Sha256 = item.Sha256,
                IsEntry = item.IsEntry,
                TargetPlatform = item.TargetPlatform,
                SupportedEngines = item.SupportedEngines,
                MinimumHostVersion = item.MinimumHostVersion
            })],
            MacroInvocationMode = snapshot.Task.MacroInvocationMode,
            InputIterationMode = snapshot.Task.InputIterationMode,
            InputPathHandlingMode = snapshot.Task.InputPathHandlingMode,
            FolderSelectionQueue = snapshot.Task.FolderSelectionQueue,
            InputFilePatterns = snapshot.Task.InputFilePatterns,
            RecurseInputDirectories = snapshot.Task.RecurseInputDirectories,
            InputPaths = snapshot.Task.InputPaths,
            OutputPath = snapshot.Task.OutputPath,
            FinalOutputPath = snapshot.Task.OutputPath,
            Parameters = snapshot.Task.Parameters,
            Plugin = snapshot.ResolvedPlugin,
            PluginActionId = snapshot.Task.PluginActionId,
            PluginParameters = snapshot.Task.PluginParameters,
            PluginCredentialIds = snapshot.Task.PluginCredentialIds,
            PluginsDirectory = _paths.PluginsDirectory,
            MacroCredentialId = snapshot.Task.MacroCredentialId,
            OpenCredentialId = snapshot.Task.OpenCredentialId,
            InactivityTimeoutMinutes = snapshot.Task.InactivityTimeoutMinutes,
            MaxRuntimeMinutes = snapshot.Task.MaxRuntimeMinutes,
            GracefulCancelSeconds = snapshot.Task.GracefulCancelSeconds,
            HeartbeatExpectedSeconds = snapshot.Task.HeartbeatExpectedSeconds,
            BackupPolicy = snapshot.Task.BackupPolicy,
            IndexedWorkbookBatch = snapshot.Task.IndexedWorkbookBatch,
            RuntimeDirectory = runtimeDirectory,
            RunRuntimeDirectory = runRoot,
            RecoveryDirectory = recoveryDirectory,
            LicensingDirectory = Path.Combine(_paths.Root, "Licensing")
        };

        // Plans are attached before persisting, so context.json and the returned context both
        // include them.
        context = ExternalActionProtocol.AttachPlans(context);

        // The live control file starts from the kill-switch setting captured above.
        DrareriaLiveControl.Write(runtimeDirectory, settings.DrareriaKillSwitchEngaged);
        AtomicJsonFile.Write(Path.Combine(runtimeDirectory, "context.json"), context);
        // The first heartbeat marks the attempt as waiting for the Worker before anything has run.
        AtomicJsonFile.Write(
            Path.Combine(runtimeDirectory, "heartbeat.json"),
            new HeartbeatDocument
            {
                TaskRunId = snapshot.TaskRunId,
                CurrentStep = "Waiting for the Worker to start"
            });

        return context;
    }

    /// <summary>
    /// Writes an ISO 8601 round-trip UTC timestamp, replacing any earlier request for this attempt.
    /// </summary>
    public void RequestCancel(RuntimeContext context)
    {
        File.WriteAllText(
            Path.Combine(context.RuntimeDirectory, "cancel.request"),
            DateTimeOffset.UtcNow.ToString("O"),
            Encoding.UTF8);
    }
}
