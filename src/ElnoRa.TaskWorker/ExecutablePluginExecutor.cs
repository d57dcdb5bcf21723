/*
 * Launches a plugin executable for one task attempt and turns its run into an
 * ExecutablePluginResult. ExecuteAsync resolves and checks the entry point, builds the arguments
 * and environment, and starts the process. It then hands stdout and stderr to two PumpAsync tasks
 * that write redacted logs, and stdout lines also pass through ReadProgressLine. A polling loop
 * watches those tasks for exit, cancellation and timeout, and a finally block ends the process
 * tree if anything is still running. The stop code or exit code then becomes a result code, counts
 * and, when the context holds a plan for this invocation, sealed external-action evidence.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.TaskWorker;

/// <summary>
/// Runs one invocation of an installed executable plugin. The entry point gets the manifest's
/// command line (<c>--elnora-action ID</c>, then each non-password parameter), secrets travel over the
/// manifest's secret transport, and ELNORA_IDEMPOTENCY_KEY / ELNORA_ARTIFACT_STAGING_DIRECTORY are set.
/// stdout and stderr are kept in the attempt's runtime folder; a stdout JSON line with <c>"type":"progress"</c>
/// reports progress, any other line is plain text. The exit code decides success (0) or failure; a stdout
/// line over <see cref="MaximumLineCharacters"/> fails the attempt, and each log ends once it holds
/// <see cref="MaximumLogCharacters"/> characters.
/// cancel.request, the caller's token and the effective manifest timeout end the plugin's process tree.
/// </summary>
public static class ExecutablePluginExecutor
{
    /// <summary>
    /// Enforced only on the stream that carries the progress protocol (stdout); stderr lines of any
    /// length are accepted.
    /// </summary>
    private const int MaximumLineCharacters = 65_536;
    /// <summary>
    /// Counted as characters plus one per line break, not bytes: 64 × 1024 × 1024 = 67,108,864.
    /// </summary>
    private const long MaximumLogCharacters = 64L * 1024 * 1024;
    /// <summary>
    /// SecretVariableName appends the upper-cased key to this prefix, so the key "api-key" becomes
    /// ELNORA_SECRET_API_KEY.
    /// </summary>
    public const string SecretEnvironmentPrefix = "ELNORA_SECRET_";
    /// <summary>
    /// How often the wait loop rechecks the token, cancel.request and the timeout, so a stop takes
    /// effect up to about 200 ms after it is asked for.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Web defaults match property names case-insensitively in camelCase, so a JSON "percent" fills
    /// ProgressLine.Percent.
    /// </summary>
    private static readonly JsonSerializerOptions ProtocolJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// executionIndex is one-based. It picks the external-action plan with that InvocationIndex
    /// and, when executionTotal is above 1, the log file suffix. The progress and log callbacks are
    /// also called from the stdout pump while this method is waiting.
    /// </summary>
    public static async Task<ExecutablePluginResult> ExecuteAsync(
        RuntimeContext context,
        IReadOnlyDictionary<string, string> secrets,
        Action<ProcessIdentity> started,
        Action<ExecutablePluginProgress> progress,
        Action<EventLevel, string, string> log,
        CancellationToken cancellationToken,
        int executionIndex = 1,
        int executionTotal = 1)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(secrets);
        // A missing snapshot throws before any file or process is created.
        var plugin = context.Plugin
            ?? throw new InvalidDataException("The plugin task has no resolved plugin snapshot.");
        var manifest = plugin.Manifest;
        var entryPoint = ResolveEntryPoint(plugin);
        var timeoutSeconds = PluginManifestRules.EffectiveTimeoutSeconds(manifest, context.PluginActionId);
        // When no plan has this index, plan is null: the idempotency key is then derived from the
        // context, and the result carries no evidence.
        var plan = context.ExternalActions.FirstOrDefault(item => item.InvocationIndex == executionIndex);
        // Index 2 of 3 gives "-002" and plugin-002.stdout.log; a single invocation writes
        // plugin.stdout.log.
        var suffix = executionTotal > 1 ? $"-{executionIndex:D3}" : "";
        var stdoutLogPath = Path.Combine(context.RuntimeDirectory, $"plugin{suffix}.stdout.log");
        var stderrLogPath = Path.Combine(context.RuntimeDirectory, $"plugin{suffix}.stderr.log");
        // Trimmed and lower-cased, so " Stdin " matches "stdin". Any value other than "env" or
        // "stdin" delivers no secrets, and stdin is still closed.
        var transport = manifest.SecretTransport.Trim().ToLowerInvariant();

        // Standard input is redirected even for env transport so DeliverSecrets can close it.
        // Without a BOM, a stdin JSON line starts directly with "{". The working directory is the
        // entry point's folder.
        var startInfo = new ProcessStartInfo(entryPoint)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(entryPoint)!
        };
        // ArgumentList passes each element as one argument, so a value with spaces is not split.
        foreach (var argument in BuildArguments(context, manifest))
        {
            startInfo.ArgumentList.Add(argument);
        }
        // The plan's key wins, so a retried attempt reuses the key recorded in the plan.
        startInfo.Environment[PluginIdempotency.EnvironmentVariableName] = plan?.IdempotencyKey
            ?? PluginIdempotency.ForInvocation(context.IdempotencyKey, executionIndex, executionTotal);
        // The staging folder and its marker exist before the process starts.
        startInfo.Environment[PluginArtifactStaging.EnvironmentVariableName] = PrepareArtifactStaging(context);
        if (transport == "env")
        {
            foreach (var (key, value) in secrets)
            {
                startInfo.Environment[SecretVariableName(key)] = value;
            }
        }

        // Started before Process.Start, so start-up time counts toward the timeout.
        var stopwatch = Stopwatch.StartNew();
        using var process = Process.Start(startInfo)
            ?? throw new InvalidDataException("The plugin process could not be started.");
        // The start time tells this process apart from a later one that gets the same id.
        var identity = new ProcessIdentity
        {
            ProcessId = process.Id,
            StartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks
        };
        // Both pumps start right after launch, before the log call and secret delivery, so the
        // output pipes are drained from the start.
        var stdout = PumpAsync(process.StandardOutput, stdoutLogPath, line => ReadProgressLine(line, progress, log));
        var stderr = PumpAsync(process.StandardError, stderrLogPath, null);
        // Stays null when the process and both streams finished on their own.
        string? stopCode = null;
        try
        {
            log(EventLevel.Info, "PLUGIN_PROCESS_STARTED",
                $"plugin={manifest.Id}@{plugin.Version}; action={context.PluginActionId}; " +
                $"pid={identity.ProcessId}; timeoutSeconds={timeoutSeconds}");
            // Callers receive the identity before any stdin secrets are written.
            started(identity);
            DeliverSecrets(process, transport, secrets, log);

            // CancellationToken.None: the loop handles cancellation itself, instead of letting an
            // exception escape the wait.
            var exited = process.WaitForExitAsync(CancellationToken.None);
            // Completes only when the process has exited and both streams have reached their end.
            var running = Task.WhenAll(exited, stdout, stderr);
            var cancelPath = Path.Combine(context.RuntimeDirectory, "cancel.request");
            while (!running.IsCompleted)
            {
                // Wakes when everything finishes or after 200 ms, whichever comes first.
                await Task.WhenAny(running, Task.Delay(PollInterval, CancellationToken.None)).ConfigureAwait(false);
                // A faulted pump (an over-long stdout line or a callback error) breaks the loop
                // with stopCode still null; the finally block ends the process, and the later
                // WhenAll rethrows the pump's exception out of this method.
                if (running.IsCompleted || stdout.IsFaulted || stderr.IsFaulted)
                {
                    break;
                }
                // Checked before the timeout, so when both hold on one poll the result is
                // cancelled.
                if (cancellationToken.IsCancellationRequested || File.Exists(cancelPath))
                {
                    stopCode = ErrorCodes.PluginCancelled;
                    break;
                }
                // With a 300-second timeout the stop happens on the first poll at or after 300 s,
                // so up to one interval late.
                if (stopwatch.Elapsed.TotalSeconds >= timeoutSeconds)
                {
                    stopCode = ErrorCodes.PluginTimedOut;
                    break;
                }
            }
        }
        finally
        {
            // Runs on every path out of the try, including exceptions thrown by the callbacks, and
            // ends the whole tree while the process runs or output is still open.
            if (!process.HasExited || !stdout.IsCompleted || !stderr.IsCompleted)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                    // It exited between the check and the kill.
                }
            }
        }
        // Waits after any kill so ExitCode can be read; the WhenAll that follows rethrows a pump
        // failure.
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
        stopwatch.Stop();
        // After a kill this is the code the system reports for the ended process; it is only
        // reported, because stopCode decides the outcome.
        var exitCode = process.ExitCode;

        bool succeeded;
        // True only for cancellation; a timeout leaves it false.
        bool cancelled = stopCode == ErrorCodes.PluginCancelled;
        string code;
        string message;
        ExternalActionExecutionStatus status;
        if (stopCode is not null)
        {
            succeeded = false;
            code = stopCode;
            message = cancelled
                ? "The plugin was cancelled and its process tree was ended."
                : $"The plugin did not finish within its {timeoutSeconds}-second timeout and its process tree was ended.";
            // The plugin was stopped mid-flight: whatever it did outside ElnoRa is not known.
            status = ExternalActionExecutionStatus.OutcomeUnknown;
            log(EventLevel.Warn, cancelled ? "PLUGIN_CANCELLED" : "PLUGIN_TIMED_OUT", message);
        }
        else
        {
            // Without a stop, only exit code 0 succeeds: exit 2 gives PluginExecutionFailed, "The
            // plugin exited with code 2." and Failed status.
            succeeded = exitCode == 0;
            code = succeeded ? "SUCCESS" : ErrorCodes.PluginExecutionFailed;
            message = succeeded ? "" : $"The plugin exited with code {exitCode}.";
            status = succeeded ? ExternalActionExecutionStatus.Succeeded : ExternalActionExecutionStatus.Failed;
        }
        log(succeeded ? EventLevel.Info : EventLevel.Error, "PLUGIN_PROCESS_EXITED",
            $"pid={identity.ProcessId}; exitCode={exitCode}; code={code}; " +
            $"durationMs={stopwatch.ElapsedMilliseconds}");

        // ResultFiles keeps its empty default here; the evidence's message passes through
        // SecretRedactor before it is sealed.
        return new ExecutablePluginResult
        {
            Succeeded = succeeded,
            Cancelled = cancelled,
            Code = code,
            Message = message,
            ExitCode = exitCode,
            DurationMilliseconds = stopwatch.ElapsedMilliseconds,
            // A plain invocation is one item: it succeeded or it failed.
            ProcessedCount = succeeded ? 1 : 0,
            FailedCount = succeeded ? 0 : 1,
            StdoutLogPath = stdoutLogPath,
            StderrLogPath = stderrLogPath,
            ExternalAction = plan is null
                ? null
                : ExternalActionProtocol.SealEvidence(new ExternalActionEvidenceDocument
                {
                    ActionId = plan.ActionId,
                    TaskRunId = context.TaskRunId,
                    AttemptId = context.AttemptId,
                    InvocationIndex = plan.InvocationIndex,
                    InvocationTotal = plan.InvocationTotal,
                    IdempotencyKey = plan.IdempotencyKey,
                    RequestHash = plan.RequestHash,
                    Status = status,
                    ProcessId = identity.ProcessId,
                    ProcessStartTimeUtcTicks = identity.StartTimeUtcTicks,
                    ResultCode = code,
                    ResultMessage = SecretRedactor.Redact(message),
                    OccurredAtUtc = DateTimeOffset.UtcNow
                })
        };
    }

    /// <summary>
    /// Rejects an entry point that leaves the install folder. For root C:\p, "..\x.exe" gives the
    /// relative path "..\x.exe" and is refused. A target on another drive has a rooted relative
    /// path, which is also refused. A file named "..cfg" passes, because ".." must be followed by a
    /// separator.
    /// </summary>
    private static string ResolveEntryPoint(PluginExecutionSnapshot plugin)
    {
        if (string.IsNullOrWhiteSpace(plugin.InstallPath) || string.IsNullOrWhiteSpace(plugin.Manifest.EntryPoint))
        {
            throw new InvalidDataException("The plugin has no install directory or entry point.");
        }
        var root = Path.GetFullPath(plugin.InstallPath);
        var entryPoint = Path.GetFullPath(Path.Combine(root, plugin.Manifest.EntryPoint));
        var relative = Path.GetRelativePath(root, entryPoint);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative) || !File.Exists(entryPoint))
        {
            throw new InvalidDataException("The plugin entry point must be an existing file inside its install directory.");
        }
        return entryPoint;
    }

    /// <summary>
    /// Yields lazily: the action pair comes first for multi-action manifests, then the parameters
    /// in the manifest's effective order. A configured value beats the default. For a non-flag
    /// parameter "--count" with number 5 it yields "--count", "5".
    /// </summary>
    private static IEnumerable<string> BuildArguments(RuntimeContext context, PluginManifest manifest)
    {
        if (PluginManifestRules.IsMultiAction(manifest))
        {
            yield return "--elnora-action";
            yield return context.PluginActionId;
        }
        foreach (var parameter in PluginManifestRules.EffectiveParameters(manifest, context.PluginActionId))
        {
            // Passwords never appear on a command line; they travel over the secret transport.
            if (parameter.Type == PluginParameterType.Password)
            {
                continue;
            }
            JsonElement value;
            if (context.PluginParameters.TryGetValue(parameter.Key, out var configured))
            {
                value = configured;
            }
            else if (parameter.DefaultValue is { } fallback)
            {
                value = fallback;
            }
            else
            {
                continue;
            }
            // An explicitly configured JSON null skips the parameter even when a default exists,
            // because the default is read only when no value is configured.
            if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                continue;
            }
            // Flag-style booleans yield the bare name when true and nothing when false.
            if (parameter.Type == PluginParameterType.Boolean && parameter.BooleanStyle == PluginBooleanStyle.Flag)
            {
                if (value.ValueKind == JsonValueKind.True)
                {
                    yield return parameter.ArgumentName;
                }
                continue;
            }
            yield return parameter.ArgumentName;
            // Numbers, objects and arrays pass as raw JSON text, so the value 1.50 stays "1.50".
            yield return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? "",
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => value.GetRawText()
            };
        }
    }

    /// <summary>
    /// Returns the staging path for the environment variable. CreateDirectory keeps anything
    /// already in the folder.
    /// </summary>
    private static string PrepareArtifactStaging(RuntimeContext context)
    {
        // ResultCommitService publishes this folder for plugin tasks once its marker names the attempt.
        var staging = Path.Combine(context.RuntimeDirectory, "artifact-staging");
        Directory.CreateDirectory(staging);
        AtomicJsonFile.Write(
            Path.Combine(context.RuntimeDirectory, "artifact-staging.json"),
            new WorkspaceStagingMarker { TaskRunId = context.TaskRunId, AttemptId = context.AttemptId });
        return staging;
    }

    /// <summary>
    /// Every character other than an ASCII letter or digit becomes '_': "db.password" becomes
    /// ELNORA_SECRET_DB_PASSWORD. Keys "a-b" and "a_b" both become ELNORA_SECRET_A_B, so only one
    /// value survives.
    /// </summary>
    private static string SecretVariableName(string key)
    {
        var name = new StringBuilder(SecretEnvironmentPrefix);
        foreach (var character in key.ToUpperInvariant())
        {
            name.Append(char.IsAsciiLetterOrDigit(character) ? character : '_');
        }
        return name.ToString();
    }

    /// <summary>
    /// Standard input is always closed, so a plugin reading it sees end of input. An IOException
    /// (the plugin closed its end or exited) is only logged and does not fail the run.
    /// </summary>
    private static void DeliverSecrets(
        Process process,
        string transport,
        IReadOnlyDictionary<string, string> secrets,
        Action<EventLevel, string, string> log)
    {
        try
        {
            if (transport == "stdin")
            {
                // One JSON object line {"key":"secret",...}, then end of input.
                process.StandardInput.WriteLine(JsonSerializer.Serialize(secrets));
                process.StandardInput.Flush();
            }
            // Runs for every transport, not only after a stdin write.
            process.StandardInput.Close();
        }
        catch (IOException ex)
        {
            log(EventLevel.Warn, "PLUGIN_STDIN_CLOSED", "The plugin closed its input early: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads until the stream ends and recreates the log each time; FileShare.Read lets others read
    /// it while it is written. Only the log copy is redacted: the protocol callback gets the raw
    /// line.
    /// </summary>
    private static async Task PumpAsync(StreamReader reader, string logPath, Action<string>? protocol)
    {
        await using var writer = new StreamWriter(
            new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(false)) { AutoFlush = true };
        long written = 0;
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            // Throwing faults this pump task, and ExecuteAsync then ends the process.
            if (protocol is not null && line.Length > MaximumLineCharacters)
            {
                throw new InvalidDataException($"A plugin stdout line exceeds {MaximumLineCharacters} characters.");
            }
            if (written < MaximumLogCharacters)
            {
                await writer.WriteLineAsync(SecretRedactor.Redact(line)).ConfigureAwait(false);
                // Counts the unredacted length. Once the total reaches the cap, the marker is
                // written once; later lines are still read, so the pipe keeps draining and
                // progress still arrives.
                written += line.Length + 1;
                if (written >= MaximumLogCharacters)
                {
                    await writer.WriteLineAsync("[log truncated by ElnoRa]").ConfigureAwait(false);
                }
            }
            protocol?.Invoke(line);
        }
    }

    /// <summary>A JSON Lines progress report; a line that is not one stays plain text.</summary>
    private static void ReadProgressLine(string line, Action<ExecutablePluginProgress> progress, Action<EventLevel, string, string> log)
    {
        // Only trimmed lines that start with '{' are tried; anything else is plain text.
        var text = line.Trim();
        if (!text.StartsWith('{'))
        {
            return;
        }
        ProgressLine? message;
        try
        {
            // Malformed JSON, or a field of the wrong type such as a string percent, throws
            // JsonException and the line stays text.
            message = JsonSerializer.Deserialize<ProgressLine>(text, ProtocolJson);
        }
        catch (JsonException)
        {
            return;
        }
        // Exact, case-sensitive match; a line without "type" keeps the empty default and is
        // ignored.
        if (message?.Type != "progress")
        {
            return;
        }
        try
        {
            // Percent 150 becomes 100, -5 becomes 0, and a missing one becomes 0; negative counts
            // become 0. Exceptions other than the two caught below fault the stdout pump.
            progress(new ExecutablePluginProgress
            {
                ProgressPercent = Math.Clamp(message.Percent ?? 0, 0, 100),
                Message = message.Message ?? "",
                CurrentFile = message.CurrentFile ?? "",
                ProcessedCount = Math.Max(0, message.ProcessedCount ?? 0),
                TotalCount = Math.Max(0, message.TotalCount ?? 0)
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A heartbeat that cannot be written must not end the plugin or discard its result.
            log(EventLevel.Warn, "PLUGIN_PROGRESS_NOT_RECORDED", ex.Message);
        }
    }

    private sealed record ProgressLine
    {
        public string Type { get; init; } = "";
        public double? Percent { get; init; }
        public string? Message { get; init; }
        public string? CurrentFile { get; init; }
        public int? ProcessedCount { get; init; }
        public int? TotalCount { get; init; }
    }
}
