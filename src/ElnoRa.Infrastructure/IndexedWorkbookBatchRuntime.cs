/*
 * Runs a workbook macro over an index range in consecutive fixed-size batches that can resume
 * after an interruption. Open checks the context, hashes the workbook and part of the
 * configuration, and reads any checkpoint to find the next index; Plan splits the remaining
 * indexes into ranges. For each range, strictly in order, Prepare copies the workbook into a new
 * batch directory and builds a context that writes the range bounds into two cells. After the
 * caller runs that context, PromoteAndCommit verifies the outputs, copies them into staging and
 * advances the checkpoint. Once every range is committed, MaterializeCommittedOutputs copies
 * staging to the final output and the cleanup methods remove batch directories.
 */
using System.Security.Cryptography;
using System.Text;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

/// <summary>以独立副本和暂存输出目录执行索引步长批次；不匹配的检查点直接拒绝。</summary>
public static class IndexedWorkbookBatchRuntime
{
    /// <summary>
    /// Stored in the run runtime directory when one is set, otherwise in the runtime directory; if
    /// this file exists, Open resumes from it instead of starting at FirstIndex.
    /// </summary>
    private const string CheckpointFileName = "indexed-workbook-batch-checkpoint.json";

    /// <summary>
    /// Splits the inclusive span from nextIndex to LastIndex into inclusive ranges of BatchSize,
    /// with the last range possibly shorter. Example: FirstIndex 1, LastIndex 10, BatchSize 4,
    /// nextIndex 1 gives (1,4), (5,8), (9,10). A nextIndex of LastIndex + 1 means everything is
    /// done and returns an empty list.
    /// </summary>
    public static IReadOnlyList<IndexedWorkbookBatchRange> Plan(IndexedWorkbookBatchDefinition definition, int nextIndex)
    {
        if (!definition.Enabled || definition.BatchSize < 1 || nextIndex < definition.FirstIndex ||
            nextIndex > definition.LastIndex + 1)
        {
            throw new InvalidDataException("The indexed batch configuration or checkpoint position is invalid.");
        }

        var ranges = new List<IndexedWorkbookBatchRange>();
        var cursor = nextIndex;
        while (cursor <= definition.LastIndex)
        {
            // The sum is computed as long so that cursor + BatchSize - 1 cannot overflow int
            // before it is clamped to LastIndex.
            var end = (int)Math.Min(definition.LastIndex, cursor + (long)definition.BatchSize - 1);
            ranges.Add(new IndexedWorkbookBatchRange(cursor, end));
            cursor = end + 1;
        }

        return ranges;
    }

    public static IndexedWorkbookBatchSession Open(RuntimeContext context)
    {
        var definition = context.IndexedWorkbookBatch;
        if (!definition.Enabled)
        {
            throw new InvalidDataException("Indexed batching is not enabled for the current task. ");
        }

        // Batching is only allowed with no backup policy and an explicit output path, because
        // results are collected into separate output files.
        if (context.BackupPolicy != BackupPolicy.None || string.IsNullOrWhiteSpace(context.OutputPath))
        {
            throw new InvalidDataException("Indexed batching must write output to a separate workspace. ");
        }

        var source = Path.GetFullPath(context.WorkbookPath);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("The macro workbook does not exist.", source);
        }

        var finalOutput = Path.GetFullPath(context.OutputPath);
        // Without a run runtime directory, batches are staged straight into the final output
        // folder; MaterializeCommittedOutputs then finds both paths equal and copies nothing.
        var staging = string.IsNullOrWhiteSpace(context.RunRuntimeDirectory)
            ? finalOutput
            : Path.Combine(Path.GetFullPath(context.RunRuntimeDirectory), "indexed-workbook-batch-output");
        Directory.CreateDirectory(staging);

        // These hashes bind a checkpoint to these exact workbook bytes and this configuration. If
        // either has changed, ValidateCheckpoint throws rather than resuming.
        var workbookHash = HashFile(source);
        var configurationHash = HashConfiguration(context);
        var checkpointPath = Path.Combine(
            string.IsNullOrWhiteSpace(context.RunRuntimeDirectory)
                ? context.RuntimeDirectory
                : Path.GetFullPath(context.RunRuntimeDirectory),
            CheckpointFileName);
        var next = context.IndexedWorkbookBatch.FirstIndex;
        if (File.Exists(checkpointPath))
        {
            var checkpoint = AtomicJsonFile.Read<IndexedWorkbookBatchCheckpoint>(checkpointPath);
            ValidateCheckpoint(checkpoint, context, workbookHash, configurationHash);
            next = checkpoint.NextIndex;
        }

        return new IndexedWorkbookBatchSession
        {
            Context = context,
            OriginalWorkbookPath = source,
            StagingOutputPath = staging,
            CheckpointPath = checkpointPath,
            WorkbookSha256 = workbookHash,
            ConfigurationSha256 = configurationHash,
            NextIndex = next
        };
    }

    /// <summary>
    /// Accepts only the exact next batch. The start must equal the session's NextIndex, and the end
    /// must be where Plan would put it. Example: NextIndex 5, BatchSize 4, LastIndex 10 accepts
    /// only (5,8). Ranges therefore have to be prepared one at a time, each after the previous one
    /// is committed.
    /// </summary>
    public static IndexedWorkbookBatchWorkItem Prepare(
        IndexedWorkbookBatchSession session,
        IndexedWorkbookBatchRange range)
    {
        if (session.IsComplete || range.StartIndex != session.NextIndex)
        {
            throw new InvalidDataException("The indexed batch range does not match the current checkpoint. ");
        }

        var definition = session.Context.IndexedWorkbookBatch;
        var expectedEnd = (int)Math.Min(definition.LastIndex, range.StartIndex + (long)definition.BatchSize - 1);
        if (range.EndIndex != expectedEnd)
        {
            throw new InvalidDataException("The indexed batch range is not the next batch after the current checkpoint. ");
        }

        // The path is RuntimeDirectory/indexed-workbook-batches/<AttemptId as 32 hex
        // digits>/<start>-<end>, with both bounds zero-padded to 8 digits, e.g. 00000005-00000008.
        // If that directory already exists, the range was already prepared in this attempt, so
        // preparing it again needs a new AttemptId or removal of that directory.
        var batchDirectory = Path.Combine(
            session.Context.RuntimeDirectory,
            "indexed-workbook-batches",
            session.Context.AttemptId.ToString("N"),
            $"{range.StartIndex:D8}-{range.EndIndex:D8}");
        if (Directory.Exists(batchDirectory))
        {
            throw new InvalidDataException("A duplicate indexed batch directory was found in the current attempt. ");
        }

        Directory.CreateDirectory(batchDirectory);
        var temporaryWorkbookPath = Path.Combine(batchDirectory, Path.GetFileName(session.OriginalWorkbookPath));
        // The copy does not overwrite. It is then re-hashed against the hash taken in Open, so a
        // workbook that changed after Open is detected before any macro runs on it.
        File.Copy(session.OriginalWorkbookPath, temporaryWorkbookPath);
        if (!HashFile(temporaryWorkbookPath).Equals(session.WorkbookSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The source file changed while the macro workbook was being copied; the resume was stopped. ");
        }

        // The two overrides carry the batch bounds into the configured StartCell and EndCell of
        // the configured worksheet.
        IReadOnlyList<RuntimeWorkbookCellOverride> overrides =
        [
            new RuntimeWorkbookCellOverride
            {
                WorksheetName = definition.WorksheetName,
                CellAddress = definition.StartCell,
                Value = range.StartIndex
            },
            new RuntimeWorkbookCellOverride
            {
                WorksheetName = definition.WorksheetName,
                CellAddress = definition.EndCell,
                Value = range.EndIndex
            }
        ];
        // A record copy: only the workbook path and the overrides differ from the session context,
        // so output settings and ids are shared by every batch.
        var context = session.Context with
        {
            WorkbookPath = temporaryWorkbookPath,
            WorkbookCellOverrides = overrides
        };
        AtomicJsonFile.Write(Path.Combine(batchDirectory, "batch-context.json"), context);
        return new IndexedWorkbookBatchWorkItem
        {
            Range = range,
            Context = context,
            BatchDirectory = batchDirectory,
            TemporaryWorkbookPath = temporaryWorkbookPath
        };
    }

    /// <summary>
    /// Takes top-level files in the batch directory that match the output patterns, leaving out the
    /// workbook copy itself. Their number must equal the range's Count times
    /// ExpectedOutputsPerIndex, otherwise nothing is copied and the checkpoint stays put.
    /// </summary>
    public static IndexedWorkbookBatchSession PromoteAndCommit(
        IndexedWorkbookBatchSession session,
        IndexedWorkbookBatchWorkItem workItem)
    {
        if (workItem.Range.StartIndex != session.NextIndex)
        {
            throw new InvalidDataException("An indexed batch other than the current checkpoint cannot be committed. ");
        }

        var definition = session.Context.IndexedWorkbookBatch;
        var patterns = BatchInputRules.ParsePatterns(definition.OutputFilePatterns);
        var resultFiles = Directory.EnumerateFiles(workItem.BatchDirectory, "*", SearchOption.TopDirectoryOnly)
            .Where(path => !Path.GetFullPath(path).Equals(
                Path.GetFullPath(workItem.TemporaryWorkbookPath),
                StringComparison.OrdinalIgnoreCase))
            .Where(path => MatchesAny(Path.GetFileName(path), patterns))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var expectedCount = checked(workItem.Range.Count * definition.ExpectedOutputsPerIndex);
        if (resultFiles.Length != expectedCount)
        {
            throw new InvalidDataException(
                $"Indexes {workItem.Range.StartIndex}-{workItem.Range.EndIndex} " +
                $"were expected to produce {expectedCount} files but produced {resultFiles.Length}; " +
                "the checkpoint was not advanced. ");
        }

        // Merges the names already in staging with the new names, ignoring case. The set must hold
        // exactly the outputs for FirstIndex through EndIndex, e.g. FirstIndex 1, EndIndex 8, 2
        // per index gives 16. A new file that reuses an earlier name shrinks the set, and leftover
        // extra files enlarge it; either way this throws before anything is overwritten. A batch
        // that is rerun after a crash between copying and checkpointing still passes if it
        // produces the same names.
        var existingNames = EnumerateMatchingFiles(session.StagingOutputPath, patterns)
            .Select(Path.GetFileName)
            .Concat(resultFiles.Select(Path.GetFileName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var plannedIndexCount = workItem.Range.EndIndex - definition.FirstIndex + 1;
        var expectedOutputCount = checked(plannedIndexCount * definition.ExpectedOutputsPerIndex);
        if (existingNames.Count != expectedOutputCount)
        {
            throw new InvalidDataException(
                "The batch output has duplicate, missing, or extra files; the checkpoint was not advanced to avoid an incorrect overwrite. ");
        }

        foreach (var source in resultFiles)
        {
            var destination = Path.Combine(session.StagingOutputPath, Path.GetFileName(source));
            // Each output is copied under a temporary name containing the TaskRunId and then moved
            // over the destination, so the destination name is only replaced once the copy has
            // finished.
            var temporaryDestination = destination + $".elnora-batch-{session.Context.TaskRunId:N}.tmp";
            File.Copy(source, temporaryDestination, overwrite: true);
            File.Move(temporaryDestination, destination, overwrite: true);
        }

        // The checkpoint is written only after every output is in staging. CompletedOutputCount
        // records the cumulative total that ValidateCheckpoint recomputes later.
        var next = workItem.Range.EndIndex + 1;
        AtomicJsonFile.Write(session.CheckpointPath, new IndexedWorkbookBatchCheckpoint
        {
            TaskRunId = session.Context.TaskRunId,
            WorkbookSha256 = session.WorkbookSha256,
            ConfigurationSha256 = session.ConfigurationSha256,
            NextIndex = next,
            LastCompletedStartIndex = workItem.Range.StartIndex,
            LastCompletedEndIndex = workItem.Range.EndIndex,
            CompletedOutputCount = expectedOutputCount
        });
        // The caller must keep this returned session, because the next Prepare and commit compare
        // against its NextIndex.
        return session with { NextIndex = next };
    }

    /// <summary>
    /// Requires a completed session. It copies every pattern-matching file from staging into the
    /// final output, using the same temp-then-move step. It then checks that the final folder holds
    /// exactly (LastIndex - FirstIndex + 1) × ExpectedOutputsPerIndex matching files, and files
    /// that were already there count toward that total.
    /// </summary>
    public static RuntimeContext MaterializeCommittedOutputs(IndexedWorkbookBatchSession session)
    {
        if (!session.IsComplete)
        {
            throw new InvalidDataException("Indexed batch outputs cannot be materialized before completion.");
        }

        if (string.IsNullOrWhiteSpace(session.Context.OutputPath))
        {
            throw new InvalidDataException("Indexed batch output path is missing.");
        }

        var finalOutput = Path.GetFullPath(session.Context.OutputPath);
        var staging = Path.GetFullPath(session.StagingOutputPath);
        if (finalOutput.Equals(staging, StringComparison.OrdinalIgnoreCase))
        {
            return session.Context;
        }

        Directory.CreateDirectory(finalOutput);
        var patterns = BatchInputRules.ParsePatterns(session.Context.IndexedWorkbookBatch.OutputFilePatterns);
        foreach (var source in EnumerateMatchingFiles(staging, patterns))
        {
            var destination = Path.Combine(finalOutput, Path.GetFileName(source));
            var temporaryDestination = destination +
                $".elnora-batch-materialize-{session.Context.AttemptId:N}.tmp";
            File.Copy(source, temporaryDestination, overwrite: true);
            File.Move(temporaryDestination, destination, overwrite: true);
        }

        var expectedOutputCount = checked(
            (session.Context.IndexedWorkbookBatch.LastIndex - session.Context.IndexedWorkbookBatch.FirstIndex + 1) *
            session.Context.IndexedWorkbookBatch.ExpectedOutputsPerIndex);
        if (EnumerateMatchingFiles(finalOutput, patterns).Count() != expectedOutputCount)
        {
            throw new InvalidDataException("Materialized indexed batch output count is invalid.");
        }

        return session.Context;
    }

    /// <summary>
    /// Deletes one batch directory, including its workbook copy and raw outputs. It returns false
    /// instead of throwing on IO or access errors.
    /// </summary>
    public static bool TryCleanupCommittedBatch(IndexedWorkbookBatchSession session, IndexedWorkbookBatchWorkItem workItem) =>
        TryDeleteRuntimeChild(session.Context.RuntimeDirectory, workItem.BatchDirectory);

    /// <summary>
    /// Deletes the whole batches root, which covers every attempt, not just the current one.
    /// </summary>
    public static bool TryCleanupAfterSuccess(IndexedWorkbookBatchSession session) =>
        TryDeleteRuntimeChild(
            session.Context.RuntimeDirectory,
            Path.Combine(session.Context.RuntimeDirectory, "indexed-workbook-batches"));

    /// <summary>
    /// Rejects a checkpoint unless its schema version is 1, its TaskRunId and both hashes match,
    /// and NextIndex lies between FirstIndex and LastIndex + 1. Its CompletedOutputCount must also
    /// equal (NextIndex - FirstIndex) × ExpectedOutputsPerIndex, e.g. FirstIndex 1, NextIndex 9, 2
    /// per index gives 16.
    /// </summary>
    private static void ValidateCheckpoint(
        IndexedWorkbookBatchCheckpoint checkpoint,
        RuntimeContext context,
        string workbookSha256,
        string configurationSha256)
    {
        var definition = context.IndexedWorkbookBatch;
        if (checkpoint.SchemaVersion != 1 ||
            checkpoint.TaskRunId != context.TaskRunId ||
            !checkpoint.WorkbookSha256.Equals(workbookSha256, StringComparison.OrdinalIgnoreCase) ||
            !checkpoint.ConfigurationSha256.Equals(configurationSha256, StringComparison.OrdinalIgnoreCase) ||
            checkpoint.NextIndex < definition.FirstIndex ||
            checkpoint.NextIndex > definition.LastIndex + 1)
        {
            throw new InvalidDataException(
                "The indexed batch checkpoint does not match the current task or workbook; the automatic resume was rejected. ");
        }

        var expectedCount = checked((checkpoint.NextIndex - definition.FirstIndex) * definition.ExpectedOutputsPerIndex);
        if (checkpoint.CompletedOutputCount != expectedCount)
        {
            throw new InvalidDataException("The output count in the indexed batch checkpoint is invalid. ");
        }
    }

    private static IEnumerable<string> EnumerateMatchingFiles(string directory, IReadOnlyList<string> patterns) =>
        Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
            .Where(path => MatchesAny(Path.GetFileName(path), patterns));

    /// <summary>
    /// Uses the simple wildcard syntax (* and ?) and ignores case. An empty pattern list matches no
    /// file.
    /// </summary>
    private static bool MatchesAny(string fileName, IReadOnlyList<string> patterns) =>
        patterns.Any(pattern => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(
            pattern,
            fileName,
            ignoreCase: true));

    /// <summary>
    /// Returns uppercase hex; every comparison against stored hashes ignores case anyway.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Only these five settings go into the hash, so changes to paths or ids do not invalidate a
    /// checkpoint. TaskRunId is checked separately in ValidateCheckpoint.
    /// </summary>
    private static string HashConfiguration(RuntimeContext context)
    {
        var materialized = ElnoRaJson.SerializeCompact(new
        {
            context.Engine,
            context.MacroEntry,
            context.MacroInvocationMode,
            context.InputIterationMode,
            context.IndexedWorkbookBatch
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(materialized)));
    }

    /// <summary>
    /// Deletes only a path strictly inside the runtime directory. Appending the separator stops a
    /// sibling such as C:\run2 from matching root C:\run, and it also rejects the root itself. A
    /// target that does not exist still counts as success. IO and access errors return false, while
    /// other exceptions propagate.
    /// </summary>
    private static bool TryDeleteRuntimeChild(string runtimeDirectory, string candidate)
    {
        try
        {
            var root = Path.GetFullPath(runtimeDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var target = Path.GetFullPath(candidate)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (Directory.Exists(target))
            {
                Directory.Delete(target, recursive: true);
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
