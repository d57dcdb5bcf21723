/*
 * Runs WPS JS macros through the late-bound WPS engine and adds validation, per-file batching,
 * timeouts and error-code mapping. Execute rejects mismatched task contexts and checks the macro
 * name and arguments. For library-sourced macros it also checks the snapshot, platform
 * compatibility, minimum WPS version and workbook hash, all before it dispatches. A single run
 * calls the inner engine directly. A batch runs each file on its own STA thread with a time limit,
 * retries and a per-file result. The batch also catches ownership reports to remember the verified
 * WPS process, so a hung or cancelled file ends only that process.
 */
using System.Diagnostics;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Engines;

public sealed class WpsSpreadsheetEngine : LateBoundSpreadsheetEngine
{
    /// <summary>
    /// Passes the WPS label and three COM ProgID spellings to the late-bound base engine.
    /// </summary>
    public WpsSpreadsheetEngine() : base("WPS", ["ket.Application", "KET.Application", "et.Application"]) { }
}

public sealed class WpsJsMacroRunner : ISpreadsheetEngine
{
    /// <summary>
    /// One inner engine serves the environment checks and every execution, including each batch
    /// file.
    /// </summary>
    private readonly WpsSpreadsheetEngine _inner = new();
    public string EngineName => "WPS JS";

    public EngineCheckResult CheckEnvironment()
    {
        var result = _inner.CheckEnvironment();
        return result with
        {
            EngineName = EngineName,
            Detail = result.Detail + " 显式 WPS JS 任务按名称调用 Application.Run；不会切换或修改 WPS 的全局 VBA/JS 开发环境。"
        };
    }

    public EngineExecutionResult Execute(
        EngineExecutionRequest request,
        Action<AttemptOwnership> ownershipCaptured,
        Action<EngineProgress> progressReported,
        CancellationToken cancellationToken)
    {
        var context = request.Context;
        // All five conditions must hold. The runner accepts only workbook-hosted WPS JS tasks that
        // use configured arguments and no indexed workbook batch.
        if (context.Engine != SpreadsheetEngineKind.Wps ||
            context.MacroRuntime != MacroRuntimeType.WpsJs ||
            !MacroSourceRules.UsesWorkbookHost(context.MacroSource) ||
            context.MacroInvocationMode != MacroInvocationMode.ConfiguredArguments ||
            context.IndexedWorkbookBatch.Enabled)
        {
            throw new ElnoRaEngineException(
                "OF-CONFIG-001",
                "WPS JS Runner 拒绝了不匹配的任务类型；VBA 和 JS 任务不会互相路由。");
        }

        // These checks run once, before any WPS instance starts, so a bad name or bad arguments
        // fail the whole task rather than each file. The argument check supplies its own error
        // code.
        if (!WpsJsArgumentRules.TryValidateMacroName(context.MacroEntry, out _, out var nameMessage))
        {
            throw new ElnoRaEngineException("WPS_JS_007", nameMessage);
        }
        if (!WpsJsArgumentRules.TryConvert(context.WpsJsArguments, out var convertedArguments, out var argumentCode, out var argumentMessage))
        {
            throw new ElnoRaEngineException(argumentCode, argumentMessage);
        }
        if (context.MacroSource == MacroSourceKind.WpsJsLibrary)
        {
            // Library runs need the resolved snapshot. Its entry must match exactly. Its workbook
            // path is compared after full-path normalisation and without regard to case, so
            // "C:\A\lib.xlsm" and "c:\a\..\A\LIB.xlsm" match.
            var library = context.WpsJsLibrary ?? throw new ElnoRaEngineException("WPS_JS_LIBRARY_001", "WPS JS 宏库运行上下文缺少版本快照。");
            if (!library.MacroEntry.Equals(context.MacroEntry, StringComparison.Ordinal) ||
                !Path.GetFullPath(library.MacroWorkbookPath).Equals(Path.GetFullPath(context.WorkbookPath), StringComparison.OrdinalIgnoreCase))
            {
                throw new ElnoRaEngineException("WPS_JS_LIBRARY_002", "WPS JS 宏库运行上下文与已解析版本不一致。");
            }
            try
            {
                MacroLibraryCompatibility.EnsureTaskCompatible(
                    library.TargetPlatform,
                    MacroLibraryEngineSupport.Wps,
                    SpreadsheetEngineKind.Wps,
                    $"WPS JS 宏库“{library.Name}”v{library.Version}");
            }
            catch (InvalidOperationException exception)
            {
                // Compatibility failures arrive as InvalidOperationException and are wrapped with
                // a library-specific code; the original becomes the inner exception.
                throw new ElnoRaEngineException("WPS_JS_LIBRARY_004", exception.Message, exception);
            }
            if (!string.IsNullOrWhiteSpace(library.MinimumWpsVersion))
            {
                // The version floor applies only when WPS is detected as installed; otherwise this
                // check is skipped and the task goes on.
                var environment = _inner.CheckEnvironment();
                if (environment.Installed &&
                    !MacroLibraryCompatibility.IsHostVersionAtLeast(environment.Version, library.MinimumWpsVersion))
                {
                    throw new ElnoRaEngineException(
                        "WPS_JS_LIBRARY_004",
                        $"WPS JS 宏库“{library.Name}”v{library.Version}要求 WPS " +
                        $"不低于 {library.MinimumWpsVersion}，当前检测为“{(string.IsNullOrWhiteSpace(environment.Version) ? "未知" : environment.Version)}”。");
                }
            }
            try
            {
                // Only I/O, access and invalid-data errors from verification are translated; any
                // other exception propagates unchanged.
                WpsJsLibraryRules.VerifyMacroWorkbook(context.WorkbookPath, library.MacroWorkbookSha256);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                throw new ElnoRaEngineException(
                    "WPS_JS_LIBRARY_003",
                    "WPS JS 宏库宿主完整性校验失败：" + exception.Message,
                    exception);
            }
        }

        // Per-file iteration goes through the batch loop; every other mode runs once.
        return context.InputIterationMode == InputIterationMode.ForEachMatchedFile
            ? ExecuteBatch(request, ownershipCaptured, progressReported, cancellationToken)
            : ExecuteSingle(request, ownershipCaptured, progressReported, cancellationToken);
    }

    /// <summary>
    /// Calls the inner engine on the current thread. Batch files reach this method through
    /// ExecuteFileWithTimeout, on their own thread.
    /// </summary>
    private EngineExecutionResult ExecuteSingle(
        EngineExecutionRequest request,
        Action<AttemptOwnership> ownershipCaptured,
        Action<EngineProgress> progressReported,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = _inner.Execute(request, ownershipCaptured, progressReported, cancellationToken);
            // A macro that finished but returned an unsupported type, such as an array, still
            // counts as a failure.
            if (!IsSupportedReturnValue(result.MacroReturn))
            {
                throw new ElnoRaEngineException(
                    "WPS_JS_018",
                    "JS 宏已返回，但返回值不是受支持的基础类型。当前仅接受空值、文本、布尔、数字和日期时间。");
            }
            return result;
        }
        catch (ElnoRaEngineException exception) when (
            !exception.Code.StartsWith("WPS_JS_", StringComparison.Ordinal))
        {
            // Only codes without the WPS_JS_ prefix are remapped, so the return-value error above
            // passes through untouched. Other codes get a WPS JS code from MapErrorCode and a
            // prefixed message.
            throw new ElnoRaEngineException(MapErrorCode(exception), "WPS JS 执行失败：" + exception.Message, exception);
        }
    }

    /// <summary>
    /// Processes the snapshot file list in order and gives each file up to RetryCount + 1 attempts.
    /// A failed file does not throw. It is recorded in the results and reported through the event
    /// callback, and only a fatal failure ends the loop early. Cancellation still propagates as an
    /// exception.
    /// </summary>
    private EngineExecutionResult ExecuteBatch(
        EngineExecutionRequest request,
        Action<AttemptOwnership> ownershipCaptured,
        Action<EngineProgress> progressReported,
        CancellationToken cancellationToken)
    {
        var context = request.Context;
        var files = context.ExecutionInputPaths;
        if (files.Count == 0)
        {
            throw new ElnoRaEngineException(
                "WPS_JS_004",
                "WPS JS 批处理没有可执行的目标文件。请先完成输入扫描快照。");
        }

        var results = new List<WpsJsFileExecutionResult>(files.Count);
        // Holds the return value of the most recent successful file. The fatal fields stay empty
        // unless the batch stopped.
        object? returnValue = null;
        var confirmations = 0;
        var fatalStop = false;
        var fatalCode = "";
        var fatalMessage = "";

        for (var index = 0; index < files.Count; index++)
        {
            // Cancellation is checked before each file. A cancel during a file surfaces from the
            // timed wait instead.
            cancellationToken.ThrowIfCancellationRequested();
            var filePath = files[index];
            var batchIndex = index + 1;
            progressReported(new EngineProgress
            {
                CurrentStep = $"准备 WPS JS 文件 {batchIndex}/{files.Count}",
                CurrentFile = filePath,
                ProcessedCount = results.Count,
                TotalCount = files.Count
            });

            WpsJsFileExecutionResult? fileResult = null;
            // With RetryCount 2, a file with recoverable failures can run as attempts 1, 2 and 3.
            for (var attempt = 1; attempt <= context.WpsJsBatch.RetryCount + 1; attempt++)
            {
                var stopwatch = Stopwatch.StartNew();
                request.WpsJsFileEventReported?.Invoke(new WpsJsFileExecutionEvent
                {
                    EventCode = "WPS_JS_FILE_STARTED",
                    Message = "开始处理 WPS JS 批次文件。",
                    FilePath = filePath,
                    BatchIndex = batchIndex,
                    BatchTotal = files.Count,
                    Attempt = attempt
                });
                try
                {
                    // Each attempt runs a one-file RunOnce context, so the single-run path sees
                    // only this file plus its 1-based position in the batch.
                    var adjusted = context with
                    {
                        InputIterationMode = InputIterationMode.RunOnce,
                        InputPaths = Array.Empty<string>(),
                        ExecutionInputPaths = new[] { filePath },
                        WpsJsBatchIndex = batchIndex,
                        WpsJsBatchTotal = files.Count
                    };
                    var single = ExecuteFileWithTimeout(
                        request with { Context = adjusted },
                        ownershipCaptured,
                        progressReported,
                        cancellationToken);
                    stopwatch.Stop();
                    // Each success overwrites this value, so the batch result carries the return
                    // value of the last successful file.
                    returnValue = single.MacroReturn;
                    confirmations += single.PopupConfirmationCount;
                    fileResult = new WpsJsFileExecutionResult
                    {
                        FilePath = filePath,
                        BatchIndex = batchIndex,
                        BatchTotal = files.Count,
                        AttemptCount = attempt,
                        Succeeded = true,
                        Code = "SUCCESS",
                        MacroReturn = Convert.ToString(single.MacroReturn, System.Globalization.CultureInfo.InvariantCulture) ?? "",
                        DurationMilliseconds = stopwatch.ElapsedMilliseconds,
                        PopupConfirmationCount = single.PopupConfirmationCount
                    };
                    request.WpsJsFileEventReported?.Invoke(new WpsJsFileExecutionEvent
                    {
                        EventCode = "WPS_JS_FILE_SUCCEEDED",
                        Message = "WPS JS 批次文件处理成功。",
                        FilePath = filePath,
                        BatchIndex = batchIndex,
                        BatchTotal = files.Count,
                        Attempt = attempt,
                        DurationMilliseconds = stopwatch.ElapsedMilliseconds,
                        PopupConfirmationCount = single.PopupConfirmationCount
                    });
                    break;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    stopwatch.Stop();
                    // Exceptions that are not engine exceptions become WPS_JS_020, so every
                    // failure has a code. OperationCanceledException is excluded from the catch
                    // and ends the batch.
                    var typed = exception as ElnoRaEngineException ??
                        new ElnoRaEngineException("WPS_JS_020", exception.Message, exception);
                    // A retry needs attempts left and a recoverable code. With RetryCount 1,
                    // attempt 1 may retry but attempt 2 cannot. FILE_TIMEOUT and popup codes count
                    // as recoverable.
                    var canRetry = attempt <= context.WpsJsBatch.RetryCount && IsRecoverableFileFailure(typed.Code);
                    request.WpsJsFileEventReported?.Invoke(new WpsJsFileExecutionEvent
                    {
                        Level = canRetry ? EventLevel.Warn : EventLevel.Error,
                        EventCode = canRetry ? "WPS_JS_FILE_RETRYING" : "WPS_JS_FILE_FAILED",
                        Message = typed.Message,
                        FilePath = filePath,
                        BatchIndex = batchIndex,
                        BatchTotal = files.Count,
                        Attempt = attempt,
                        DurationMilliseconds = stopwatch.ElapsedMilliseconds,
                        ErrorCode = typed.Code
                    });
                    if (canRetry)
                    {
                        continue;
                    }
                    fileResult = new WpsJsFileExecutionResult
                    {
                        FilePath = filePath,
                        BatchIndex = batchIndex,
                        BatchTotal = files.Count,
                        AttemptCount = attempt,
                        Succeeded = false,
                        Code = typed.Code,
                        Message = typed.Message,
                        DurationMilliseconds = stopwatch.ElapsedMilliseconds
                    };
                    // An unknown popup stops the whole batch only under the StopTask policy, and
                    // only after its retries are used up.
                    var unknownStop = typed.Code == "POPUP_UNKNOWN" &&
                                      context.WpsJsPopupHandling.UnknownPopupPolicy == WpsJsUnknownPopupPolicy.StopTask;
                    // The failure is fatal if continuing is off, an unknown-popup stop applies, or
                    // the code is a configuration code. The file result is kept either way.
                    if (!context.WpsJsBatch.ContinueOnFileError || unknownStop ||
                        IsFatalConfigurationFailure(typed.Code))
                    {
                        fatalStop = true;
                        fatalCode = typed.Code;
                        fatalMessage = typed.Message;
                    }
                    break;
                }
            }

            // The attempt loop runs zero times when RetryCount is negative, and that is the only
            // way fileResult stays null. On every other exit it has been assigned.
            results.Add(fileResult ?? throw new InvalidOperationException("WPS JS 文件执行没有生成结果。"));
            progressReported(new EngineProgress
            {
                CurrentStep = fileResult.Succeeded ? $"已完成 {batchIndex}/{files.Count}" : $"文件失败，继续 {batchIndex}/{files.Count}",
                CurrentFile = filePath,
                ProcessedCount = results.Count,
                TotalCount = files.Count
            });
            if (fatalStop)
            {
                break;
            }
        }

        // FailedCount counts only processed files; files after a fatal stop are neither processed
        // nor failed. FailureCode is empty unless a fatal stop happened.
        return new EngineExecutionResult
        {
            MacroReturn = returnValue,
            ProcessedCount = results.Count,
            FailedCount = results.Count(item => !item.Succeeded),
            FailureCode = fatalCode,
            FailureMessage = fatalMessage,
            PopupConfirmationCount = confirmations,
            WpsJsFileResults = results
        };
    }

    /// <summary>
    /// Runs one file on a background STA thread, so the COM calls run in a single-threaded
    /// apartment, and waits up to PerFileTimeoutSeconds. Results come back through captured locals
    /// once the completion event is set.
    /// </summary>
    private EngineExecutionResult ExecuteFileWithTimeout(
        EngineExecutionRequest request,
        Action<AttemptOwnership> ownershipCaptured,
        Action<EngineProgress> progressReported,
        CancellationToken cancellationToken)
    {
        EngineExecutionResult? execution = null;
        Exception? failure = null;
        ProcessIdentity? verifiedOffice = null;
        // Guards verifiedOffice, which the worker thread writes from the ownership callback and
        // the waiting thread reads.
        var ownershipSync = new object();
        using var completed = new ManualResetEventSlim(false);
        var thread = new Thread(() =>
        {
            try
            {
                execution = ExecuteSingle(
                    request,
                    ownership =>
                    {
                        // Only verified reports that carry a process identity are remembered;
                        // every report is still forwarded to the caller.
                        if (ownership.OfficeOwnershipVerified && ownership.Office is not null)
                        {
                            lock (ownershipSync)
                            {
                                verifiedOffice = ownership.Office;
                            }
                        }
                        ownershipCaptured(ownership);
                    },
                    progressReported,
                    cancellationToken);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                completed.Set();
            }
        })
        {
            // A background thread cannot keep the process alive if the file hangs past its
            // timeout.
            IsBackground = true,
            Name = $"ElnoRa-WpsJsFile-{request.Context.WpsJsBatchIndex}"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // A value of 0 makes the wait fail at once unless the worker has already finished.
        var timeout = TimeSpan.FromSeconds(request.Context.WpsJsBatch.PerFileTimeoutSeconds);
        bool didComplete;
        try
        {
            // Returns false on timeout and throws OperationCanceledException if the token is
            // cancelled first.
            didComplete = completed.Wait(timeout, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            ProcessIdentity? cancelledOffice;
            lock (ownershipSync)
            {
                cancelledOffice = verifiedOffice;
            }
            // On cancel, this ends only the verified WPS process, gives the worker up to 15
            // seconds to unwind, then rethrows so the batch ends.
            if (cancelledOffice is not null)
            {
                WindowsUiAutomationFolderQueueAdapter.TerminateVerifiedProcess(cancelledOffice);
            }
            completed.Wait(TimeSpan.FromSeconds(15));
            throw;
        }
        if (!didComplete)
        {
            ProcessIdentity? hungOffice;
            lock (ownershipSync)
            {
                // Timeout termination targets only the verified WPS process;
                // an unknown identity is never replaced with a PID guess.
                hungOffice = verifiedOffice;
            }
            if (hungOffice is not null)
            {
                WindowsUiAutomationFolderQueueAdapter.TerminateVerifiedProcess(hungOffice);
            }
            // After termination the worker gets up to 15 seconds to unwind; past that the
            // background thread is left running. Any failure it has recorded by then becomes the
            // inner exception.
            completed.Wait(TimeSpan.FromSeconds(15));
            throw new ElnoRaEngineException(
                "FILE_TIMEOUT",
                $"WPS JS 文件执行超过 {timeout.TotalSeconds:0} 秒，" +
                (hungOffice is null
                    ? "未取得可验证的进程标识，已拒绝终止任何 WPS 进程。"
                    : "已终止本文件的已验证 WPS 进程。"),
                failure);
        }
        // The worker's own exception is raised here so the batch catch can classify it by code.
        if (failure is not null)
        {
            throw failure;
        }
        return execution ?? throw new ElnoRaEngineException("WPS_JS_020", "WPS JS 文件执行线程没有返回结果。");
    }

    /// <summary>
    /// Name, missing-macro, missing-file and configuration codes are never retried; any other code,
    /// including unknown ones, is. WPS_JS_004 is not in the fatal list, so when ContinueOnFileError
    /// is set the batch moves on to the next file.
    /// </summary>
    private static bool IsRecoverableFileFailure(string code) => code switch
    {
        "WPS_JS_007" or "WPS_JS_008" or "WPS_JS_012" or "WPS_JS_011" or "WPS_JS_004" or "OF-CONFIG-001" => false,
        _ => true
    };

    /// <summary>
    /// These codes stop the batch even when ContinueOnFileError is set. They are also never
    /// retried.
    /// </summary>
    private static bool IsFatalConfigurationFailure(string code) => code is
        "WPS_JS_007" or "WPS_JS_008" or "WPS_JS_012" or "WPS_JS_011" or "OF-CONFIG-001";

    /// <summary>
    /// Accepts null, string, bool, the integer and floating-point primitives, decimal and DateTime;
    /// char, arrays and all other objects are rejected.
    /// </summary>
    private static bool IsSupportedReturnValue(object? value) => value is null or string or bool or byte or sbyte
        or short or ushort or int or uint or long or ulong or float or double or decimal or DateTime;

    /// <summary>
    /// Popup and timeout codes keep their identity, and known engine codes map one to one. After
    /// that, message substrings are checked in order, so a message about opening the macro workbook
    /// that also says "not found" yields WPS_JS_006. The final fallback maps OF-MACRO-002 to
    /// WPS_JS_009 and everything else to WPS_JS_020.
    /// </summary>
    private static string MapErrorCode(ElnoRaEngineException exception)
    {
        if (exception.Code is "POPUP_UNKNOWN" or "POPUP_BUTTON_NOT_FOUND" or "POPUP_LOOP_DETECTED"
            or "FILE_TIMEOUT")
        {
            return exception.Code;
        }
        if (exception.Code == "OF-ENGINE-002")
        {
            return "WPS_JS_001";
        }
        if (exception.Code == "OF-ENGINE-003")
        {
            return "WPS_JS_002";
        }
        if (exception.Code == "OF-ENGINE-004")
        {
            return "WPS_JS_003";
        }
        if (exception.Code == "OF-FILE-001")
        {
            return "WPS_JS_004";
        }
        if (exception.Message.Contains("打开宏工作簿", StringComparison.Ordinal))
        {
            return "WPS_JS_006";
        }
        if (exception.Message.Contains("保存 WPS JS", StringComparison.Ordinal))
        {
            return "WPS_JS_013";
        }
        if (exception.Message.Contains("关闭 WPS JS", StringComparison.Ordinal))
        {
            return "WPS_JS_014";
        }
        if (exception.Message.Contains("退出 WPS JS", StringComparison.Ordinal))
        {
            return "WPS_JS_015";
        }
        if (LooksLikeMissingMacro(exception.Message))
        {
            return "WPS_JS_008";
        }
        return exception.Code == "OF-MACRO-002" ? "WPS_JS_009" : "WPS_JS_020";
    }

    /// <summary>
    /// Matches English and Chinese phrases as substrings without regard to case, so "Macro NOT
    /// FOUND" matches.
    /// </summary>
    private static bool LooksLikeMissingMacro(string message)
    {
        return new[] { "找不到", "不存在", "cannot run", "not found", "无法运行", "宏名" }
            .Any(value => message.Contains(value, StringComparison.OrdinalIgnoreCase));
    }
}
