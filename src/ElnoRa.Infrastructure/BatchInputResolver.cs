/*
 * Turns a run's configured inputs into what execution will use, either a validated folder queue or
 * a sorted, deduplicated list of files that match the batch patterns.
 * WorkspaceSafetyService.Prepare can first copy inputs into a workspace or a recovery backup,
 * redirect output into a staging folder and record the copied macro workbook in
 * ExecutionExcludedPaths, which Resolve then excludes. Publish later copies staged output to the
 * final output path. Resolve and Prepare both return a new context built with `with`, and each
 * writes it to context.json in the runtime directory, so that file holds the result of the last
 * step run.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public static class BatchInputResolver
{
    /// <summary>
    /// Picks one of three paths: folder queue mode, RunOnce (first input only, unexpanded), or
    /// pattern expansion for every other iteration mode. The context passed in is not modified; a
    /// copy with the execution paths set is persisted and returned.
    /// </summary>
    public static RuntimeContext Resolve(
        RuntimeContext context,
        Action<string, int>? scanProgress = null,
        CancellationToken cancellationToken = default)
    {
        if (context.InputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue)
        {
            // In queue mode no files are expanded: ExecutionInputPaths is emptied and the
            // validated folders go into FolderSelectionQueuePaths.
            var queue = ResolveFolderSelectionQueue(context.InputPaths, cancellationToken);
            var queueContext = context with
            {
                ExecutionInputPaths = [],
                FolderSelectionQueuePaths = queue
            };
            AtomicJsonFile.Write(
                Path.Combine(context.RuntimeDirectory, "context.json"),
                queueContext);
            return queueContext;
        }

        IReadOnlyList<string> resolved;
        if (context.InputIterationMode == InputIterationMode.RunOnce)
        {
            // SingleRun passes the original root through unexpanded. Expanding it here
            // would make SingleRun and BatchEach identical.
            resolved = [.. context.InputPaths.Take(1).Select(Path.GetFullPath)];
            if (resolved.Count > 0 && !Path.Exists(resolved[0]))
                throw new FileNotFoundException("The input path does not exist.", resolved[0]);
        }
        else
        {
            // The exclusion list is ExecutionExcludedPaths plus, when the macro is hosted in a
            // workbook with a non-blank path, that workbook, so the macro host is never processed
            // as a data file.
            resolved = Expand(
                context.InputPaths,
                context.InputFilePatterns,
                context.RecurseInputDirectories,
                [.. context.ExecutionExcludedPaths,
                    .. MacroSourceRules.UsesWorkbookHost(context.MacroSource)
                        && !string.IsNullOrWhiteSpace(context.WorkbookPath)
                        ? new[] { context.WorkbookPath } : Array.Empty<string>()],
                scanProgress,
                cancellationToken);
            // Only ForEachMatchedFile rejects an empty match; other expanding modes accept an
            // empty list.
            if (context.InputIterationMode == InputIterationMode.ForEachMatchedFile && resolved.Count == 0)
                throw new FileNotFoundException(
                    "No file in the input path matches the batch rules.");
        }

        var updated = context with { ExecutionInputPaths = resolved };

        AtomicJsonFile.Write(
            Path.Combine(context.RuntimeDirectory, "context.json"),
            updated);

        return updated;
    }

    /// <summary>
    /// Validates each queue entry in order: blank entries are skipped, others are trimmed and made
    /// absolute, and an entry that is a file, is missing, or cannot be listed throws
    /// FolderQueueInputException. Duplicate folders are kept as given.
    /// </summary>
    public static IReadOnlyList<string> ResolveFolderSelectionQueue(
        IReadOnlyList<string> inputPaths,
        CancellationToken cancellationToken = default)
    {
        var result = new List<string>();
        foreach (var raw in inputPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string full;
            try
            {
                full = Path.GetFullPath(raw.Trim());
            }
            catch (Exception exception) when (
                exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                throw new FolderQueueInputException(
                    "The folder path format is invalid: " + raw, exception);
            }

            // A file, missing path, locked root, or access-denied root is a failure.
            if (File.Exists(full))
                throw new FolderQueueInputException(
                    "The folder selection queue allows folders only and must not contain files: "
                        + full);
            if (!Directory.Exists(full))
                throw new FolderQueueInputException(
                    "The folder does not exist or cannot be accessed: " + full);
            try
            {
                // Reading just one entry proves the folder can be listed without walking it; an
                // empty folder passes.
                _ = Directory
                    .EnumerateFileSystemEntries(full)
                    .Take(1)
                    .ToArray();
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                throw new FolderQueueInputException(
                    "The folder cannot be accessed: " + full + "; " + exception.Message, exception);
            }

            result.Add(full);
        }

        // For example, input ["", "  "] skips both entries and ends here with an exception.
        if (result.Count == 0)
            throw new FolderQueueInputException(
                "The folder selection queue requires at least one valid folder.");
        return result;
    }

    /// <summary>
    /// Each root contributes either itself (a file) or its files in case-insensitive path order (a
    /// directory). Each candidate must escape the exclusions, match a pattern by file name, and be
    /// new to the case-insensitive set shared by all roots. The result keeps root order first, then
    /// sorted order within each root.
    /// </summary>
    public static IReadOnlyList<string> Expand(
        IReadOnlyList<string> inputPaths,
        string patternText,
        bool recurse,
        IReadOnlyList<string>? excludedPaths = null,
        Action<string, int>? scanProgress = null,
        CancellationToken cancellationToken = default)
    {
        var patterns = BatchInputRules.ParsePatterns(patternText);
        // A pattern text that parses to nothing, or that contains any invalid pattern, fails
        // before any disk access.
        if (patterns.Count == 0 || BatchInputRules.HasInvalidPatterns(patternText))
            throw new InvalidDataException("The file matching rules are invalid.");
        // Blank exclusions are dropped and the rest made absolute so they compare like the
        // absolute candidates.
        var exclusions = (excludedPaths ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .ToArray();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<string>();
        int scanned = 0;
        foreach (var rawRoot in inputPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A reparse-point root must not silently resolve to another namespace. An
            // inaccessible child is a real failure and must not make the iteration look clean.
            var root = Path.GetFullPath(rawRoot);
            // GetAttributes throws on a missing path, so it is only called for existing roots; a
            // missing root reaches the FileNotFoundException below.
            if (Path.Exists(root))
            {
                var rootAttributes = File.GetAttributes(root);
                if ((rootAttributes & FileAttributes.ReparsePoint) != 0)
                {
                    // Following a symlink/junction root can move the enumerator to an
                    // unrelated namespace.
                    throw new IOException(
                        "The input root must not be a reparse point: " + root);
                }
            }

            IEnumerable<string> batchFiles;
            if (File.Exists(root))
            {
                // A file root still goes through the exclusion and pattern checks, so a file whose
                // name matches no pattern is dropped without an error.
                batchFiles = [root];
            }
            else if (Directory.Exists(root))
            {
                // IgnoreInaccessible = false makes an unreadable subfolder throw during
                // enumeration, and skipping ReparsePoint entries leaves out linked files and
                // subfolders below the root.
                var options = new EnumerationOptions
                {
                    // Keep the user's recursion choice inside the enumerator instead of
                    // materializing an unbounded recursive list before resolving matches.
                    RecurseSubdirectories = recurse,
                    IgnoreInaccessible = false,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                    ReturnSpecialDirectories = false,
                    MatchCasing = MatchCasing.CaseInsensitive
                };
                // Deterministic scan order makes retries/history stable and keeps any output
                // numbering independent of platform-specific directory enumeration order.
                batchFiles = Directory.EnumerateFiles(root, "*", options)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                throw new FileNotFoundException("The input path does not exist.", root);
            }

            foreach (var raw in batchFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidate = Path.GetFullPath(raw);
                // The counter includes every enumerated file, even excluded or non-matching ones;
                // with 250 files progress is reported at 1, 100 and 200.
                scanned++;
                // Report sparsely to avoid flooding UI events on a densely populated batch folder.
                if (scanned == 1 || scanned % 100 == 0)
                    scanProgress?.Invoke(candidate, scanned);
                // Comparing file identity as well as path text also catches the same file reached
                // through a different spelling or a hard link.
                if (exclusions.Any(path =>
                    path.Equals(candidate, StringComparison.OrdinalIgnoreCase)
                    || WindowsFileIdentity.AreSameFile(path, candidate)))
                    continue;
                var fileName = Path.GetFileName(candidate);
                // The simple expression supports * and ? and is tested against the file name only,
                // never the folder part.
                if (!patterns.Any(pattern => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(
                        pattern, fileName, ignoreCase: true)))
                    continue;
                // Prevents a file from being listed twice when, for example, a folder and a file
                // inside it are both given as roots.
                if (!seen.Add(candidate))
                    continue;
                files.Add(candidate);
                // Checked after the case-insensitive deduplication step so that differently
                // cased spellings of the same file do not count as two logical inputs.
                if (files.Count > 10000)
                {
                    throw new InvalidDataException(
                        $"The matched files exceed the safety limit of {10000}, narrow the input scope.");
                }
            }
        }

        return files;
    }
}

/// <summary>
/// Prepares the input and output layout for the run according to BackupPolicy and publishes staged
/// output afterwards.
/// </summary>
public static class WorkspaceSafetyService
{
    /// <summary>
    /// With a policy other than None, each input is copied under the backup directory with an index
    /// prefix. Only CopyToWorkspace rewrites the context to use the copies and a staging output
    /// folder; any other policy keeps the original inputs and output and leaves the copies as a
    /// recovery backup. The None policy returns the context unchanged and writes no context.json.
    /// </summary>
    public static RuntimeContext Prepare(RuntimeContext context)
    {
        // This policy deliberately keeps the direct-input behaviour.
        if (context.BackupPolicy == BackupPolicy.None) return context;

        if (context.InputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue)
        {
            // The queue inputs are not copied; only the output is staged for publishing.
            var queueContext = context;
            // In queue mode only CopyToWorkspace changes the context; other policies just persist
            // it as given.
            if (context.BackupPolicy == BackupPolicy.CopyToWorkspace)
            {
                var queueOutput = Path.Combine(
                    context.RuntimeDirectory, "workspace", "output");
                Directory.CreateDirectory(queueOutput);
                WriteStagingMarker(context);
                queueContext = context with { OutputPath = queueOutput };
            }
            AtomicJsonFile.Write(
                Path.Combine(context.RuntimeDirectory, "context.json"), queueContext);
            return queueContext;
        }

        // Workspace copies live under the runtime directory; other policies put the backup in the
        // recovery directory.
        var backupDirectory = context.BackupPolicy == BackupPolicy.CopyToWorkspace
            ? Path.Combine(context.RuntimeDirectory, "workspace", "inputs")
            : Path.Combine(context.RecoveryDirectory, "inputs-backup");
        Directory.CreateDirectory(backupDirectory);

        var snapshottedInputs = new List<string>();
        var excludedMacroSources = new List<string>();

        for (var i = 0; i < context.InputPaths.Count; i++)
        {
            var source = Path.GetFullPath(context.InputPaths[i]);
            if (!Path.Exists(source))
                throw new FileNotFoundException("The input path does not exist.", source);

            // The index keeps same-named inputs apart: input 2 named "Sales Q1.xlsx" becomes
            // "002-Sales Q1.xlsx".
            var destinationRoot = Path.Combine(backupDirectory,
                $"{i:D3}-{SanitizeName(Path.GetFileName(source))}");
            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationRoot)!);
                File.Copy(source, destinationRoot, overwrite: true);
                // A copied macro workbook is recorded so Resolve excludes the copy from the batch.
                if (IsMacroWorkbookSource(context, source))
                    excludedMacroSources.Add(destinationRoot);
            }
            else
            {
                // The workbook is left out of a directory copy, yet its would-be location is still
                // recorded as excluded below.
                CopyDirectory(
                    source,
                    destinationRoot,
                    MacroSourceRules.UsesWorkbookHost(context.MacroSource)
                        ? context.WorkbookPath : null);
                if (MacroSourceRules.UsesWorkbookHost(context.MacroSource)
                    && TryRelativeChild(source, context.WorkbookPath, out var macroRelative))
                {
                    excludedMacroSources.Add(Path.Combine(destinationRoot, macroRelative));
                }
            }

            // The recorded input is the copy under CopyToWorkspace and the original otherwise.
            snapshottedInputs.Add(context.BackupPolicy == BackupPolicy.CopyToWorkspace
                ? destinationRoot
                : source);
        }

        var updated = context;
        if (context.BackupPolicy == BackupPolicy.CopyToWorkspace)
        {
            var outputRoot = Path.Combine(context.RuntimeDirectory, "workspace", "output");
            Directory.CreateDirectory(outputRoot);
            WriteStagingMarker(context);
            updated = context with
            {
                InputPaths = snapshottedInputs,
                OutputPath = outputRoot,
                ExecutionExcludedPaths = excludedMacroSources
            };
        }

        AtomicJsonFile.Write(
            Path.Combine(context.RuntimeDirectory, "context.json"),
            updated);
        return updated;
    }

    /// <summary>
    /// Does nothing unless the policy is CopyToWorkspace, both output paths are set and the staging
    /// folder exists. Directories are recreated and files overwrite same-named files in the final
    /// root; files already there that are not staged are left in place.
    /// </summary>
    public static void Publish(RuntimeContext context)
    {
        if (context.BackupPolicy != BackupPolicy.CopyToWorkspace
            || string.IsNullOrWhiteSpace(context.FinalOutputPath)
            || string.IsNullOrWhiteSpace(context.OutputPath)
            || !Directory.Exists(context.OutputPath))
            return;

        var finalRoot = Path.GetFullPath(context.FinalOutputPath);
        Directory.CreateDirectory(finalRoot);
        foreach (var source in SafeFileTree.Enumerate(context.OutputPath, finalRoot))
        {
            var relative = SafeFileTree.RelativeWithin(context.OutputPath, source.FullName);
            var destination = SafeFileTree.CombineWithin(finalRoot, relative);
            if (source is DirectoryInfo)
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Copying to a side file first means the destination name only receives a finished
            // copy through the move.
            var temporary = destination + $".elnora-{context.TaskRunId:N}.tmp";
            File.Copy(source.FullName, temporary, overwrite: true);
            File.Move(temporary, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Mirrors a directory tree; the excluded file is matched by file identity, not path text, and
    /// a blank one excludes nothing.
    /// </summary>
    private static void CopyDirectory(
        string source, string destination, string? excludedFile)
    {
        Directory.CreateDirectory(destination);
        foreach (var entry in SafeFileTree.Enumerate(source, destination))
        {
            var relative = SafeFileTree.RelativeWithin(source, entry.FullName);
            var destinationPath = SafeFileTree.CombineWithin(destination, relative);
            if (entry is DirectoryInfo)
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            if (string.IsNullOrWhiteSpace(excludedFile)
                || !WindowsFileIdentity.AreSameFile(entry.FullName, excludedFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                File.Copy(entry.FullName, destinationPath, overwrite: true);
            }
        }
    }

    /// <summary>
    /// True only for a workbook-hosted macro whose non-blank WorkbookPath equals the path, compared
    /// case-insensitively as full paths.
    /// </summary>
    private static bool IsMacroWorkbookSource(
        RuntimeContext context, string path)
    {
        return MacroSourceRules.UsesWorkbookHost(context.MacroSource)
            && !string.IsNullOrWhiteSpace(context.WorkbookPath)
            && Path.GetFullPath(path).Equals(
                Path.GetFullPath(context.WorkbookPath),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Succeeds when candidate lies inside root or equals it (relative "."). Root C:\in with
    /// C:\in\sub\book.xlsm gives "sub\book.xlsm"; C:\other\x gives "..\other\x" and fails, as does
    /// a path on another drive, which stays rooted.
    /// </summary>
    private static bool TryRelativeChild(
        string root, string candidate, out string relative)
    {
        relative = "";
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        var computed = Path.GetRelativePath(
            Path.GetFullPath(root), Path.GetFullPath(candidate));
        if (!computed.Equals("..", StringComparison.Ordinal)
            && !computed.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(computed))
        {
            relative = computed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces characters not allowed in file names with '_', so "a:b" becomes "a_b"; a drive root
    /// such as "C:\" has an empty file name and becomes "input".
    /// </summary>
    private static string SanitizeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(character =>
            invalid.Contains(character) ? '_' : character).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "input" : safe;
    }

    /// <summary>
    /// The marker ties the staging workspace to this run and attempt.
    /// </summary>
    private static void WriteStagingMarker(RuntimeContext context)
    {
        AtomicJsonFile.Write(
            Path.Combine(context.RuntimeDirectory, "workspace", "staging.json"),
            new WorkspaceStagingMarker
            {
                TaskRunId = context.TaskRunId,
                AttemptId = context.AttemptId
            });
    }
}

/// <summary>
/// CreatedAtUtc defaults to the moment the object is constructed.
/// </summary>
public sealed record WorkspaceStagingMarker
{
    public Guid TaskRunId { get; init; }
    public Guid AttemptId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
