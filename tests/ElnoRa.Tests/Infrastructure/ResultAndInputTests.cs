/*
 * Covers reading a worker's result document, preparing it for commit, and expanding batch inputs.
 * StartAttempt queues a run, creates its attempt folder under the home's runtime paths, and
 * returns the run snapshot with an attempt record that points at that folder. The result tests
 * write result.json with AtomicJsonFile and pass it to ResultCommitService. The input tests build
 * a small file tree and call BatchInputResolver on it.
 */
using System.Security.Cryptography;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Tests.Infrastructure;

public sealed class ResultAndInputTests
{
    [Fact]
    public void Successful_result_is_read_and_prepared_for_commit_with_its_result_file()
    {
        using var home = new InfrastructureTestHome();
        var (snapshot, attempt) = StartAttempt(home);
        var output = Path.Combine(home.Root, "out", "report.xlsx");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        File.WriteAllBytes(output, [1, 2, 3, 4]);
        var resultPath = Path.Combine(attempt.RuntimeDirectory, "result.json");
        AtomicJsonFile.Write(resultPath, new ResultDocument
        {
            TaskRunId = snapshot.TaskRunId, AttemptId = attempt.Id, Succeeded = true, Code = "OK", ResultFiles = [output]
        });

        // ReadAndValidate checks the document against the snapshot and attempt, and its output
        // feeds PrepareSuccessfulCommit along with a digest taken from the same snapshot.
        var result = ResultCommitService.ReadAndValidate(snapshot, attempt, resultPath);
        var preparation = ResultCommitService.PrepareSuccessfulCommit(
            snapshot, attempt, result, environmentDigest: DrareriaEvidenceBinding.ImplementationDigest(snapshot));

        var artifact = Assert.Single(preparation.Artifacts);
        // The output file lies outside the attempt folder and is recorded as an external
        // reference. Its hash is the SHA-256 of the four bytes written, in the upper-case hex that
        // Convert.ToHexString produces.
        Assert.Equal(TaskArtifactStatus.ExternalReference, artifact.Status);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3, 4 })), artifact.Sha256);
        Assert.Equal("committed", preparation.Result.CommitStatus);
        Assert.Equal(snapshot.TaskRunId, preparation.Receipt.TaskRunId);
    }

    [Fact]
    public void Result_that_escapes_its_attempt_folder_is_refused()
    {
        using var home = new InfrastructureTestHome();
        var (snapshot, attempt) = StartAttempt(home);
        var outside = Path.Combine(home.Root, "result.json");
        var document = new ResultDocument { TaskRunId = snapshot.TaskRunId, AttemptId = attempt.Id, Succeeded = true, Code = "OK" };
        AtomicJsonFile.Write(outside, document);
        // The result file sits in the home root rather than in the attempt folder, so it is
        // refused.
        Assert.Throws<InvalidDataException>(() => ResultCommitService.ReadAndValidate(snapshot, attempt, outside));

        var inside = Path.Combine(attempt.RuntimeDirectory, "result.json");
        // The same document inside the attempt folder is still refused when its stdout log path
        // points outside that folder.
        AtomicJsonFile.Write(inside, document with { StdoutLogPath = Path.Combine(home.Root, "stdout.log") });
        Assert.Throws<InvalidDataException>(() => ResultCommitService.ReadAndValidate(snapshot, attempt, inside));
    }

    [Fact]
    public void Inputs_expand_by_pattern_and_recursion_and_a_linked_root_is_refused()
    {
        using var home = new InfrastructureTestHome();
        var root = Path.Combine(home.Root, "inputs");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        foreach (var name in new[] { "a.xlsx", "b.csv", "notes.txt", Path.Combine("sub", "c.xlsx") })
            File.WriteAllText(Path.Combine(root, name), "x");

        // With recursion off, only the two top-level matches come back, in the order shown, and
        // notes.txt matches neither pattern.
        Assert.Equal(["a.xlsx", "b.csv"], BatchInputResolver.Expand([root], "*.xlsx;*.csv", recurse: false).Select(Path.GetFileName));
        // Recursion adds sub/c.xlsx, which brings the count to 3.
        Assert.Equal(3, BatchInputResolver.Expand([root], "*.xlsx;*.csv", recurse: true).Count);
        // A pattern that climbs out of the root with .. is rejected.
        Assert.Throws<InvalidDataException>(() => BatchInputResolver.Expand([root], "../*.xlsx", recurse: false));

        var link = Path.Combine(home.Root, "linked-inputs");
        Directory.CreateSymbolicLink(link, root);
        Assert.Throws<IOException>(() => BatchInputResolver.Expand([link], "*.xlsx", recurse: false));
    }

    [Fact]
    public void Folder_selection_queue_takes_folders_only()
    {
        using var home = new InfrastructureTestHome();
        var folder = Directory.CreateDirectory(Path.Combine(home.Root, "queue")).FullName;
        var file = Path.Combine(folder, "a.xlsx");
        File.WriteAllText(file, "x");

        // The blank entry is dropped and only the folder is kept.
        Assert.Equal([folder], BatchInputResolver.ResolveFolderSelectionQueue([folder, " "]));
        // A file path and a path that does not exist both throw FolderQueueInputException.
        Assert.Throws<FolderQueueInputException>(() => BatchInputResolver.ResolveFolderSelectionQueue([file]));
        Assert.Throws<FolderQueueInputException>(() => BatchInputResolver.ResolveFolderSelectionQueue([Path.Combine(folder, "missing")]));
    }

    private static (TaskRunSnapshot Snapshot, TaskAttemptRecord Attempt) StartAttempt(InfrastructureTestHome home)
    {
        var task = InfrastructureTestHome.ExcelTask();
        home.Repository.SaveTask(task);
        var runId = home.Repository.QueueTask(task.Id);
        var attemptId = Guid.NewGuid();
        var runtime = Directory.CreateDirectory(home.Paths.RuntimeAttemptDirectory(runId, attemptId)).FullName;
        return (home.Repository.GetSnapshot(runId), new TaskAttemptRecord
        {
            Id = attemptId, FenceToken = Guid.NewGuid(), TaskRunId = runId, AttemptNumber = 1,
            RuntimeDirectory = runtime, StartedAtUtc = DateTimeOffset.UtcNow
        });
    }
}
