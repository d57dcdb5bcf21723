/*
 * Checks a plugin's result.json, copies its staged output files into a final output root, and
 * later either keeps or undoes that copy depending on whether the database receipt was committed.
 * ReadAndValidate parses the document and enforces identity, size and diagnostic rules.
 * PrepareSuccessfulCommit validates it again, validates each staging tree, publishes each staged
 * file through PublishVerified, adds files the result refers to outside staging, and builds the
 * Drareria receipt. Each publish step is written to an HMAC-sealed journal before and after the
 * destination changes. FinalizePublication, RollbackPublication and RecoverPublication read that
 * journal back, check it, and then delete the backups or restore the destinations. A journal left
 * on disk blocks the next publication until one of them has handled it.
 */
using System.Security.Cryptography;
using System.Text;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

/// <summary>
/// 读取并发布插件产物，同时固定执行系统级路径、数量、大小和哈希边界。
/// </summary>
public static class ResultCommitService
{
    /// <summary>
    /// Upper bound for result.json: 4 × 1024 × 1024 = 4,194,304 bytes. ReadAndValidate pairs it
    /// with a 2-byte lower bound.
    /// </summary>
    public const long MaximumResultDocumentBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Shared by staged files and external references, because EnsureArtifactLimits receives
    /// artifacts.Count + 1 for every kind of artifact. ValidateResult also uses it to cap the
    /// length of resultFiles.
    /// </summary>
    public const int MaximumArtifactCount = 10_000;
    /// <summary>
    /// Per-file cap: 8 × 1024³ = 8,589,934,592 bytes.
    /// </summary>
    public const long MaximumArtifactBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Cap on the running sum over every artifact of one commit, 32 GiB. Four files of exactly 8
    /// GiB reach it and still pass, because the test is a strict greater-than. One more byte fails.
    /// </summary>
    public const long MaximumTotalArtifactBytes = 32L * 1024 * 1024 * 1024;

    /// <summary>
    /// 读取结果文档并在发布前验证任务、尝试及所有产物契约。
    /// </summary>
    public static ResultDocument ReadAndValidate(TaskRunSnapshot snapshot, TaskAttemptRecord attempt, string resultPath)
    {
        // Both arguments are dereferenced straight away, so null is rejected here rather than
        // failing later as a NullReferenceException.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(attempt);
        // The runtime directory is normalized once. The result path and both log paths are
        // confined to this root.
        var runtimeRoot = Path.GetFullPath(attempt.RuntimeDirectory);
        var fullResultPath = Path.GetFullPath(resultPath);
        // The returned relative path is not kept. The call only confines result.json to the
        // attempt's runtime directory before anything is read from it.
        SafeFileTree.RelativeWithin(runtimeRoot, fullResultPath);
        var resultFile = new FileInfo(fullResultPath);
        // Exists is tested first because FileInfo.Length throws FileNotFoundException for a
        // missing file. Under 2 bytes the file cannot hold even "{}".
        if (!resultFile.Exists || resultFile.Length is < 2 or > MaximumResultDocumentBytes)
        {
            throw new InvalidDataException($"The result.json size is invalid, the allowed range is 2-{MaximumResultDocumentBytes} bytes.");
        }
        // The document is parsed before any check. This lets ValidateResult compare the ids it
        // carries with the snapshot and the attempt.
        var result = AtomicJsonFile.Read<ResultDocument>(fullResultPath);
        ValidateResult(snapshot, attempt, runtimeRoot, result);
        return result;
    }

    /// <summary>
    /// 验证所有产物并逐个带原子备份发布，直到数据库提交回执之后才允许清理备份。
    /// </summary>
    public static ResultCommitPreparation PrepareSuccessfulCommit(
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        ResultDocument result,
        string? managedWorkflowOutputRoot = null,
        string environmentDigest = "",
        string? publicationJournalDirectory = null,
        string recoveryAction = "none")
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(attempt);
        ArgumentNullException.ThrowIfNull(result);
        var runtimeRoot = Path.GetFullPath(attempt.RuntimeDirectory);
        // The journal path is resolved before validation. When a journal directory is given, this
        // also creates that directory. RecoverPublication derives the same path from the same
        // inputs, so both must receive the same publicationJournalDirectory.
        var publicationJournalPath = PublicationJournalPath(runtimeRoot, publicationJournalDirectory, snapshot.TaskRunId, attempt.Id);
        // The result is validated again because the caller may pass a document that did not come
        // from ReadAndValidate.
        ValidateResult(snapshot, attempt, runtimeRoot, result);
        // ValidateResult already rejects succeeded-and-cancelled. This adds the rule that failed
        // results publish nothing either.
        if (!result.Succeeded || result.Cancelled)
        {
            throw new InvalidDataException("Only a successful and non-cancelled result can submit artifacts.");
        }
        // One timestamp is shared by the CreatedAtUtc and CommittedAtUtc of every record and by
        // the receipt, so a commit carries a single time.
        var now = DateTimeOffset.UtcNow;
        var artifacts = new List<TaskArtifactRecord>();
        // Full paths of staged and committed files, compared case-insensitively. A resultFiles
        // entry naming any of them is then not recorded a second time as an external reference.
        var knownPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both staging branches resolve the final root from the same inputs and may add the same
        // root twice. The set collapses them, which matters because ReadPublicationJournal matches
        // roots with SingleOrDefault and would throw on two equal entries.
        var allowedPublicationRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Created lazily by the first PublishVerified call. If no file is copied it stays null,
        // the preparation carries an empty journal path, and finalize and rollback then return at
        // once.
        ArtifactPublicationJournal? publicationJournal = null;
        // Passed by ref through both staging commits and the external-reference loop, so the 32
        // GiB cap covers all of them together.
        long totalBytes = 0;
        var workspaceStagingRoot = Path.Combine(runtimeRoot, "workspace", "output");
        // Managed staging applies only to SpreadsheetAutomation tasks with
        // BackupPolicy.CopyToWorkspace. For those, a missing output directory is an error rather
        // than an empty result.
        var managedStagingFrozen = UsesManagedStaging(snapshot.Task);
        if (managedStagingFrozen && !Directory.Exists(workspaceStagingRoot))
        {
            throw new InvalidDataException("The successful result is missing the managed workspace output directory.");
        }
        if (managedStagingFrozen)
        {
            // The marker ties the staging tree to this task run and attempt. A tree left behind by
            // another attempt is refused before any file is copied.
            var workspaceMarker = AtomicJsonFile.Read<WorkspaceStagingMarker>(Path.Combine(runtimeRoot, "workspace", "staging.json"));
            if (workspaceMarker.TaskRunId != snapshot.TaskRunId || workspaceMarker.AttemptId != attempt.Id)
            {
                throw new InvalidDataException("The workspace staging marker does not match the current task attempt.");
            }
            // A null root means no publication: the files stay in staging and are recorded as
            // RuntimeScoped.
            var workspaceFinalRoot = ResolveFinalRoot(snapshot.Task.OutputPath, managedWorkflowOutputRoot);
            if (workspaceFinalRoot is not null)
            {
                allowedPublicationRoots.Add(workspaceFinalRoot);
            }
            // The whole tree is validated before the first copy, so one bad file aborts the commit
            // before anything reaches the final root.
            ValidateStagingBeforePublish(workspaceStagingRoot);
            CommitStagingDirectory(
                snapshot,
                attempt,
                runtimeRoot,
                workspaceStagingRoot,
                workspaceFinalRoot,
                now,
                artifacts,
                knownPaths,
                ref totalBytes,
                ref publicationJournal,
                publicationJournalPath);
        }
        var pluginStagingRoot = Path.Combine(runtimeRoot, "artifact-staging");
        // Plugin staging is optional. It is processed only for ExecutablePlugin tasks whose
        // artifact-staging directory exists, and it then needs its own matching marker file.
        if (snapshot.Task.TaskKind == AutomationTaskKind.ExecutablePlugin && Directory.Exists(pluginStagingRoot))
        {
            var pluginMarker = AtomicJsonFile.Read<WorkspaceStagingMarker>(Path.Combine(runtimeRoot, "artifact-staging.json"));
            if (pluginMarker.TaskRunId != snapshot.TaskRunId || pluginMarker.AttemptId != attempt.Id)
            {
                throw new InvalidDataException("The plugin staging marker does not match the current task attempt.");
            }
            var pluginFinalRoot = ResolveFinalRoot(snapshot.Task.OutputPath, managedWorkflowOutputRoot);
            if (pluginFinalRoot is not null)
            {
                allowedPublicationRoots.Add(pluginFinalRoot);
            }
            ValidateStagingBeforePublish(pluginStagingRoot);
            CommitStagingDirectory(
                snapshot,
                attempt,
                runtimeRoot,
                pluginStagingRoot,
                pluginFinalRoot,
                now,
                artifacts,
                knownPaths,
                ref totalBytes,
                ref publicationJournal,
                publicationJournalPath);
        }
        // ValidateResult has already required every entry to be a fully qualified path, so
        // GetFullPath only normalizes it. Entries already seen are skipped because Add returns
        // false.
        foreach (var resultPath in result.ResultFiles ?? Array.Empty<string>())
        {
            var fullPath = Path.GetFullPath(resultPath);
            if (!knownPaths.Add(fullPath))
            {
                continue;
            }
            var file = new FileInfo(fullPath);
            // Exists is evaluated first, so Attributes is never read for a missing file. Files and
            // links that are reparse points are refused.
            if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("The result reference is not a verifiable regular file: " + resultPath);
            }
            // The count passed is the artifact's 1-based position. The 10,001st artifact is
            // therefore the first to fail.
            EnsureArtifactLimits(file, artifacts.Count + 1, ref totalBytes);
            // External references are neither copied nor staged. RelativePath holds only the file
            // name, StagedPath stays empty, and the hash is read from the file where it lies.
            artifacts.Add(new TaskArtifactRecord
            {
                TaskRunId = snapshot.TaskRunId,
                AttemptId = attempt.Id,
                RelativePath = file.Name,
                CommittedPath = file.FullName,
                SizeBytes = file.Length,
                Sha256 = HashFile(file.FullName),
                Status = TaskArtifactStatus.ExternalReference,
                CreatedAtUtc = now,
                CommittedAtUtc = now
            });
        }
        // Built only after all copying has finished. If it throws, the published files and the
        // journal stay on disk and no preparation is returned, so RecoverPublication handles them.
        var receipt = BuildArtifactReceipt(snapshot, attempt, runtimeRoot, workspaceStagingRoot, pluginStagingRoot, artifacts, now, environmentDigest, recoveryAction);
        // Projects the internal records into the contract form that is written back into the
        // result document.
        var contractArtifacts = artifacts.Select(item => new ResultArtifactDocument
        {
            RelativePath = item.RelativePath,
            Path = item.CommittedPath,
            SizeBytes = item.SizeBytes,
            Sha256 = item.Sha256,
            Status = item.Status.ToString()
        }).ToArray();
        // The `with` copy replaces ResultFiles with the committed path of every artifact. Staged
        // files therefore appear at their final location, or at their staging path when nothing
        // was published.
        return new ResultCommitPreparation
        {
            Result = result with
            {
                CommitStatus = "committed",
                Artifacts = contractArtifacts,
                ResultFiles = contractArtifacts.Select(item => item.Path).ToArray()
            },
            Artifacts = artifacts,
            Receipt = receipt,
            PublicationJournalPath = publicationJournal is null ? string.Empty : publicationJournalPath,
            RuntimeDirectory = runtimeRoot,
            PublicationAllowedRoots = [.. allowedPublicationRoots]
        };
    }

    /// <summary>数据库提交确认后调用，才允许删除回滚备份。</summary>
    public static void FinalizePublication(ResultCommitPreparation? preparation)
    {
        // An empty journal path means PrepareSuccessfulCommit copied nothing, so there are no
        // backups to delete.
        ArgumentNullException.ThrowIfNull(preparation);
        if (string.IsNullOrWhiteSpace(preparation.PublicationJournalPath))
        {
            return;
        }
        // The receipt's task run and attempt ids act as the expected identity that the stored
        // journal must carry.
        FinalizePublicationJournal(
            preparation.PublicationJournalPath,
            preparation.RuntimeDirectory,
            preparation.Receipt.TaskRunId,
            preparation.Receipt.AttemptId,
            preparation.PublicationAllowedRoots);
    }

    /// <summary>仅在数据库回执提交失败时恢复或删除已发布产物，并用 SHA-256 验证备份。</summary>
    public static void RollbackPublication(ResultCommitPreparation? preparation)
    {
        // Same early return as FinalizePublication. With no journal, no destination was changed,
        // so there is nothing to undo.
        ArgumentNullException.ThrowIfNull(preparation);
        if (string.IsNullOrWhiteSpace(preparation.PublicationJournalPath))
        {
            return;
        }
        RollbackPublicationJournal(
            preparation.PublicationJournalPath,
            preparation.RuntimeDirectory,
            preparation.Receipt.TaskRunId,
            preparation.Receipt.AttemptId,
            preparation.PublicationAllowedRoots);
    }

    /// <summary>重启恢复入口：receipt 已提交则清理备份，否则回滚所有已发布目标。</summary>
    public static void RecoverPublication(
        string runtimeDirectory,
        bool receiptCommitted,
        Guid expectedTaskRunId,
        Guid expectedAttemptId,
        IReadOnlyList<string> allowedFinalRoots,
        string? publicationJournalDirectory = null)
    {
        // Resolves the journal exactly as PrepareSuccessfulCommit does. A missing file then means
        // either nothing was published or a finalize or rollback already finished, because both
        // delete the journal last.
        var runtimeRoot = Path.GetFullPath(runtimeDirectory);
        var publicationJournalPath = PublicationJournalPath(runtimeRoot, publicationJournalDirectory, expectedTaskRunId, expectedAttemptId);
        if (!File.Exists(publicationJournalPath))
        {
            return;
        }
        // A committed receipt keeps the published files and drops only the backups. Otherwise
        // every journaled destination is restored or removed.
        if (receiptCommitted)
        {
            FinalizePublicationJournal(publicationJournalPath, runtimeRoot, expectedTaskRunId, expectedAttemptId, allowedFinalRoots);
            return;
        }
        RollbackPublicationJournal(publicationJournalPath, runtimeRoot, expectedTaskRunId, expectedAttemptId, allowedFinalRoots);
    }

    /// <summary>
    /// Builds the receipt in three steps: validate the managed artifacts grouped by staging root,
    /// describe every artifact including external references, then pass the engine name, digests
    /// and descriptors to DrareriaArtifactReceiptService.
    /// </summary>
    private static DrareriaArtifactReceipt BuildArtifactReceipt(
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        string runtimeRoot,
        string workspaceStagingRoot,
        string pluginStagingRoot,
        IReadOnlyList<TaskArtifactRecord> artifacts,
        DateTimeOffset committedAtUtc,
        string environmentDigest,
        string recoveryAction)
    {
        // Only files that came from a staging tree are validated. External references skip
        // validation and appear in the receipt with the Discarded status.
        var managedArtifacts = artifacts
            .Where(item => item.Status is TaskArtifactStatus.Committed or TaskArtifactStatus.RuntimeScoped)
            .ToArray();
        var validationResults = new List<DrareriaArtifactValidationResult>();
        var validatedBySource = new Dictionary<string, DrareriaValidatedArtifact>(StringComparer.OrdinalIgnoreCase);
        // With no managed files, a zero-count validation still runs against the runtime root, so
        // the receipt always carries a validation report.
        if (managedArtifacts.Length == 0)
        {
            AddArtifactValidationReport(
                DrareriaArtifactValidationService.Validate(new()
                {
                    StagingRoot = runtimeRoot,
                    ExpectedArtifactCount = 0
                }),
                validationResults,
                validatedBySource);
        }
        else
        {
            // Artifacts are grouped by the staging root their StagedPath lies under. Each group is
            // validated against its own root.
            ValidateArtifactGroup(
                workspaceStagingRoot,
                managedArtifacts.Where(item => IsInside(workspaceStagingRoot, item.StagedPath)),
                validationResults,
                validatedBySource);
            ValidateArtifactGroup(
                pluginStagingRoot,
                managedArtifacts.Where(item => IsInside(pluginStagingRoot, item.StagedPath)),
                validationResults,
                validatedBySource);
            // Each validated artifact adds one unique source key. A managed file under neither
            // staging root, or one the validator did not return, leaves the count short and
            // refuses the receipt.
            if (validatedBySource.Count != managedArtifacts.Length)
            {
                throw new InvalidDataException(
                    "The managed artifact lacks a verifiable staging source, so a trusted result receipt was refused.");
            }
        }

        var descriptors = artifacts.Select(item =>
        {
            DrareriaValidatedArtifact? validated = null;
            if (!string.IsNullOrWhiteSpace(item.StagedPath))
            {
                // The lookup key is normalized with GetFullPath, the same way
                // AddArtifactValidationReport builds its keys, so the two forms of a path compare
                // equal.
                validatedBySource.TryGetValue(Path.GetFullPath(item.StagedPath), out validated);
            }
            var descriptor = new DrareriaArtifactDescriptor
            {
                RelativePath = item.RelativePath,
                Path = item.CommittedPath,
                ContentKind = validated?.ContentKind ?? "external-reference",
                SizeBytes = item.SizeBytes,
                Sha256 = item.Sha256,
                Status = item.Status switch
                {
                    TaskArtifactStatus.Committed => DrareriaArtifactCommitStatus.Committed,
                    TaskArtifactStatus.RuntimeScoped => DrareriaArtifactCommitStatus.Protected,
                    _ => DrareriaArtifactCommitStatus.Discarded
                }
            };
            return descriptor;
        }).ToArray();
        // The engine required by the mapped policy is preferred. A blank value falls back to the
        // name of the task's Engine enum.
        var engine = LegacyEnginePolicyMapper.Map(snapshot.Task).RequiredEngine;
        if (string.IsNullOrWhiteSpace(engine))
        {
            engine = snapshot.Task.Engine.ToString();
        }

        // A blank recoveryAction is recorded as "none", and any other value is trimmed.
        return DrareriaArtifactReceiptService.Build(new()
        {
            TaskRunId = snapshot.TaskRunId,
            AttemptId = attempt.Id,
            ActualEngine = engine,
            ImplementationDigest = DrareriaEvidenceBinding.ImplementationDigest(snapshot),
            EnvironmentDigest = environmentDigest,
            InputDigest = ArtifactInputDigest(snapshot),
            RecoveryAction = string.IsNullOrWhiteSpace(recoveryAction) ? "none" : recoveryAction.Trim(),
            ValidatorSetVersion = "drareria-artifact-validator-set/1",
            ValidationResults = validationResults,
            Artifacts = descriptors,
            CommittedAtUtc = committedAtUtc
        });
    }

    private static void ValidateArtifactGroup(
        string stagingRoot,
        IEnumerable<TaskArtifactRecord> artifacts,
        ICollection<DrareriaArtifactValidationResult> validationResults,
        IDictionary<string, DrareriaValidatedArtifact> validatedBySource)
    {
        // The deferred Where filter is materialized once so the count and the candidates come from
        // the same items. An empty group adds no report.
        var group = artifacts.ToArray();
        if (group.Length == 0)
        {
            return;
        }
        // Each candidate carries the SHA-256 taken in CommitStagingDirectory as its expected hash
        // for the validator.
        var candidates = group.Select(item => new DrareriaArtifactValidationCandidate
        {
            Path = item.StagedPath,
            ExpectedSha256 = item.Sha256
        }).ToArray();
        AddArtifactValidationReport(
            DrareriaArtifactValidationService.Validate(new()
            {
                StagingRoot = stagingRoot,
                ExpectedArtifactCount = group.Length,
                Candidates = candidates
            }),
            validationResults,
            validatedBySource);
    }

    private static void ValidateStagingBeforePublish(string stagingRoot)
    {
        // The files are sorted by full path, ignoring case, which is the same order
        // CommitStagingDirectory publishes them in. The expected count is simply the number of
        // files found.
        var files = SafeFileTree.Enumerate(stagingRoot)
            .OfType<FileInfo>()
            .OrderBy(item => item.FullName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Candidates carry no expected hash here, because no hash has been taken yet at this
        // point.
        var report = DrareriaArtifactValidationService.Validate(new()
        {
            StagingRoot = stagingRoot,
            ExpectedArtifactCount = files.Length,
            Candidates = files.Select(item => new DrareriaArtifactValidationCandidate
            {
                Path = item.FullName
            }).ToArray()
        });
        if (!report.Succeeded)
        {
            // Each failing item is rendered as "code:relativePath:message", joined with "; ".
            var message = string.Join("; ", report.Results.Where(item => !item.Succeeded).Select(item => $"{item.Code}:{item.RelativePath}:{item.Message}"));
            throw new InvalidDataException("DRARERIA artifact staging validation failed before publish: " + message);
        }
    }

    private static void AddArtifactValidationReport(
        DrareriaArtifactValidationReport report,
        ICollection<DrareriaArtifactValidationResult> validationResults,
        IDictionary<string, DrareriaValidatedArtifact> validatedBySource)
    {
        // Results are appended before the success test. On failure, the exception message lists
        // the same failing items.
        foreach (var item in report.Results)
        {
            validationResults.Add(item);
        }
        if (!report.Succeeded)
        {
            var message = string.Join("; ", report.Results.Where(item => !item.Succeeded).Select(item => $"{item.Code}:{item.RelativePath}:{item.Message}"));
            throw new InvalidDataException("DRARERIA artifact validation failed: " + message);
        }
        // Validated artifacts are keyed by full source path. A duplicate key, within one report or
        // across the workspace and plugin groups, is rejected. BuildArtifactReceipt compares the
        // count of this dictionary with the number of managed artifacts.
        foreach (var artifact in report.Artifacts)
        {
            var sourceKey = Path.GetFullPath(artifact.SourcePath);
            if (!validatedBySource.TryAdd(sourceKey, artifact))
            {
                throw new InvalidDataException("The DRARERIA artifact validation result contains a duplicate source: " + artifact.RelativePath);
            }
        }
    }

    private static string ArtifactInputDigest(TaskRunSnapshot snapshot)
    {
        // Canonical SHA-256 over the task's input settings. Input paths are expanded with
        // GetFullPath so that relative and absolute spellings of the same location give the same
        // digest.
        return DrareriaCanonicalDigest.Sha256(new
        {
            snapshot.Task.Id,
            snapshot.Task.Version,
            snapshot.Task.InputIterationMode,
            snapshot.Task.InputPathHandlingMode,
            Paths = snapshot.Task.InputPaths.Select(Path.GetFullPath).ToArray(),
            snapshot.Task.InputFilePatterns,
            snapshot.Task.RecurseInputDirectories,
            snapshot.Task.IndexedWorkbookBatch
        });
    }

    private static void ValidateResult(TaskRunSnapshot snapshot, TaskAttemptRecord attempt, string runtimeRoot, ResultDocument result)
    {
        // Both ids must match, so a result written by an earlier attempt of the same task run is
        // refused.
        if (result.TaskRunId != snapshot.TaskRunId || result.AttemptId != attempt.Id)
        {
            throw new InvalidDataException("The task or attempt identity in result.json does not match.");
        }
        if (result.Succeeded && result.Cancelled)
        {
            throw new InvalidDataException("The result.json cannot be marked as both succeeded and cancelled.");
        }
        // Null checks come before the length checks, which read Length. The limits are 256
        // characters for Code, 32,768 for Message and 1,048,576 for MacroReturn. Both counts must
        // be non-negative.
        if (result.Code is null || result.Message is null || result.MacroReturn is null
            || result.Code.Length > 256 || result.Message.Length > 32768 || result.MacroReturn.Length > 1_048_576
            || result.ProcessedCount < 0 || result.FailedCount < 0)
        {
            throw new InvalidDataException("A text or count field in result.json exceeds the safe limit.");
        }
        // Null resultFiles and artifacts are rejected here, so later code can enumerate them
        // without guarding.
        var resultFiles = result.ResultFiles ?? throw new InvalidDataException("The resultFiles must not be null.");
        if (result.Artifacts is null)
        {
            throw new InvalidDataException("The artifacts must not be null.");
        }
        // Runs after the Code null check, because ValidateFailureDiagnostic calls Code.StartsWith.
        ValidateFailureDiagnostic(snapshot, attempt, result);
        // At most 10,000 entries, each non-blank, at most 32,767 characters, and fully qualified.
        // The last rule means the GetFullPath calls in PrepareSuccessfulCommit never resolve
        // against the current directory.
        if (resultFiles.Count > MaximumArtifactCount || resultFiles.Any(path =>
            string.IsNullOrWhiteSpace(path) || path.Length > 32_767 || !Path.IsPathFullyQualified(path)))
        {
            throw new InvalidDataException("The resultFiles count or path format is invalid.");
        }
        // Log paths are optional. When given, they must lie under the runtime root.
        ValidateManagedLogPath(runtimeRoot, result.StdoutLogPath, "stdoutLogPath");
        ValidateManagedLogPath(runtimeRoot, result.StderrLogPath, "stderrLogPath");
    }

    private static void ValidateFailureDiagnostic(TaskRunSnapshot snapshot, TaskAttemptRecord attempt, ResultDocument result)
    {
        var diagnostic = result.FailureDiagnostic;
        // A missing diagnostic is allowed, except for codes starting with "DRARERIA_UI_", which
        // must carry one.
        if (diagnostic is null)
        {
            if (result.Code.StartsWith("DRARERIA_UI_", StringComparison.Ordinal))
            {
                throw new InvalidDataException("A DRARERIA UI failure result must contain a verifiable diagnostic trace.");
            }
            return;
        }
        // A diagnostic is only valid on a failed result, with the same ids and an ErrorCode equal
        // to result.Code. For example, a succeeded result that carries any diagnostic is refused.
        if (result.Succeeded || diagnostic.TaskRunId != snapshot.TaskRunId
            || diagnostic.AttemptId != attempt.Id || !string.Equals(diagnostic.ErrorCode, result.Code, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The failure diagnostics do not match the task, attempt, or result error code.");
        }
        // The `is not { Length: ... }` patterns also reject null, so each listed string or list
        // must be present. Schema 2 additionally requires a non-empty DrareriaDecisionId, a
        // non-empty DrareriaBaseRecommendedAction and at least one observed text. Both schemas
        // require 1 to 16 MatchedSignals.
        if (diagnostic.SchemaVersion is not (1 or 2)
            || diagnostic.Category is not { Length: >= 1 and <= 128 }
            || diagnostic.ErrorCode is not { Length: >= 1 and <= 256 }
            || diagnostic.Summary is not { Length: >= 1 and <= 4096 }
            || diagnostic.PatternId is not { Length: >= 1 and <= 256 }
            || diagnostic.PatternVersion < 1 || diagnostic.Confidence is not { Length: >= 1 and <= 64 }
            || diagnostic.DrareriaDecisionId is not { Length: <= 256 } || (diagnostic.SchemaVersion == 2 && diagnostic.DrareriaDecisionId.Length < 1)
            || diagnostic.RecommendedState is not { Length: >= 1 and <= 128 }
            || diagnostic.Fingerprint is not { Length: >= 1 and <= 256 }
            || diagnostic.WindowTitle is not { Length: <= 1024 }
            || diagnostic.WindowClass is not { Length: <= 256 }
            || diagnostic.CurrentFile is not { Length: <= 32_767 }
            || diagnostic.DrareriaBaseRecommendedAction is not { Length: <= 4096 }
            || (diagnostic.SchemaVersion == 2 && diagnostic.DrareriaBaseRecommendedAction.Length < 1)
            || diagnostic.RecommendedAction is not { Length: <= 4096 }
            || diagnostic.AvailableButtons is not { Count: <= 16 }
            || diagnostic.AvailableButtons.Any(item => item is null || item.Length > 256)
            || diagnostic.ObservedTexts is not { Count: <= 16 }
            || (diagnostic.SchemaVersion == 2 && diagnostic.ObservedTexts.Count < 1)
            || diagnostic.ObservedTexts.Any(item => item is null || item.Length > 2048)
            || diagnostic.MatchedSignals is not { Count: >= 1 and <= 16 }
            || diagnostic.MatchedSignals.Any(item => item is null || item.Length > 512))
        {
            throw new InvalidDataException("A failure diagnostic field exceeds the safe limit or has an invalid format.");
        }
        // Only schema 2 carries a decision trace, so only it is replayed.
        if (diagnostic.SchemaVersion == 2)
        {
            ValidateDrareriaReplay(snapshot, diagnostic);
        }
    }

    private static void ValidateDrareriaReplay(TaskRunSnapshot snapshot, FailureDiagnosticDocument value)
    {
        // Shape checks before replay: policy version 2, score 0 to 100, 2 to 8 state-path entries,
        // and 1 to 32 reason codes. Each recovery candidate must have a Score exactly when it is
        // Eligible and may be Automatic only when Eligible. For example, Eligible with a null
        // Score is refused.
        if (value.DrareriaInput is not { } input || value.DrareriaPolicyVersion != 2
            || value.DrareriaScore is < 0 or > 100
            || value.DrareriaStatePath is not { Count: >= 2 and <= 8 } || value.DrareriaStatePath.Any(item => item is null || item.Length is < 1 or > 128)
            || value.DrareriaReasonCodes is not { Count: >= 1 and <= 32 } || value.DrareriaReasonCodes.Any(item => item is null || item.Length is < 1 or > 512)
            || value.DrareriaRecoveryCandidates is not { Count: >= 1 and <= 16 }
            || value.DrareriaRecoveryCandidates.Any(item => item is null || item.ActionId is not { Length: >= 1 and <= 128 } || item.Reason is not { Length: >= 1 and <= 1024 }
                || item.Eligible != item.Score.HasValue || item.Score is { } score && score is < 0 or > 100 || item.Automatic && !item.Eligible)
            || string.IsNullOrWhiteSpace(value.DrareriaSelectedRecovery) || value.DrareriaSelectedRecovery.Length > 128)
        {
            throw new InvalidDataException("The DRARERIA v2 decision trace structure is invalid.");
        }
        // The rule is looked up by pattern id and version. An unknown pair ends validation here.
        var rule = DrareriaUiErrorRuleCatalog.Find(value.PatternId, value.PatternVersion)
            ?? throw new InvalidDataException("The DRARERIA error rule is not in the trusted version catalog.");
        // The diagnostic must repeat the rule's category, error code, summary and base action, and
        // cite the current catalog digest. At least one "semantic:" signal must name a rule token,
        // ignoring case: "semantic:abc" matches the token "ABC".
        if (!string.Equals(rule.Category, value.Category, StringComparison.Ordinal)
            || !string.Equals(rule.ErrorCode, value.ErrorCode, StringComparison.Ordinal)
            || !string.Equals(rule.Summary, value.Summary, StringComparison.Ordinal)
            || !string.Equals(rule.RecommendedAction, value.DrareriaBaseRecommendedAction, StringComparison.Ordinal)
            || !string.Equals(input.RuleCatalogDigest, DrareriaUiErrorRuleCatalog.CatalogDigest, StringComparison.Ordinal)
            || !value.MatchedSignals.Any(signal => signal.StartsWith("semantic:", StringComparison.Ordinal)
                && rule.SemanticTokens.Contains(signal["semantic:".Length..], StringComparer.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The DRARERIA diagnostics do not match the trusted error rule.");
        }
        // Raw evidence check. Window title and observed texts are joined with spaces, and one rule
        // token must occur in them as a substring. The fingerprint is then recomputed from title,
        // texts and buttons and compared exactly.
        var semanticText = string.Join(" ", new[] { value.WindowTitle }.Concat(value.ObservedTexts));
        var matches = rule.SemanticTokens.Any(token => semanticText.Contains(token, StringComparison.OrdinalIgnoreCase));
        var fingerprint = DrareriaUiEvidenceFingerprint.Compute(value.WindowTitle, value.ObservedTexts, value.AvailableButtons);
        if (!matches || !string.Equals(fingerprint, value.Fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The raw DRARERIA UI evidence does not match the rule or the fingerprint.");
        }
        // Reruns the decision algorithm on the persisted input with the rule's action. Every
        // persisted field below must equal this replay.
        var replayDecision = DrareriaRuntimeDecisionAlgorithm.Decide(input, new()
        {
            Category = value.Category,
            ErrorCode = value.ErrorCode,
            PatternId = value.PatternId,
            PatternVersion = value.PatternVersion,
            Fingerprint = value.Fingerprint,
            MatchedSignals = value.MatchedSignals,
            RecommendedAction = rule.RecommendedAction
        });
        // 回放时先应用同一安全策略，再用修正后的末状态校验 diagnostics。
        var vbaAutomaticRetryBlocked = snapshot.Task.TaskKind == AutomationTaskKind.SpreadsheetAutomation
            && snapshot.Task.MacroRuntime == MacroRuntimeType.Vba;
        // For VBA spreadsheet tasks, each automatic candidate is rewritten as ineligible,
        // non-automatic and unscored, with a fixed reason. All other candidates are kept
        // unchanged, so the persisted list must show the same rewrite.
        var replayCandidates = replayDecision.RecoveryCandidates.Select(item => !vbaAutomaticRetryBlocked || !item.Automatic
            ? item
            : item with
            {
                Eligible = false,
                Automatic = false,
                Score = null,
                Reason = "VBA automatic retry remains fail-closed."
            }).ToArray();
        var replaySelected = replayDecision.SelectedRecovery;
        // If the replayed choice was an automatic action, it is replaced. The new choice is the
        // highest-scored eligible manual candidate, with ties broken by ordinal ActionId, or
        // "manual.review" when none exists. For example, manual candidates "b" and "c" both scored
        // 70 give "b".
        if (vbaAutomaticRetryBlocked && replayDecision.RecoveryCandidates.Any(item => item.ActionId == replaySelected && item.Automatic))
        {
            replaySelected = replayCandidates
                .Where(item => item.Eligible && !item.Automatic)
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.ActionId, StringComparer.Ordinal)
                .Select(item => item.ActionId)
                .FirstOrDefault() ?? "manual.review";
        }
        // The candidates are compared pairwise in order. Any difference in length, id,
        // eligibility, score, automatic flag or reason fails the replay.
        var persistedCandidatesEqual = replayCandidates.Length == value.DrareriaRecoveryCandidates.Count
            && replayCandidates.Zip(value.DrareriaRecoveryCandidates, (left, right) =>
                string.Equals(left.ActionId, right.ActionId, StringComparison.Ordinal)
                && left.Eligible == right.Eligible && left.Score == right.Score && left.Automatic == right.Automatic
                && string.Equals(left.Reason, right.Reason, StringComparison.Ordinal)).All(item => item);
        // AllowsAutomaticRetry is compared after forcing it to false for VBA tasks. The persisted
        // reason codes must begin with the replayed ones, and any extras must start with
        // "control:" or "control.". For example, [r1, control:x] passes against a replay of [r1],
        // while [r1, x] does not.
        if (replayDecision.PolicyVersion != value.DrareriaPolicyVersion || replayDecision.Score != value.DrareriaScore
            || replayDecision.HardGatePassed != value.DrareriaHardGatePassed
            || (replayDecision.AllowsAutomaticRetry && !vbaAutomaticRetryBlocked) != value.DrareriaAllowsAutomaticRetry
            || !string.Equals(replayDecision.DecisionId, value.DrareriaDecisionId, StringComparison.Ordinal)
            || !string.Equals(replayDecision.InputDigest, value.DrareriaInputDigest, StringComparison.Ordinal)
            || !string.Equals(replayDecision.Confidence, value.Confidence, StringComparison.Ordinal)
            || !string.Equals(replaySelected, value.DrareriaSelectedRecovery, StringComparison.Ordinal)
            || !string.Equals(replayDecision.RecommendedState, value.RecommendedState, StringComparison.Ordinal)
            || !string.Equals(replayDecision.RecommendedAction, value.RecommendedAction, StringComparison.Ordinal)
            || !replayDecision.StatePath.SequenceEqual(value.DrareriaStatePath, StringComparer.Ordinal)
            || !replayDecision.ReasonCodes.SequenceEqual(value.DrareriaReasonCodes.Take(replayDecision.ReasonCodes.Count), StringComparer.Ordinal)
            || !value.DrareriaReasonCodes.Skip(replayDecision.ReasonCodes.Count)
                .All(item => item.StartsWith("control:", StringComparison.Ordinal) || item.StartsWith("control.", StringComparison.Ordinal))
            || !persistedCandidatesEqual)
        {
            throw new InvalidDataException("The DRARERIA decision trace did not pass deterministic replay validation.");
        }
        // The replayed decision must quarantine. Its input must also be bound to this task run,
        // attempt, engine, implementation digest, macro recovery policy, Office process id and
        // observed fingerprint.
        if (!replayDecision.Quarantine || input.TaskRunId != value.TaskRunId || input.AttemptId != value.AttemptId
            || !string.Equals(input.Engine, snapshot.Task.Engine.ToString(), StringComparison.Ordinal)
            || !string.Equals(input.ImplementationDigest, DrareriaEvidenceBinding.ImplementationDigest(snapshot), StringComparison.Ordinal)
            || input.AutomaticRecoverySafe != DrareriaOfficeMacroRecoveryPolicy.Evaluate(snapshot.Task).Allowed
            || input.ExpectedProcessId != value.OfficePid || !string.Equals(input.ObservedFingerprint, value.Fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The DRARERIA decision trace did not pass deterministic replay validation.");
        }
    }

    private static void ValidateManagedLogPath(string runtimeRoot, string? value, string field)
    {
        // A blank log path means no log was reported, and it is accepted.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        // A relative path is rejected before GetFullPath could resolve it against the current
        // directory.
        if (!Path.IsPathFullyQualified(value))
        {
            throw new InvalidDataException(field + " must be an absolute path inside the task run directory.");
        }
        SafeFileTree.RelativeWithin(runtimeRoot, Path.GetFullPath(value));
    }

    private static bool UsesManagedStaging(TaskDefinition task)
    {
        return task.TaskKind == AutomationTaskKind.SpreadsheetAutomation && task.BackupPolicy == BackupPolicy.CopyToWorkspace;
    }

    private static string? ResolveFinalRoot(string configuredOutputPath, string? managedWorkflowOutputRoot)
    {
        // The task's OutputPath takes precedence over the managed workflow root. For example, a
        // blank OutputPath with a workflow root of D:\out gives the full form of D:\out. Both
        // blank gives null, which means no publication.
        var value = !string.IsNullOrWhiteSpace(configuredOutputPath)
            ? configuredOutputPath
            : managedWorkflowOutputRoot ?? string.Empty;
        return string.IsNullOrWhiteSpace(value) ? null : Path.GetFullPath(value);
    }

    private static void CommitStagingDirectory(
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        string runtimeRoot,
        string stagingRoot,
        string? finalRoot,
        DateTimeOffset now,
        ICollection<TaskArtifactRecord> artifacts,
        ISet<string> knownPaths,
        ref long totalBytes,
        ref ArtifactPublicationJournal? publicationJournal,
        string? publicationJournalPath)
    {
        // IsInside is also true when both paths are equal, so the runtime directory itself is
        // refused as a final root too.
        if (finalRoot is not null && IsInside(runtimeRoot, finalRoot))
        {
            throw new InvalidDataException("The final output directory must not be inside the task run directory.");
        }
        // The identities of the staging and final directories are captured once and held for the
        // whole loop. PublishVerified checks every opened handle against them.
        using var stagingIdentity = WindowsFileIdentity.CaptureDirectory(stagingRoot);
        using var finalIdentity = finalRoot is null ? null : WindowsFileIdentity.CaptureDirectory(finalRoot);
        // Same order as ValidateStagingBeforePublish, so the files are published, journaled and
        // counted in a deterministic sequence.
        foreach (var file in SafeFileTree.Enumerate(stagingRoot).OfType<FileInfo>().OrderBy(item => item.FullName, StringComparer.OrdinalIgnoreCase))
        {
            // The limits are checked before hashing or copying, so an oversized file costs no I/O.
            EnsureArtifactLimits(file, artifacts.Count + 1, ref totalBytes);
            var relative = SafeFileTree.RelativeWithin(stagingRoot, file.FullName);
            // The staged file is hashed once. That hash is the expected value for the copy check,
            // the journal entry, the record and receipt validation.
            var sourceSha256 = HashFile(file.FullName);
            var committedPath = file.FullName;
            if (finalRoot is not null)
            {
                committedPath = SafeFileTree.CombineWithin(finalRoot, relative);
                // When finalRoot is non-null, finalIdentity was captured and the journal path
                // comes from PublicationJournalPath, which never returns null. This is what the
                // `!` operators rely on.
                PublishVerified(
                    snapshot,
                    attempt,
                    runtimeRoot,
                    file.FullName,
                    committedPath,
                    finalRoot,
                    sourceSha256,
                    ref publicationJournal,
                    publicationJournalPath!,
                    stagingIdentity,
                    finalIdentity!);
            }
            // Without a final root, the committed path stays the staging path and the status is
            // RuntimeScoped. SizeBytes is the length read when the tree was enumerated.
            artifacts.Add(new TaskArtifactRecord
            {
                TaskRunId = snapshot.TaskRunId,
                AttemptId = attempt.Id,
                RelativePath = relative,
                StagedPath = file.FullName,
                CommittedPath = committedPath,
                SizeBytes = file.Length,
                Sha256 = sourceSha256,
                Status = finalRoot is null ? TaskArtifactStatus.RuntimeScoped : TaskArtifactStatus.Committed,
                CreatedAtUtc = now,
                CommittedAtUtc = now
            });
            // Both paths are recorded, so a resultFiles entry naming either the staged or the
            // published copy is skipped as an external reference.
            knownPaths.Add(Path.GetFullPath(file.FullName));
            knownPaths.Add(Path.GetFullPath(committedPath));
        }
    }

    private static void EnsureArtifactLimits(FileInfo file, int count, ref long totalBytes)
    {
        if (count > MaximumArtifactCount)
        {
            throw new InvalidDataException($"The artifact count exceeds the limit of {MaximumArtifactCount}.");
        }
        // The negative test guards Length before it is added to the running total.
        if (file.Length < 0 || file.Length > MaximumArtifactBytes)
        {
            throw new InvalidDataException("The artifact file is too large: " + file.FullName);
        }
        // `checked` turns a long overflow into an OverflowException instead of a wrapped total
        // that would slip under the cap.
        totalBytes = checked(totalBytes + file.Length);
        if (totalBytes > MaximumTotalArtifactBytes)
        {
            throw new InvalidDataException("The total artifact size exceeds the 32 GiB safe limit.");
        }
    }

    private static void PublishVerified(
        TaskRunSnapshot snapshot,
        TaskAttemptRecord attempt,
        string runtimeRoot,
        string source,
        string destination,
        string finalRoot,
        string expectedSha256,
        ref ArtifactPublicationJournal? publicationJournal,
        string publicationJournalPath,
        WindowsDirectoryIdentityScope stagingIdentity,
        WindowsDirectoryIdentityScope finalIdentity)
    {
        // Rooted destinations from CombineWithin always have a parent. The throw only covers a
        // root-level path.
        var parent = Path.GetDirectoryName(destination)
            ?? throw new InvalidDataException("The final artifact path is missing a parent directory.");
        // The parent chain is created first, then walked segment by segment for reparse points.
        // This check covers directories that already existed as well as new ones.
        Directory.CreateDirectory(parent);
        EnsureNoReparsePoints(finalRoot, parent);
        // The parent is opened, and its resolved path must lie inside the final root's captured
        // identity, which is checked on the opened directory itself rather than its name.
        using var destinationIdentity = WindowsFileIdentity.CaptureDirectory(parent);
        finalIdentity.EnsureResolvedPathWithin(destinationIdentity.ResolvedPath);
        if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("Refused to overwrite a reparse point: " + destination);
        }
        // Backups go under the runtime directory in recovery\publish-backup.
        // ReadPublicationJournal requires every BackupPath to lie there.
        var backupRoot = Path.Combine(runtimeRoot, "recovery", "publish-backup");
        Directory.CreateDirectory(backupRoot);
        using var backupIdentity = WindowsFileIdentity.CaptureDirectory(backupRoot);
        // A journal file with none in memory belongs to a publication that was never finalized or
        // rolled back. Writing a new journal would overwrite that record, so publishing stops.
        if (publicationJournal is null && File.Exists(publicationJournalPath))
        {
            throw new InvalidDataException("A pending artifact publication journal must be recovered before publishing.");
        }
        // Captured before anything is written. Rollback uses it to choose between restoring a
        // backup and deleting the published file.
        var destinationPreviouslyExisted = File.Exists(destination);
        var backupPath = Path.Combine(backupRoot, Guid.NewGuid().ToString("N") + ".bak");
        // The first call creates and seals the journal header. It reaches disk together with the
        // first entry, a few lines below.
        publicationJournal ??= SealPublicationJournal(new ArtifactPublicationJournal
        {
            TaskRunId = snapshot.TaskRunId,
            AttemptId = attempt.Id,
            RuntimeDirectory = runtimeRoot,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        }, publicationJournalPath);
        var entry = new ArtifactPublicationJournalEntry
        {
            SourcePath = source,
            DestinationPath = destination,
            FinalRoot = finalRoot,
            BackupPath = backupPath,
            ExpectedSha256 = expectedSha256,
            DestinationPreviouslyExisted = destinationPreviouslyExisted
        };
        // The entry is appended and the whole journal resealed, then written before the
        // destination is touched. After a crash, the journal therefore names every destination
        // that may have changed.
        publicationJournal = SealPublicationJournal(publicationJournal with
        {
            Entries = [.. publicationJournal.Entries, entry],
            UpdatedAtUtc = DateTimeOffset.UtcNow
        }, publicationJournalPath);
        WritePublicationJournal(publicationJournal, publicationJournalPath);
        // An existing destination is copied to a backup before it is overwritten.
        if (destinationPreviouslyExisted)
        {
            var backupTemp = backupPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // The destination is read through a handle checked against the final root, and the
                // copy is flushed to disk before it is hashed.
                using (var sourceStream = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var backupStream = new FileStream(backupTemp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    finalIdentity.EnsureHandleWithin(sourceStream.SafeFileHandle);
                    sourceStream.CopyTo(backupStream);
                    backupStream.Flush(flushToDisk: true);
                }
                // The backup's hash and size are read from the temporary file and then recorded.
                // Rollback restores it only if both still match.
                var backupSha256 = HashFileWithin(backupTemp, backupIdentity);
                var backupSize = new FileInfo(backupTemp).Length;
                // Overwrite is false. The name is a fresh GUID, so an existing file there makes
                // the move fail instead of replacing it.
                File.Move(backupTemp, backupPath, false);
                // BackupReady is set only after the backup exists under its final name. Take(Count
                // - 1) replaces the last entry, which is the one added for this file.
                entry = entry with { BackupReady = true, BackupSha256 = backupSha256, BackupSizeBytes = backupSize };
                publicationJournal = SealPublicationJournal(publicationJournal with
                {
                    Entries = [.. publicationJournal.Entries.Take(publicationJournal.Entries.Count - 1), entry],
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                }, publicationJournalPath);
                WritePublicationJournal(publicationJournal, publicationJournalPath);
            }
            finally
            {
                // Removes a partial backup when any step above threw. After a successful move, the
                // temporary file no longer exists.
                if (File.Exists(backupTemp))
                {
                    File.Delete(backupTemp);
                }
            }
        }

        // The temporary file sits next to the destination, so the move into place at the end is a
        // rename within the same directory.
        var temp = destination + $".elnora-{Guid.NewGuid():N}.tmp";
        try
        {
            using (var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var destinationStream = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // Both handles are checked before copying: the source must be inside the staging
                // tree and the new file inside the final root.
                stagingIdentity.EnsureHandleWithin(sourceStream.SafeFileHandle);
                finalIdentity.EnsureHandleWithin(destinationStream.SafeFileHandle);
                sourceStream.CopyTo(destinationStream);
                destinationStream.Flush(flushToDisk: true);
            }
            // The copy is verified before it replaces anything. A mismatch throws, and the finally
            // block deletes the temporary file.
            if (!HashFileWithin(temp, finalIdentity).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The SHA-256 check of the copied artifact failed.");
            }
            File.Move(temp, destination, overwrite: true);
            // The destination is hashed again after the move, through a handle checked against the
            // final root.
            if (!HashFileWithin(destination, finalIdentity).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The SHA-256 check of the final artifact file failed.");
            }
            // Published is recorded after both hash checks. Rollback does not depend on this flag;
            // it uses DestinationPreviouslyExisted and the hashes.
            entry = entry with { Published = true };
            publicationJournal = SealPublicationJournal(publicationJournal with
            {
                Entries = [.. publicationJournal.Entries.Take(publicationJournal.Entries.Count - 1), entry],
                UpdatedAtUtc = DateTimeOffset.UtcNow
            }, publicationJournalPath);
            WritePublicationJournal(publicationJournal, publicationJournalPath);
        }
        finally
        {
            // Cleans up the temporary file only when the move did not happen.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private static string PublicationJournalPath(
        string runtimeRoot,
        string? publicationJournalDirectory,
        Guid taskRunId,
        Guid attemptId)
    {
        // By default there is one fixed journal file inside the runtime root.
        if (string.IsNullOrWhiteSpace(publicationJournalDirectory))
        {
            return Path.Combine(runtimeRoot, "artifact-publication-journal.json");
        }
        // A custom directory gets one file per run and attempt, named from both GUIDs in "N" form
        // (32 hex digits each). The directory is created here, so resolving the path has a side
        // effect.
        var directory = Path.GetFullPath(publicationJournalDirectory);
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $"{taskRunId:N}-{attemptId:N}.artifact-publication.json");
    }

    private static ArtifactPublicationJournal SealPublicationJournal(ArtifactPublicationJournal journal, string journalPath)
    {
        // ContentHash and AuthorizationTag are blanked first, so neither field feeds into its own
        // digest.
        var unsigned = journal with { ContentHash = "", AuthorizationTag = "" };
        var contentHash = DrareriaCanonicalDigest.Sha256(unsigned);
        var key = ArtifactPublicationJournalKeyStore.LoadOrCreate(journalPath);
        string authorizationTag;
        try
        {
            // The tag is HMAC-SHA256 over the UTF-8 text of the content hash, rendered as 64
            // upper-case hex characters. The key comes from ArtifactPublicationJournalKeyStore for
            // this journal path and is zeroed afterwards, even when hashing throws.
            authorizationTag = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(contentHash)));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        return unsigned with { ContentHash = contentHash, AuthorizationTag = authorizationTag };
    }

    private static void WritePublicationJournal(ArtifactPublicationJournal journal, string path)
    {
        AtomicJsonFile.Write(path, journal);
    }

    private static ArtifactPublicationJournal ReadPublicationJournal(
        string path,
        string expectedRuntimeDirectory,
        Guid expectedTaskRunId,
        Guid expectedAttemptId,
        IReadOnlyList<string> allowedFinalRoots)
    {
        var journal = AtomicJsonFile.Read<ArtifactPublicationJournal>(path);
        // Sealing the journal as read recomputes hash and tag from its content, because Seal
        // ignores the stored values. Comparing them detects any edit made without the key.
        var resignedUnsigned = SealPublicationJournal(journal, path);
        if (!string.Equals(journal.ContentHash, resignedUnsigned.ContentHash, StringComparison.Ordinal)
            || !FixedTimeHexEquals(journal.AuthorizationTag, resignedUnsigned.AuthorizationTag)
            || journal.TaskRunId != expectedTaskRunId
            || journal.AttemptId != expectedAttemptId
            || !string.Equals(Path.GetFullPath(journal.RuntimeDirectory), Path.GetFullPath(expectedRuntimeDirectory), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Artifact publication journal is invalid.");
        }
        foreach (var entry in journal.Entries)
        {
            // Each entry's FinalRoot must match exactly one allowed root, ignoring case and
            // trailing separators. No match throws InvalidDataException, and more than one match
            // makes SingleOrDefault throw.
            var authorizedRoot = (allowedFinalRoots ?? Array.Empty<string>())
                .Select(Path.GetFullPath)
                .SingleOrDefault(root => string.Equals(
                    root.TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(entry.FinalRoot).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("Artifact journal final root is not authorized by the task snapshot.");
            // Destination, source and backup must each lie under the root they belong to: the
            // authorized final root, the runtime directory, and its publish-backup folder.
            SafeFileTree.RelativeWithin(authorizedRoot, entry.DestinationPath);
            SafeFileTree.RelativeWithin(expectedRuntimeDirectory, entry.SourcePath);
            SafeFileTree.RelativeWithin(Path.Combine(expectedRuntimeDirectory, "recovery", "publish-backup"), entry.BackupPath);
            // Evidence format: backups end in ".bak", and each expected hash is 64 hex characters.
            // A backup hash is required only once BackupReady is set.
            if (!entry.BackupPath.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                || !IsSha256(entry.ExpectedSha256)
                || (entry.BackupReady && !IsSha256(entry.BackupSha256)))
            {
                throw new InvalidDataException("Artifact publication journal contains invalid file evidence.");
            }
        }
        return journal;
    }

    private static bool FixedTimeHexEquals(string left, string right)
    {
        // Both tags must be 64 hex characters, which is 32 bytes of HMAC-SHA256. The lengths are
        // tested before any byte comparison.
        if (left.Length != 64 || right.Length != 64)
        {
            return false;
        }
        try
        {
            // Invalid hex makes FromHexString throw FormatException, which is treated as a
            // mismatch.
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(left), Convert.FromHexString(right));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static void RollbackPublicationJournal(
        string path,
        string expectedRuntimeDirectory,
        Guid expectedTaskRunId,
        Guid expectedAttemptId,
        IReadOnlyList<string> allowedFinalRoots)
    {
        var journal = ReadPublicationJournal(path, expectedRuntimeDirectory, expectedTaskRunId, expectedAttemptId, allowedFinalRoots);
        // Entries are undone newest first. If one destination was written twice, the later entry's
        // backup holds the first published file, and the earlier entry's backup, restored last,
        // brings back the original content.
        foreach (var entry in journal.Entries.Reverse())
        {
            // Each destination's parent is checked again, against the final root and for reparse
            // points, before any file is restored or deleted.
            using var finalIdentity = WindowsFileIdentity.CaptureDirectory(entry.FinalRoot);
            var parent = Path.GetDirectoryName(entry.DestinationPath)!;
            EnsureNoReparsePoints(entry.FinalRoot, parent);
            using var destinationIdentity = WindowsFileIdentity.CaptureDirectory(parent);
            finalIdentity.EnsureResolvedPathWithin(destinationIdentity.ResolvedPath);
            using var backupIdentity = WindowsFileIdentity.CaptureDirectory(Path.Combine(expectedRuntimeDirectory, "recovery", "publish-backup"));
            // A previous file is restored only when its backup is marked ready and still matches
            // the recorded size and SHA-256. Otherwise this entry is left as it is.
            if (entry.DestinationPreviouslyExisted)
            {
                if (entry.BackupReady
                    && File.Exists(entry.BackupPath)
                    && new FileInfo(entry.BackupPath).Length == entry.BackupSizeBytes
                    && HashFileWithin(entry.BackupPath, backupIdentity).Equals(entry.BackupSha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The backup is copied to a temporary file in the destination's directory and
                    // verified before it replaces the destination. The finally block removes the
                    // temporary file on failure.
                    var restoreTemp = entry.DestinationPath + $".elnora-rollback-{Guid.NewGuid():N}.tmp";
                    try
                    {
                        using (var backupStream = new FileStream(entry.BackupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var restoreStream = new FileStream(restoreTemp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                        {
                            backupIdentity.EnsureHandleWithin(backupStream.SafeFileHandle);
                            finalIdentity.EnsureHandleWithin(restoreStream.SafeFileHandle);
                            backupStream.CopyTo(restoreStream);
                            restoreStream.Flush(flushToDisk: true);
                        }
                        if (!HashFileWithin(restoreTemp, finalIdentity).Equals(entry.BackupSha256, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Restored artifact backup failed SHA-256 validation.");
                        }
                        File.Move(restoreTemp, entry.DestinationPath, overwrite: true);
                    }
                    finally
                    {
                        if (File.Exists(restoreTemp))
                        {
                            File.Delete(restoreTemp);
                        }
                    }
                }
            }
            else if (File.Exists(entry.DestinationPath)
                && HashFileWithin(entry.DestinationPath, finalIdentity).Equals(entry.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(entry.DestinationPath);
            }
        }
        // Finalizing afterwards reads and verifies the journal again, deletes the backups, and
        // then deletes the journal.
        FinalizePublicationJournal(path, expectedRuntimeDirectory, expectedTaskRunId, expectedAttemptId, allowedFinalRoots);
    }

    private static void FinalizePublicationJournal(
        string path,
        string expectedRuntimeDirectory,
        Guid expectedTaskRunId,
        Guid expectedAttemptId,
        IReadOnlyList<string> allowedFinalRoots)
    {
        var journal = ReadPublicationJournal(path, expectedRuntimeDirectory, expectedTaskRunId, expectedAttemptId, allowedFinalRoots);
        // Backups already gone are skipped, so running this again after a partial pass also
        // succeeds.
        foreach (var entry in journal.Entries)
        {
            if (File.Exists(entry.BackupPath))
            {
                File.Delete(entry.BackupPath);
            }
        }
        // The journal is deleted last, so an interrupted pass leaves it in place for
        // RecoverPublication to repeat.
        File.Delete(path);
    }

    private static void EnsureNoReparsePoints(string root, string directory)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullDirectory = Path.GetFullPath(directory);
        // The directory must lie under the root before any attribute is read.
        SafeFileTree.RelativeWithin(fullRoot, fullDirectory);
        if (Directory.Exists(fullRoot) && (File.GetAttributes(fullRoot) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("The final output root directory must not be a reparse point: " + fullRoot);
        }
        // Walks from the root down one segment at a time. For C:\out and C:\out\a\b it checks
        // C:\out\a and then C:\out\a\b, skipping segments that do not exist.
        var relative = Path.GetRelativePath(fullRoot, fullDirectory);
        var current = fullRoot;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("The final output directory contains a reparse point: " + current);
            }
        }
    }

    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // ToHexString produces upper-case hex, so every comparison against these hashes ignores
        // case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Accepts exactly 64 hex digits, upper or lower case.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);

    private static string HashFileWithin(string path, string expectedRoot)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        WindowsFileIdentity.EnsureHandleWithin(stream.SafeFileHandle, expectedRoot);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// The file is hashed through the same handle whose location was checked, so the bytes hashed
    /// come from the file that was checked.
    /// </summary>
    private static string HashFileWithin(string path, WindowsDirectoryIdentityScope expectedRoot)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        expectedRoot.EnsureHandleWithin(stream.SafeFileHandle);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static bool IsInside(string root, string candidate)
    {
        // Trailing separators are trimmed and one is appended before the prefix test, so C:\out2
        // is not inside C:\out, while C:\out itself counts as inside.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullCandidate = Path.GetFullPath(candidate);
        return fullCandidate.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
            || fullCandidate.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
