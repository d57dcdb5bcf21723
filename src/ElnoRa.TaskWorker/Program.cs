/*
 * Runs one automation attempt as a separate worker process that takes a context file path and a
 * pipe name. It hashes the exact context bytes, receives a credential envelope over a named pipe,
 * and has the licensing layer verify and claim an execution ticket bound to that hash. Only then
 * does it dispatch to one of four paths: an executable plugin (once, or once per queued folder), a
 * simulation, an indexed workbook batch, or a single spreadsheet engine run. The parent process
 * talks to the worker only through files in the runtime directory: the worker writes
 * heartbeat.json, result.json, ownership.json, worker.log and the diagnostic files, and reads
 * cancel.request. Exit codes are 0 for success or cancellation, 1 for failure and 2 for bad
 * arguments.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Engines;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing.Windows;
using ElnoRa.Licensing;

namespace ElnoRa.TaskWorker;

/// <summary>
/// Holds no fields; every helper receives the RuntimeContext explicitly, so the runtime directory
/// files are the only state shared between calls.
/// </summary>
public static class Program
{
    /// <summary>
    /// Puts the main thread in a single-threaded COM apartment, which apartment-threaded COM
    /// objects created on this thread require.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Runs before arguments are parsed, so a failure here leaves context null, and the catch
        // only prints the redacted message to stderr and returns 1.
        ApplicationIntegrity.VerifyCurrentProcess("ElnoRa.TaskWorker.exe");
        // Flag names match case-insensitively, and the value is the argument that follows the
        // flag.
        var contextPath = Option(args, "--context");
        var pipeName = Option(args, "--pipe");
        if (contextPath is null || pipeName is null)
        {
            Console.Error.WriteLine("Usage: ElnoRa.TaskWorker --context PATH --pipe NAME");
            // Exit code 2 keeps usage errors apart from task failures (1) and success or
            // cancellation (0).
            return 2;
        }

        // Declared outside the try so the catch can still write result.json and worker.log once
        // deserialization has succeeded.
        RuntimeContext? context = null;
        try
        {
            // The file is read once, and the same buffer is both hashed and decoded, so the digest
            // later matched against the signed envelope describes exactly the content that was
            // deserialized.
            var contextBytes = File.ReadAllBytes(contextPath);
            // Convert.ToHexString produces uppercase hex, and AuthorizeExecution compares
            // case-insensitively, so an envelope digest in lowercase still matches.
            var actualContextSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(contextBytes));
            context = ElnoRaJson.Deserialize<RuntimeContext>(Encoding.UTF8.GetString(contextBytes));
            // Runs after context is assigned, so if it throws, the catch writes a result.json for
            // this attempt rather than only printing to stderr.
            EnglishEditionRuntimePolicy.EnsureSupported(context);
            // Any exception from Execute, including denied authorization and cancellation, ends up
            // in the catch below.
            var result = Execute(context, pipeName, actualContextSha256);
            // Runs after a normal return; the catch repeats the call so that failed runs are
            // redacted too.
            RedactRuntimeInlineSource(context);
            return result;
        }
        catch (Exception ex)
        {
            // The message is redacted before it reaches any output, stderr included, because it
            // may contain text taken from credentials or file content.
            var redacted = SecretRedactor.Redact(ex.Message);
            if (context is not null)
            {
                var cancelled = ex is OperationCanceledException;
                // The public result code comes from ErrorCodeFor, while logCode below is a
                // separate, finer label that goes only into worker.log.
                WriteResult(context, false, cancelled, ErrorCodeFor(ex), redacted);
                // A ticket-replay denial needs its own log label, so that pattern comes before the
                // general LicenseExecutionDeniedException pattern; switch patterns are tried top
                // to bottom.
                var logCode = ex switch
                {
                    ApplicationIntegrityException => "BINARY_INTEGRITY_FAILED",
                    LicenseExecutionDeniedException denied
                        when denied.Reason == LicenseDenialReason.TicketReplayDetected
                        => "TICKET_REPLAY_DETECTED",
                    LicenseExecutionDeniedException => "EXECUTION_TICKET_REJECTED",
                    _ => "WORKER_FAILED"
                };
                WriteWorkerLog(context, EventLevel.Error, logCode, redacted);
                RedactRuntimeInlineSource(context);
            }
            else
            {
                Console.Error.WriteLine(redacted);
            }
            // Cancellation counts as a clean exit with code 0, matching Execute, where a cancelled
            // result also returns 0.
            return ex is OperationCanceledException ? 0 : 1;
        }
    }

    /// <summary>
    /// Steps must run in this order: announce start, receive credentials, authorize, check cancel,
    /// then branch. Only an authorized worker reads the cancel file or starts any work.
    /// </summary>
    private static int Execute(RuntimeContext context, string pipeName, string contextSha256)
    {
        // Written before the pipe connect, which can wait up to 30 seconds, so the parent sees the
        // worker alive during that wait.
        WriteHeartbeat(context, "Worker started", "Connecting to the secure credential channel");
        var envelope = ReceiveCredentials(pipeName);
        // Throws on any denial, so no line below runs unless the ticket has been verified and
        // claimed.
        AuthorizeExecution(context, envelope, contextSha256);
        WriteWorkerLog(
            context,
            EventLevel.Info,
            "WORKER_EXECUTION_TICKET_VERIFIED",
            $"protocol={envelope.ProtocolVersion}; engine={context.Engine}; " +
            $"macroRuntime={context.MacroRuntime}");
        // The cancel.request file in the runtime directory is the cooperative cancel signal. It is
        // checked here, during input scanning, and before each indexed range.
        if (File.Exists(Path.Combine(context.RuntimeDirectory, "cancel.request")))
        {
            WriteResult(context, false, true, "CANCELLED", "The task was cancelled before it started.");
            return 0;
        }

        // Plugin tasks branch off before the credential checks and workspace preparation below.
        // They resolve batch inputs only in folder-queue mode, and they pass no scan progress
        // callback.
        if (context.TaskKind == AutomationTaskKind.ExecutablePlugin)
        {
            if (context.InputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue)
            {
                context = BatchInputResolver.Resolve(context, scanProgress: null);
            }
            return ExecutePlugin(context, envelope.PluginSecrets);
        }
        // Fails early with OF-CRED-001 and exit 1 when a macro credential id is configured but the
        // envelope has no password. A whitespace-only password still counts as present, because
        // this uses IsNullOrEmpty.
        if (context.MacroInvocationMode == MacroInvocationMode.ElnoRaProtocol
            && !string.IsNullOrWhiteSpace(context.MacroCredentialId)
            && string.IsNullOrEmpty(envelope.MacroPassword))
        {
            WriteResult(
                context,
                false,
                false,
                "OF-CRED-001",
                "The macro credential does not exist.");
            return 1;
        }
        // The open-password check applies only to sources that use a workbook host; other sources
        // never need an open credential.
        if (MacroSourceRules.UsesWorkbookHost(context.MacroSource)
            && !string.IsNullOrWhiteSpace(context.OpenCredentialId)
            && string.IsNullOrEmpty(envelope.OpenPassword))
        {
            WriteResult(
                context,
                false,
                false,
                "OF-CRED-001",
                "The workbook open credential does not exist.");
            return 1;
        }

        // Prepare returns a new context. Later steps must use the reassigned variable, not the one
        // received from Main.
        context = WorkspaceSafetyService.Prepare(context);
        // The lambda captures the variable context. While Resolve runs it reads the prepared
        // context; after this assignment it would see the resolved one.
        context = BatchInputResolver.Resolve(
            context,
            (currentFile, scanned) =>
            {
                if (File.Exists(Path.Combine(context.RuntimeDirectory, "cancel.request")))
                {
                    // Throwing here unwinds to Main's catch, which writes a CANCELLED result and
                    // exits 0.
                    throw new OperationCanceledException("The task was cancelled while scanning inputs.");
                }
                WriteHeartbeat(context, $"Scanning batch inputs (checked {scanned} files)", currentFile);
            });
        // The profile is only written to worker.log here; nothing else in this method uses it.
        var observabilityProfile = ExecutionObservabilityClassifier.For(
            context.MacroInvocationMode,
            context.InputIterationMode,
            context.InputPathHandlingMode);
        WriteWorkerLog(
            context,
            EventLevel.Info,
            "WATCHDOG_PROFILE",
            $"level={observabilityProfile.Level}; name={observabilityProfile.DisplayName}; " +
            $"activeHeartbeat={observabilityProfile.SupportsActiveHeartbeat}; " +
            $"itemProgress={observabilityProfile.SupportsItemProgress}; " +
            $"{observabilityProfile.Detail}");
        // Simulation runs after workspace preparation and input resolution but before any engine
        // is created. A test run therefore goes through the same setup without starting a
        // spreadsheet host.
        var simulation = SimulationMode(context);
        if (simulation is not null)
        {
            return RunSimulation(context, simulation);
        }

        // The current-file field shows the workbook path only for workbook-hosted sources, and an
        // empty string otherwise.
        WriteHeartbeat(
            context,
            $"Starting {context.Engine} / {context.MacroRuntime}",
            MacroSourceRules.UsesWorkbookHost(context.MacroSource) ? context.WorkbookPath : "");
        // Logs only the identity of each module (name, version, hash, platform, engines), never
        // its source text. Inline source counts as one entry, tagged with the attempt number and
        // its hash.
        if (context.MacroSource is MacroSourceKind.InlineVba or MacroSourceKind.ModuleLibrary)
        {
            var moduleSources = context.MacroSource == MacroSourceKind.InlineVba
                ? $"ElnoRaInline@attempt{context.AttemptNumber}:{context.InlineVbaSha256}"
                : string.Join(
                    ",",
                    context.VbaModules.Select(item =>
                        $"{item.CodeName}@v{item.Version}:{item.Sha256}:{item.TargetPlatform}:{item.SupportedEngines}:min={item.MinimumHostVersion}"));
            WriteWorkerLog(
                context,
                EventLevel.Info,
                "VBA_MODULE_SOURCES",
                $"count={(context.MacroSource == MacroSourceKind.InlineVba ? 1 : context.VbaModules.Count)}; modules={moduleSources}");
        }
        // One engine instance is created and then reused for every range when the indexed batch
        // path is taken.
        var engine = EngineFactory.Create(context.Engine, context.MacroRuntime);
        // The indexed batch path writes its own result and log lines, so control never returns to
        // the single-run code below.
        if (context.IndexedWorkbookBatch.Enabled)
        {
            return ExecuteIndexedWorkbookBatches(context, envelope, engine);
        }

        // Three callbacks feed the runtime files: the request's event reporters, an ownership
        // callback that rewrites ownership.json, and a progress callback whose counts become the
        // heartbeat percentage.
        var result = engine.Execute(
            new EngineExecutionRequest
            {
                Context = context,
                OpenPassword = envelope.OpenPassword,
                MacroPassword = envelope.MacroPassword,
                FolderQueueEventReported = folderEvent => ReportFolderQueueEvent(context, folderEvent),
                OfficeDialogEventReported = dialogEvent =>
                    ReportOfficeDialogEvent(context, dialogEvent)
            },
            ownership =>
            {
                // Rewritten each time the engine reports ownership, so the file always holds the
                // most recent report.
                AtomicJsonFile.Write(Path.Combine(context.RuntimeDirectory, "ownership.json"), ownership);
                WriteHeartbeat(
                    context,
                    ownership.OfficeOwnershipVerified
                        ? "The dedicated Office instance has been verified"
                        : "Office instance ownership verification failed",
                    context.WorkbookPath);
            },
            progress => WriteHeartbeat(
                context,
                progress.CurrentStep,
                progress.CurrentFile,
                progress.ProcessedCount,
                progress.TotalCount));
        // Parse reads the macro return according to the invocation mode. Any failed items reported
        // by the engine then override that reading.
        var parsed = MacroCompletionPolicy.Parse(context.MacroInvocationMode, result.MacroReturn);
        if (result.FailedCount > 0)
        {
            // Example: FailedCount 2 and ProcessedCount 10, with no failure code or message, give
            // OF-MACRO-002 and "The execution engine reported 2/10 failed items."
            parsed = new ParsedMacroResult(
                false,
                false,
                string.IsNullOrWhiteSpace(result.FailureCode)
                    ? "OF-MACRO-002"
                    : result.FailureCode,
                string.IsNullOrWhiteSpace(result.FailureMessage)
                    ? $"The execution engine reported {result.FailedCount}/{result.ProcessedCount} failed items."
                    : result.FailureMessage);
        }
        // The macro return is formatted with the invariant culture, so a value of 1.5 is written
        // as "1.5" whatever the machine locale is.
        WriteResult(
            context,
            parsed.Succeeded,
            parsed.Cancelled,
            parsed.Code,
            parsed.Message,
            Convert.ToString(result.MacroReturn, System.Globalization.CultureInfo.InvariantCulture) ?? "",
            processedCount: result.ProcessedCount,
            failedCount: result.FailedCount);
        WriteWorkerLog(
            context,
            parsed.Succeeded ? EventLevel.Info : EventLevel.Error,
            parsed.Succeeded ? "TASK_SUCCEEDED" : "TASK_FAILED",
            parsed.Code);
        RedactRuntimeInlineSource(context);
        // A cancelled result exits 0, like success; only a real failure exits 1.
        return parsed.Succeeded || parsed.Cancelled ? 0 : 1;
    }

    /// <summary>
    /// Runs the plugin once in normal mode, or once per queued folder in folder-queue mode. It
    /// stops at the first failed run, then writes a single aggregated result.json.
    /// </summary>
    private static int ExecutePlugin(
        RuntimeContext context,
        IReadOnlyDictionary<string, string> secrets)
    {
        WriteHeartbeat(
            context,
            $"Starting plugin {context.Plugin?.Manifest.Name ?? context.TaskName}",
            context.Plugin?.InstallPath ?? "");
        var folderQueue = context.InputPathHandlingMode ==
            InputPathHandlingMode.FolderSelectionQueue;
        // In normal mode the array holds a single null entry, which ExecutePluginOnce reads as a
        // plain run with no folder and no queue controllers.
        var pluginFolderPaths = folderQueue
            ? context.FolderSelectionQueuePaths.ToArray()
            : [null];
        var executions = new List<ExecutablePluginResult>(pluginFolderPaths.Length);
        for (var index = 0; index < pluginFolderPaths.Length; index++)
        {
            var folderPath = pluginFolderPaths[index];
            if (folderPath is not null)
            {
                // Only folder runs are logged here, with a 1-based position such as "folder=2/3;
                // path=...".
                WriteWorkerLog(
                    context,
                    EventLevel.Info,
                    "PLUGIN_FOLDER_INVOCATION_STARTED",
                    $"folder={index + 1}/{pluginFolderPaths.Length}; path={folderPath}");
            }
            var execution = ExecutePluginOnce(
                context,
                secrets,
                folderPath,
                index + 1,
                pluginFolderPaths.Length);
            executions.Add(execution);
            if (!execution.Succeeded)
            {
                // The external handler owns its browse dialog. Once a folder
                // is rejected, ElnoRa must not open another picker for a
                // handler contract it cannot safely continue.
                break;
            }
        }
        // Passing the planned count lets the aggregate treat a loop that stopped early as a
        // failure, even when every recorded run succeeded.
        var result = AggregatePluginExecutions(
            executions,
            pluginFolderPaths.Length,
            folderQueue);
        WriteResult(
            context,
            result.Succeeded,
            result.Cancelled,
            result.Code,
            result.Message,
            exitCode: result.ExitCode,
            durationMilliseconds: result.DurationMilliseconds,
            processedCount: result.ProcessedCount,
            failedCount: result.FailedCount,
            resultFiles: result.ResultFiles,
            stdoutLogPath: result.StdoutLogPath,
            stderrLogPath: result.StderrLogPath,
            externalActions: executions
                .Select(item => item.ExternalAction)
                .Where(item => item is not null)
                .Cast<ExternalActionEvidenceDocument>()
                .ToArray());
        return result.Succeeded || result.Cancelled ? 0 : 1;
    }

    /// <summary>
    /// Performs one plugin process run. Once the process has started, the callback records
    /// ownership, and in folder mode it starts a folder-queue controller and a dialog controller
    /// aimed at that process. After the run, the queue outcome can turn the result into a failure,
    /// and the generated output file is added to the result files. The finally block disposes
    /// whichever controllers were created.
    /// </summary>
    private static ExecutablePluginResult ExecutePluginOnce(
        RuntimeContext context,
        IReadOnlyDictionary<string, string> secrets,
        string? folderPath,
        int executionIndex,
        int executionTotal)
    {
        // The output name is chosen before the process starts, so it is one that was free at that
        // moment.
        var pluginOutputPath = folderPath is null
            ? null
            : BuildUniquePluginOutputPath(folderPath);
        // Declared outside the try so the finally can dispose them. They stay null in normal mode,
        // or when the started callback never runs.
        FolderSelectionQueueController? folderQueueController = null;
        OfficeConfirmationDialogController? confirmationDialogController = null;
        try
        {
            // GetAwaiter().GetResult() blocks this thread and rethrows the original exception
            // rather than an AggregateException, so Main's type-based error mapping still sees the
            // real exception type.
            var result = ExecutablePluginExecutor.ExecuteAsync(
                    context,
                    secrets,
                    process =>
                    {
                        using var current = System.Diagnostics.Process.GetCurrentProcess();
                        // The plugin process is identified by its id plus its start time, so a
                        // later process that reuses the same id cannot be mistaken for it.
                        var targetIdentity = new ProcessIdentity
                        {
                            ProcessId = process.ProcessId,
                            StartTimeUtcTicks = process.StartTimeUtcTicks
                        };
                        var ownershipPath = Path.Combine(
                            context.RuntimeDirectory,
                            "ownership.json");
                        // Records this worker and the plugin process as the owned pair for the
                        // attempt. For plugins the ownership-verified flag is always set to true,
                        // and the process name comes from the manifest entry point.
                        AtomicJsonFile.Write(ownershipPath, new AttemptOwnership
                        {
                            TaskRunId = context.TaskRunId,
                            AttemptId = context.AttemptId,
                            Worker = new ProcessIdentity
                            {
                                ProcessId = current.Id,
                                StartTimeUtcTicks = current.StartTime.ToUniversalTime().Ticks
                            },
                            Office = targetIdentity,
                            OfficeOwnershipVerified = true,
                            OfficeProcessName = context.Plugin?.Manifest.EntryPoint ?? "plugin",
                            Engine = SpreadsheetEngineKind.Executable.ToString()
                        });
                        WriteHeartbeat(
                            context,
                            folderPath is null
                                ? "Plugin process started"
                                : $"Processing folder {executionIndex}/{executionTotal}",
                            folderPath ?? context.Plugin?.Manifest.EntryPoint ?? "");
                        if (folderPath is null)
                        {
                            // Normal runs return here, so no queue or dialog controllers are
                            // created.
                            return;
                        }
                        // Example: prompt timeout 30, plugin effective timeout 1800 and
                        // MaxRuntimeMinutes 20 give min(1800, 1200) = 1200, then max(30, 1200) =
                        // 1200, clamped to the range 5 to 3600, which gives 1200. Without a
                        // plugin, 3600 takes the place of the manifest timeout. The checked
                        // multiplication throws on overflow instead of wrapping.
                        var queueTimeoutSeconds = Math.Clamp(
                            Math.Max(
                                context.FolderSelectionQueue.ContinuePromptTimeoutSeconds,
                                Math.Min(
                                    context.Plugin is null
                                        ? 3600
                                        : PluginManifestRules.EffectiveTimeoutSeconds(
                                            context.Plugin.Manifest,
                                            context.PluginActionId),
                                    checked(context.MaxRuntimeMinutes * 60))),
                            5,
                            3600);
                        // Copies the queue definition with only the timeout replaced; the
                        // context's own definition is not changed.
                        var queueDefinition = context.FolderSelectionQueue with
                        {
                            ContinuePromptTimeoutSeconds = queueTimeoutSeconds
                        };
                        // Each controller gets exactly one folder, because this method runs once
                        // per folder. Process exit counts as completion, and the precomputed
                        // output path is passed, or "" if there is none.
                        folderQueueController = new FolderSelectionQueueController(
                            targetIdentity,
                            [folderPath],
                            queueDefinition,
                            context.RuntimeDirectory,
                            folderEvent => ReportFolderQueueEvent(context, folderEvent),
                            null,
                            null,
                            captureExistingWindows: true,
                            processExitCompletesTask: true,
                            pluginOutputPath ?? "");
                        folderQueueController.Start();
                        // The dialog controller has no window handle, so it works from the plugin
                        // process identity. Which button to press is decided by the classifier,
                        // using the plugin's process id and the queue controller's current
                        // snapshot.
                        confirmationDialogController = new OfficeConfirmationDialogController(
                            targetIdentity,
                            officeHwnd: 0,
                            dialogEvent => ReportOfficeDialogEvent(context, dialogEvent),
                            currentFile: folderPath,
                            selectButton: evidence =>
                                OfficeConfirmationDialogClassifier.SelectPluginCompletionButton(
                                    evidence,
                                    targetIdentity.ProcessId,
                                    folderQueueController!.Snapshot),
                            captureExistingWindows: true,
                            processExitCompletesTask: true);
                        confirmationDialogController.Start();
                    },
                    progress =>
                    {
                        // Maps per-folder progress onto the whole queue. Example: folder 2 of 4 at
                        // 50% gives ((2 - 1) + 0.5) / 4 × 100 = 37.5.
                        var totalPercent = folderPath is null
                            ? progress.ProgressPercent
                            : ((executionIndex - 1) + progress.ProgressPercent / 100d) /
                                executionTotal * 100d;
                        // In folder mode the counts are the folders finished before this one and
                        // the total number of folders, not the plugin's own item counts.
                        WriteHeartbeat(
                            context,
                            string.IsNullOrWhiteSpace(progress.Message)
                                ? folderPath is null
                                    ? "Plugin is running"
                                    : $"Processing folder {executionIndex}/{executionTotal}"
                                : progress.Message,
                            !string.IsNullOrWhiteSpace(progress.CurrentFile)
                                ? progress.CurrentFile
                                : folderPath ?? "",
                            folderPath is null ? progress.ProcessedCount : executionIndex - 1,
                            folderPath is null ? progress.TotalCount : executionTotal,
                            totalPercent);
                    },
                    (level, code, message) => WriteWorkerLog(
                        context,
                        level,
                        code,
                        executionTotal > 1
                            ? $"folder={executionIndex}/{executionTotal}; {message}"
                            : message),
                    CancellationToken.None,
                    executionIndex,
                    executionTotal)
                .GetAwaiter()
                .GetResult();
            // The queue is finished in a way that matches the plugin outcome. Only a non-null
            // queue result that failed changes the plugin result, replacing its success flag, code
            // and message.
            if (folderQueueController is not null)
            {
                var queueResult = result.Succeeded
                    ? folderQueueController.CompleteAfterMacroReturn()
                    : folderQueueController.StopAfterMacroFailure();
                if (queueResult is not null && !queueResult.Succeeded)
                {
                    result = result with
                    {
                        Succeeded = false,
                        Code = queueResult.Code,
                        Message = queueResult.Message
                    };
                }
            }
            // The generated file is added only after a successful run in which it actually exists.
            // The case-insensitive Distinct drops it if the plugin already listed the same path.
            if (result.Succeeded &&
                !string.IsNullOrWhiteSpace(pluginOutputPath) &&
                File.Exists(pluginOutputPath))
            {
                result = result with
                {
                    ResultFiles = result.ResultFiles
                        .Append(pluginOutputPath)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray()
                };
            }
            return result;
        }
        finally
        {
            // Disposal happens even when the run throws, and the dialog controller is released
            // before the queue controller.
            confirmationDialogController?.Dispose();
            folderQueueController?.Dispose();
        }
    }

    private static ExecutablePluginResult AggregatePluginExecutions(
        IReadOnlyList<ExecutablePluginResult> executions,
        int expectedCount,
        bool folderQueue)
    {
        // In normal mode this method receives the one and only invocation. In
        // folder queue mode, only a complete successful folder sequence is a
        // successful dispatch; a cancellation on the third folder must not make
        // the first two outputs disappear from the durable audit trail.
        var representative = executions[^1];
        var succeeded = executions.Count == expectedCount &&
            executions.All(item => item.Succeeded);
        var succeededCount = executions.Count(item => item.Succeeded);
        var processedCount = executions.Sum(item => item.ProcessedCount);
        var failedCount = executions.Sum(item => item.FailedCount);
        // Example: three folders planned, and the second one fails. Two runs are recorded, so
        // succeeded is false and the code and message come from the second run. FailedCount is at
        // least 1, ProcessedCount is max(sum, 1), and the result files of both runs are kept.
        return representative with
        {
            Succeeded = succeeded,
            Code = succeeded ? "SUCCESS" : representative.Code,
            Message = succeeded && folderQueue && expectedCount > 1
                ? $"The plugin completed {expectedCount} folders in sequence."
                : representative.Message,
            DurationMilliseconds = executions.Sum(item => item.DurationMilliseconds),
            // A queue is expected to select many folders. Normal StdOut/StdErr
            // protocols return zero or one item, so retain the larger
            // explicitly observed value to preserve non-queue behavior.
            ProcessedCount = folderQueue
                ? Math.Max(processedCount, succeededCount)
                : processedCount,
            FailedCount = folderQueue && !succeeded
                ? Math.Max(failedCount, 1)
                : failedCount,
            ResultFiles = executions
                .SelectMany(item => item.ResultFiles)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
    }

    /// <summary>
    /// Names the output PDF after the selected folder and places it inside that folder, picking the
    /// first name not yet taken.
    /// </summary>
    private static string BuildUniquePluginOutputPath(string folderPath)
    {
        var folder = Path.GetFullPath(folderPath);
        // Trailing separators are trimmed first; otherwise GetFileName of a path such as
        // "Reports\" would return an empty name.
        var folderName = Path.GetFileName(folder.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(folderName))
        {
            folderName = "output";
        }
        var path = Path.Combine(folder, folderName + ".pdf");
        if (!File.Exists(path))
        {
            return path;
        }
        // Tries "Reports.pdf", then "Reports (1).pdf" up to "Reports (999).pdf", and after that
        // falls back to a GUID suffix, which is practically always free.
        for (var counter = 1; counter <= 999; counter++)
        {
            path = Path.Combine(folder, $"{folderName} ({counter}).pdf");
            if (!File.Exists(path))
            {
                return path;
            }
        }
        return Path.Combine(folder, $"{folderName}-{Guid.NewGuid():N}.pdf");
    }

    /// <summary>
    /// Works through the configured index range in planned chunks, starting from the session's next
    /// index, so an attempt that resumes skips the ranges already committed. Each range goes
    /// through prepare, execute, parse, and then promote and commit. The final success result is
    /// written only after every range has committed.
    /// </summary>
    private static int ExecuteIndexedWorkbookBatches(
        RuntimeContext context,
        WorkerCredentialEnvelope credentials,
        ISpreadsheetEngine engine)
    {
        var session = IndexedWorkbookBatchRuntime.Open(context);
        var batch = context.IndexedWorkbookBatch;
        // Example: FirstIndex 1, LastIndex 100 and a session NextIndex of 41 give totalCount 100
        // and completedCount 40.
        var totalCount = batch.LastIndex - batch.FirstIndex + 1;
        var completedCount = session.NextIndex - batch.FirstIndex;
        var macroReturn = "";
        WriteWorkerLog(
            context,
            EventLevel.Info,
            "INDEXED_BATCH_RESUME",
            $"next={session.NextIndex}; first={batch.FirstIndex}; " +
            $"last={batch.LastIndex}; size={batch.BatchSize}; " +
            $"completed={completedCount}/{totalCount}");
        foreach (var range in IndexedWorkbookBatchRuntime.Plan(batch, session.NextIndex))
        {
            // Cancellation is checked only between ranges; a range that is already executing runs
            // to its end.
            ThrowIfCancelRequested(context);
            WriteHeartbeat(
                context,
                $"Preparing indexes {range.StartIndex}-{range.EndIndex}",
                session.OriginalWorkbookPath,
                completedCount,
                totalCount);
            // Each range runs against the work item's own context and temporary workbook.
            // Heartbeats and logs still use the outer context and its runtime directory.
            var workItem = IndexedWorkbookBatchRuntime.Prepare(session, range);
            var result = engine.Execute(
                new EngineExecutionRequest
                {
                    Context = workItem.Context,
                    OpenPassword = credentials.OpenPassword,
                    MacroPassword = credentials.MacroPassword,
                    OfficeDialogEventReported = dialogEvent =>
                        ReportOfficeDialogEvent(context, dialogEvent)
                },
                ownership =>
                {
                    AtomicJsonFile.Write(
                        Path.Combine(context.RuntimeDirectory, "ownership.json"),
                        ownership);
                    WriteHeartbeat(
                        context,
                        ownership.OfficeOwnershipVerified
                            ? $"Indexes {range.StartIndex}-{range.EndIndex}: the dedicated Office instance has been verified"
                            : $"Indexes {range.StartIndex}-{range.EndIndex}: Office instance ownership verification failed",
                        workItem.TemporaryWorkbookPath,
                        completedCount,
                        totalCount);
                },
                _ => WriteHeartbeat(
                    context,
                    $"Executing indexes {range.StartIndex}-{range.EndIndex}",
                    workItem.TemporaryWorkbookPath,
                    completedCount,
                    totalCount));
            // Same failure override as the single run: any failed items turn the parsed result
            // into OF-MACRO-002 or into the engine's own code.
            var parsed = MacroCompletionPolicy.Parse(
                context.MacroInvocationMode,
                result.MacroReturn);
            if (result.FailedCount > 0)
            {
                parsed = new ParsedMacroResult(
                    false,
                    false,
                    string.IsNullOrWhiteSpace(result.FailureCode)
                        ? "OF-MACRO-002"
                        : result.FailureCode,
                    string.IsNullOrWhiteSpace(result.FailureMessage)
                        ? $"The execution engine reported {result.FailedCount}/{result.ProcessedCount} failed items."
                        : result.FailureMessage);
            }
            // A failing range returns before PromoteAndCommit, so completedCount and the session
            // stay at the last committed range.
            if (!parsed.Succeeded)
            {
                WriteResult(
                    context,
                    false,
                    parsed.Cancelled,
                    parsed.Code,
                    parsed.Message,
                    Convert.ToString(
                        result.MacroReturn,
                        System.Globalization.CultureInfo.InvariantCulture) ?? "");
                return parsed.Cancelled ? 0 : 1;
            }
            // Only the last successful range's return value is kept, and it is what the final
            // result reports.
            macroReturn = Convert.ToString(
                result.MacroReturn,
                System.Globalization.CultureInfo.InvariantCulture) ?? "";

            WriteHeartbeat(
                context,
                $"Validating the output of indexes {range.StartIndex}-{range.EndIndex}",
                workItem.BatchDirectory,
                completedCount,
                totalCount);
            // The session is replaced by the committed one, and progress is recomputed from its
            // new NextIndex.
            session = IndexedWorkbookBatchRuntime.PromoteAndCommit(session, workItem);
            completedCount = session.NextIndex - batch.FirstIndex;
            // The cleanup outcome is only logged; a temporary folder that cannot be removed does
            // not fail the task.
            var temporaryCleaned = IndexedWorkbookBatchRuntime.TryCleanupCommittedBatch(session, workItem);
            WriteHeartbeat(
                context,
                $"Committed indexes {range.StartIndex}-{range.EndIndex}",
                session.OriginalWorkbookPath,
                completedCount,
                totalCount);
            WriteWorkerLog(
                context,
                EventLevel.Info,
                "INDEXED_BATCH_COMMITTED",
                $"range={range.StartIndex}-{range.EndIndex}; " +
                $"next={session.NextIndex}; completed={completedCount}/{totalCount}; " +
                $"temporaryCleaned={temporaryCleaned}");
        }

        // Runs only after every planned range has committed. If Plan yields no ranges, the loop is
        // skipped and success is reported with an empty macro return.
        var temporaryRootCleaned = IndexedWorkbookBatchRuntime.TryCleanupAfterSuccess(session);
        IndexedWorkbookBatchRuntime.MaterializeCommittedOutputs(session);
        WriteResult(
            context,
            true,
            false,
            "SUCCESS",
            $"Indexes {batch.FirstIndex}-{batch.LastIndex} have all completed.",
            macroReturn);
        WriteWorkerLog(
            context,
            EventLevel.Info,
            "TASK_SUCCEEDED",
            $"indexedRange={batch.FirstIndex}-{batch.LastIndex}; " +
            $"completed={totalCount}/{totalCount}; " +
            $"temporaryRootCleaned={temporaryRootCleaned}");
        RedactRuntimeInlineSource(context);
        return 0;
    }

    /// <summary>
    /// Throws OperationCanceledException, which Main turns into a CANCELLED result with exit code
    /// 0.
    /// </summary>
    private static void ThrowIfCancelRequested(RuntimeContext context)
    {
        if (File.Exists(Path.Combine(context.RuntimeDirectory, "cancel.request")))
        {
            throw new OperationCanceledException("The indexed batch task was cancelled. ");
        }
    }

    /// <summary>
    /// Protocol: connect to the local pipe, send a READY line, then read exactly one line of JSON
    /// holding the credential envelope.
    /// </summary>
    private static WorkerCredentialEnvelope ReceiveCredentials(string pipeName)
    {
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(
            ".",
            pipeName,
            System.IO.Pipes.PipeDirection.InOut,
            System.IO.Pipes.PipeOptions.CurrentUserOnly);
        // After 30 seconds without a server the connect throws a TimeoutException, which
        // ErrorCodeFor maps to OF-MACRO-002.
        pipe.Connect(timeout: 30000);
        // UTF-8 without a BOM in both directions, with BOM detection turned off, and a buffer size
        // of -1, which selects the default size. leaveOpen lets the pipe's own using statement
        // close the stream.
        using var reader = new StreamReader(
            pipe,
            new UTF8Encoding(false),
            detectEncodingFromByteOrderMarks: false,
            bufferSize: -1,
            leaveOpen: true);
        using var writer = new StreamWriter(
            pipe,
            new UTF8Encoding(false),
            bufferSize: -1,
            leaveOpen: true)
        {
            AutoFlush = true
        };
        // AutoFlush sends READY straight away. Without it the line could stay in the buffer while
        // the worker blocks on the read, and neither side would go on.
        writer.WriteLine("READY");
        // Credentials are the first secret-bearing input after context
        // hardening. Bound the read before JSON allocation.
        var payload = ReadBoundedLine(reader, maximumCharacters: 65_536)
            ?? throw new EndOfStreamException("The Agent did not send credentials.");
        return ElnoRaJson.Deserialize<WorkerCredentialEnvelope>(payload);
    }

    /// <summary>
    /// Checks the context digest first and then the licensing directory, before any key or
    /// configuration file is loaded. It then builds a request that binds the ticket to this task
    /// run, attempt, engine, feature, context digest and worker process, and verifies and claims
    /// it.
    /// </summary>
    private static void AuthorizeExecution(
        RuntimeContext context,
        WorkerCredentialEnvelope envelope,
        string actualContextSha256)
    {
        if (!string.Equals(envelope.ContextSha256,
            actualContextSha256,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new LicenseExecutionDeniedException(
                LicenseDenialReason.ExecutionTicketContextMismatch,
                "Worker context digest does not match the signed execution envelope.");
        }
        if (string.IsNullOrWhiteSpace(context.LicensingDirectory))
        {
            throw new LicenseExecutionDeniedException(
                LicenseDenialReason.LicensingStateUnavailable,
                "Worker licensing state directory is missing.");
        }
        try
        {
            var config = LicenseRuntimeConfiguration.Load(
                AppContext.BaseDirectory);
            // The issuer, the audience and the public keys all come from files next to the
            // executable, not from the envelope.
            var keys = LicensePublicKeys.LoadRequired(
                Path.Combine(
                    AppContext.BaseDirectory,
                    "license-public-keys.json"));
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            // Claimed tickets are recorded in a file inside the licensing directory, which is why
            // the directory check above must run first.
            var replayStore = new DpapiExecutionTicketReplayStore(
                Path.Combine(
                    context.LicensingDirectory,
                    "execution-ticket-replay.bin"));
            // WorkerPid and WorkerStartTicks tie the claim to this exact process; the start time
            // is converted to UTC ticks.
            var request = new WorkerExecutionAuthorizationRequest
            {
                LicenseJws = envelope.LicenseJws,
                ValidationAssertionJws = envelope.ValidationAssertionJws,
                ExecutionTicketJws = envelope.ExecutionTicketJws,
                // The Worker verifies ordinary JSON/base64url strings. Keep
                // that trust boundary isolated from the device token codec so
                // the Agent and Worker cannot load conflicting DTOs.
                DevicePublicJwk = new Es256PublicJwk(
                    envelope.DevicePublicJwk.KeyId,
                    envelope.DevicePublicJwk.Curve,
                    envelope.DevicePublicJwk.X,
                    envelope.DevicePublicJwk.Y),
                TaskRunId = context.TaskRunId.ToString("D"),
                AttemptId = context.AttemptId.ToString("D"),
                Engine = context.Engine.ToString(),
                RequiredFeature = TaskLicenseFeatures.RequiredFeature(context.Engine),
                ContextSha256 = actualContextSha256,
                WorkerPid = process.Id,
                WorkerStartTicks = process.StartTime.ToUniversalTime().Ticks,
                ProtocolVersion = envelope.ProtocolVersion
            };
            WorkerExecutionAuthorization.VerifyAndClaim(
                request,
                keys,
                config.Issuer,
                config.Audience,
                replayStore);
        }
        catch (LicenseExecutionDeniedException)
        {
            // Rethrown unchanged so the specific reason, such as TicketReplayDetected, reaches
            // Main's log label.
            throw;
        }
        catch (Exception ex) when (ex is
            IOException or
            UnauthorizedAccessException or
            InvalidDataException or
            LicenseTokenException)
        {
            // Storage and token read errors become a SecureStoreUnavailable denial. Other
            // exception types propagate unchanged and map to OF-MACRO-002.
            throw new LicenseExecutionDeniedException(
                LicenseDenialReason.SecureStoreUnavailable,
                "Worker authorization trust state is unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads one character at a time so that no more than the limit is ever buffered. '\n' ends the
    /// line and '\r' is dropped wherever it appears. End of stream returns null only if nothing was
    /// read, otherwise the partial line.
    /// </summary>
    private static string? ReadBoundedLine(TextReader reader, int maximumCharacters)
    {
        var builder = new StringBuilder(Math.Min(maximumCharacters, 4096));
        while (true)
        {
            var value = reader.Read();
            if (value < 0)
            {
                return builder.Length == 0 ? null : builder.ToString();
            }
            if (value == '\n')
            {
                return builder.ToString();
            }
            if (value == '\r')
            {
                continue;
            }
            // With a limit of 65,536, exactly 65,536 characters are accepted, and the next one
            // throws. The message does not contain "plugin", so ErrorCodeFor maps it to
            // OF-CONFIG-001.
            if (builder.Length >= maximumCharacters)
            {
                throw new InvalidDataException(
                    "Agent security-envelope payload exceeds the protocol limit.");
            }
            builder.Append((char)value);
        }
    }

    /// <summary>
    /// Returns the lowercased mode only when the parameter exists and is a JSON string. Any other
    /// value kind, or a missing key, means a normal run.
    /// </summary>
    private static string? SimulationMode(RuntimeContext context)
    {
        return context.Parameters.TryGetValue("elnora.simulate", out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()?.ToLowerInvariant()
            : null;
    }

    /// <summary>
    /// Stands in for the engine with fixed outcomes, writing result.json the same way as real runs.
    /// The return codes follow the same rule: 0 for success or cancellation, 1 for failure.
    /// </summary>
    private static int RunSimulation(RuntimeContext context, string mode)
    {
        WriteHeartbeat(context, $"Simulation: {mode}", "");
        switch (mode)
        {
            case "success":
                Thread.Sleep(100);
                WriteResult(context, true, false, "SUCCESS", "", "SUCCESS");
                return 0;
            case "success-output":
                if (string.IsNullOrWhiteSpace(context.OutputPath))
                {
                    throw new InvalidDataException("The simulated output is missing a workspace directory.");
                }
                // Writes a real file under OutputPath and lists it in the result files, so the
                // output handling after the run has something to find.
                Directory.CreateDirectory(context.OutputPath);
                var file = Path.Combine(context.OutputPath, "agent-committed.txt");
                File.WriteAllText(file, "published by Agent after validation", new UTF8Encoding(false));
                WriteResult(
                    context,
                    true,
                    false,
                    "SUCCESS",
                    "",
                    "SUCCESS",
                    resultFiles: [file]);
                return 0;
            case "failure":
                WriteResult(context, false, false, "OF-MACRO-002", "The simulation failed.", "FAILED");
                return 1;
            case "cancel":
                WriteResult(context, false, true, "CANCELLED", "The simulation was cancelled.", "CANCELLED");
                return 0;
            case "cooperative-cancel":
                // Polls every 50 ms for up to 10 seconds. A cancel file found after the loop still
                // counts, even if it appeared right at the deadline.
                var deadline = DateTimeOffset.UtcNow.AddSeconds(10);
                var cancel = Path.Combine(context.RuntimeDirectory, "cancel.request");
                while (!File.Exists(cancel) && DateTimeOffset.UtcNow < deadline)
                {
                    Thread.Sleep(50);
                }

                if (File.Exists(cancel))
                {
                    WriteResult(context, false, true, "CANCELLED", "The simulated Worker responded to the cooperative cancel.", "CANCELLED");
                    return 0;
                }
                WriteResult(context, false, false, "OF-MACRO-002", "Timed out waiting for the cooperative cancel.", "FAILED");
                return 1;
            default:
                // An unrecognized mode is a configuration error (OF-CONFIG-001), not a macro
                // failure.
                WriteResult(context, false, false, "OF-CONFIG-001", "Unknown simulation mode.");
                return 1;
        }
    }

    /// <summary>
    /// Rewrites heartbeat.json on every call, so only the latest state is kept. The monotonic clock
    /// value is stored next to the wall-clock time.
    /// </summary>
    private static void WriteHeartbeat(
        RuntimeContext context,
        string step,
        string currentFile,
        int processedCount = 0,
        int totalCount = 0,
        double? progressPercent = null)
    {
        var path = Path.Combine(context.RuntimeDirectory, "heartbeat.json");
        var document = new HeartbeatDocument
        {
            TaskRunId = context.TaskRunId,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            MonotonicMilliseconds = ProcessMonotonicClock.MillisecondsNow(),
            CurrentStep = step,
            CurrentFile = currentFile,
            ProcessedCount = processedCount,
            TotalCount = totalCount,
            ProgressPercent = progressPercent ??
                (totalCount > 0
                    ? Math.Round(processedCount * 100.0 / totalCount, 2)
                    : 0),
            Message = step
        };
        AtomicJsonFile.Write(path, document);
    }

    /// <summary>
    /// The first matching pattern wins, so order matters. Engine exceptions supply their own code,
    /// and any exception type not listed maps to OF-MACRO-002.
    /// </summary>
    private static string ErrorCodeFor(Exception exception)
    {
        return exception switch
        {
            OperationCanceledException => "CANCELLED",
            ApplicationIntegrityException => "OF-INTEGRITY-100",
            LicenseExecutionDeniedException => "OF-LIC-EXEC-001",
            EnglishEditionCapabilityException => "OF-EDITION-001",
            ElnoRaEngineException engine => engine.Code,
            FolderQueueInputException => "OF-FOLDER-001",
            FileNotFoundException => "OF-FILE-002",
            // The executable plugin protocol has a small set of userless
            // diagnostics: malformed/oversized stdout, invalid exit code, and
            // contained log-path failures. Keep the stable public code while
            // preserving the detailed, already-redacted worker.log record.
            InvalidDataException when exception.Message.Contains(
                "plugin",
                StringComparison.OrdinalIgnoreCase) => "OF-PLUGIN-001",
            InvalidDataException => "OF-CONFIG-001",
            UnauthorizedAccessException => "OF-FILE-003",
            _ => "OF-MACRO-002"
        };
    }

    /// <summary>
    /// Example: 2 folders selected and 3 remaining give a heartbeat of 2 of 5, which is 40%.
    /// </summary>
    private static void ReportFolderQueueEvent(
        RuntimeContext context,
        FolderQueueAutomationEvent folderEvent)
    {
        var total = folderEvent.SelectedCount + folderEvent.RemainingCount;
        WriteHeartbeat(
            context,
            folderEvent.Message,
            folderEvent.CurrentPath,
            processedCount: folderEvent.SelectedCount,
            totalCount: total);
        WriteWorkerLog(
            context,
            folderEvent.Level,
            folderEvent.EventCode,
            $"message={folderEvent.Message}; taskRunId={context.TaskRunId:D}; " +
            $"attemptId={context.AttemptId:D}; " +
            $"officePid={folderEvent.OfficePid}; state={folderEvent.State}; " +
            $"path={folderEvent.CurrentPath}; remaining={folderEvent.RemainingCount}; " +
            $"selected={folderEvent.SelectedCount}; title={folderEvent.WindowTitle}; " +
            $"class={folderEvent.WindowClass}; retry={folderEvent.RetryAttempt}; " +
            $"errorCode={folderEvent.ErrorCode}; reason={folderEvent.ErrorReason}");
    }

    private static void ReportOfficeDialogEvent(
        RuntimeContext context,
        OfficeDialogAutomationEvent dialogEvent)
    {
        // The diagnostic is sanitized before anything is written, so neither of the two files
        // below ever holds unredacted text.
        var diagnostic = dialogEvent.FailureDiagnostic is null
            ? null
            : SanitizeFailureDiagnostic(context, dialogEvent.FailureDiagnostic);
        if (diagnostic is not null)
        {
            // DRARERIA enforcement turns only Prompt ambiguity or a closed Both
            // branch into a durable handoff clue. Warning, one closed channel
            // and unknown evidence remain context and must not replace a
            // better Worker-derived result.
            var quarantined = dialogEvent.Level == EventLevel.Error
                && diagnostic.DrareriaHardGatePassed
                && string.Equals(
                    diagnostic.RecommendedState,
                    nameof(DrareriaDynamicTimeoutState.Quarantined),
                    StringComparison.Ordinal);
            // WriteResult reads only failure-diagnostic.json, so only quarantined diagnostics
            // reach result.json. A later event replaces an earlier file of the same name.
            AtomicJsonFile.Write(
                Path.Combine(
                    context.RuntimeDirectory,
                    quarantined ? "failure-diagnostic.json" : "drareria-observation.json"),
                diagnostic);
        }
        // The window title, body and file path are redacted here, while button names and the other
        // fields are logged as received.
        WriteWorkerLog(
            context,
            dialogEvent.Level,
            dialogEvent.EventCode,
            $"message={dialogEvent.Message}; taskRunId={context.TaskRunId:D}; " +
            $"attemptId={context.AttemptId:D}; officePid={dialogEvent.OfficePid}; " +
            $"title={SecretRedactor.Redact(dialogEvent.WindowTitle)}; " +
            $"class={dialogEvent.WindowClass}; button={dialogEvent.ButtonName}; " +
            $"body={SecretRedactor.Redact(dialogEvent.Body)}; " +
            $"buttons={string.Join(",", dialogEvent.AvailableButtons)}; " +
            $"file={SecretRedactor.RedactPath(dialogEvent.CurrentFile)}; " +
            $"confirmations={dialogEvent.ConfirmationCount}; " +
            $"errorCode={dialogEvent.ErrorCode}; " +
            (diagnostic is null
                ? ""
                : $"category={diagnostic.Category}; " +
                  $"pattern={diagnostic.PatternId}@v{diagnostic.PatternVersion}; " +
                  $"confidence={diagnostic.Confidence}; " +
                  $"fingerprint={diagnostic.Fingerprint}; " +
                  $"drareriaPolicy=v{diagnostic.DrareriaPolicyVersion}; " +
                  $"drareriaScore={diagnostic.DrareriaScore}; " +
                  $"drareriaStatePath={string.Join("->", diagnostic.DrareriaStatePath)}; " +
                  $"drareriaRecovery={diagnostic.DrareriaSelectedRecovery}; " +
                  $"drareriaAutoRetry={diagnostic.DrareriaAllowsAutomaticRetry}; " +
                  $"recommendedAction={diagnostic.RecommendedAction}"));
    }

    /// <summary>
    /// Stamps the current task run and attempt ids over whatever the source carried, redacts every
    /// text field, and caps each list (16 items, 8 state-path entries, 32 reason codes) so the
    /// written document stays bounded.
    /// </summary>
    private static FailureDiagnosticDocument SanitizeFailureDiagnostic(
        RuntimeContext context,
        FailureDiagnosticDocument source)
    {
        return source with
        {
            TaskRunId = context.TaskRunId,
            AttemptId = context.AttemptId,
            Summary = SecretRedactor.Redact(source.Summary),
            WindowTitle = SecretRedactor.Redact(source.WindowTitle),
            CurrentFile = SecretRedactor.Redact(source.CurrentFile),
            AvailableButtons = source.AvailableButtons
                .Take(16)
                .Select(SecretRedactor.Redact)
                .ToArray(),
            ObservedTexts = source.ObservedTexts
                .Take(16)
                .Select(SecretRedactor.Redact)
                .ToArray(),
            MatchedSignals = source.MatchedSignals
                .Take(16)
                .Select(SecretRedactor.Redact)
                .ToArray(),
            DrareriaStatePath = source.DrareriaStatePath
                .Take(8)
                .Select(SecretRedactor.Redact)
                .ToArray(),
            DrareriaReasonCodes = source.DrareriaReasonCodes
                .Take(32)
                .Select(SecretRedactor.Redact)
                .ToArray(),
            DrareriaRecoveryCandidates = source.DrareriaRecoveryCandidates
                .Take(16)
                .Select(item => item with
                {
                    ActionId = SecretRedactor.Redact(item.ActionId),
                    Reason = SecretRedactor.Redact(item.Reason)
                })
                .ToArray(),
            DrareriaBaseRecommendedAction = SecretRedactor.Redact(source.DrareriaBaseRecommendedAction),
            RecommendedAction = SecretRedactor.Redact(source.RecommendedAction)
        };
    }

    /// <summary>
    /// Called at the end of each path that completes normally, and again by Main after a return or
    /// an exception.
    /// </summary>
    private static void RedactRuntimeInlineSource(RuntimeContext context)
    {
        RuntimePrivacyService.RedactInlineSource(context);
    }

    /// <summary>
    /// Each call replaces result.json, so the last call wins. On failure or cancellation it also
    /// attaches a quarantined diagnostic, if one was written.
    /// </summary>
    private static void WriteResult(
        RuntimeContext context,
        bool succeeded,
        bool cancelled,
        string code,
        string message,
        string macroReturn = "",
        int? exitCode = null,
        long durationMilliseconds = 0,
        int processedCount = 0,
        int failedCount = 0,
        IReadOnlyList<string>? resultFiles = null,
        string stdoutLogPath = "",
        string stderrLogPath = "",
        IReadOnlyList<ExternalActionEvidenceDocument>? externalActions = null)
    {
        FailureDiagnosticDocument? failureDiagnostic = null;
        var diagnosticPath = Path.Combine(
            context.RuntimeDirectory,
            "failure-diagnostic.json");
        // A diagnostic that cannot be read only adds a warning to the log, so a damaged diagnostic
        // file never stops the result from being written.
        if (!succeeded && File.Exists(diagnosticPath))
        {
            try
            {
                failureDiagnostic = AtomicJsonFile.Read<FailureDiagnosticDocument>(
                    diagnosticPath);
            }
            catch (Exception ex) when (ex is
                IOException or UnauthorizedAccessException or
                InvalidDataException or JsonException)
            {
                WriteWorkerLog(
                    context,
                    EventLevel.Warn,
                    "FAILURE_DIAGNOSTIC_READ_FAILED",
                    ex.Message);
            }
        }
        var path = Path.Combine(context.RuntimeDirectory, "result.json");
        // The message and the macro return are redacted, but the code and paths are not.
        // CommitStatus is "staged" on success and "not-applicable" otherwise.
        AtomicJsonFile.Write(path, new ResultDocument
        {
            TaskRunId = context.TaskRunId,
            AttemptId = context.AttemptId,
            Succeeded = succeeded,
            Cancelled = cancelled,
            Code = code,
            Message = SecretRedactor.Redact(message),
            MacroReturn = SecretRedactor.Redact(macroReturn),
            ExitCode = exitCode,
            DurationMilliseconds = durationMilliseconds,
            ProcessedCount = processedCount,
            FailedCount = failedCount,
            ResultFiles = resultFiles ?? [],
            StdoutLogPath = stdoutLogPath,
            StderrLogPath = stderrLogPath,
            CommitStatus = succeeded ? "staged" : "not-applicable",
            FailureDiagnostic = failureDiagnostic,
            ExternalActions = externalActions ?? []
        });
    }

    /// <summary>
    /// Appends one UTF-8 line per call, without a BOM, in the form "[UTC time in O format] [level]
    /// [code] message". Line breaks in the message become spaces, so every entry stays on a single
    /// line.
    /// </summary>
    private static void WriteWorkerLog(RuntimeContext context, EventLevel level, string code, string message)
    {
        var path = Path.Combine(context.RuntimeDirectory, "worker.log");
        File.AppendAllText(
            path,
            $"[{DateTimeOffset.UtcNow:O}] [{level}] [{code}] {SecretRedactor.Redact(message).Replace('\r', ' ').Replace('\n', ' ')}{Environment.NewLine}",
            new UTF8Encoding(false));
    }

    /// <summary>
    /// The loop stops one short of the end, so a flag given as the last argument returns null. The
    /// first occurrence wins, and the value is taken as is, so "--context --pipe" yields "--pipe".
    /// </summary>
    private static string? Option(IReadOnlyList<string> args, string name)
    {
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }
        return null;
    }
}
