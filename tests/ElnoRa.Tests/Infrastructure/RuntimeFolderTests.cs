/*
 * Checks that RuntimeFolderService.Create lays out the attempt folder at the path ElnoRaPaths
 * gives for the run and attempt. The folder must hold a context.json carrying the run, the attempt
 * and the workbook with no external actions, a heartbeat.json for the run, and the live control
 * file.
 */
using ElnoRa.Contracts;
using ElnoRa.Infrastructure;

namespace ElnoRa.Tests.Infrastructure;

public sealed class RuntimeFolderTests
{
    [Fact]
    public void Attempt_folder_gets_context_heartbeat_and_live_control()
    {
        using var home = new InfrastructureTestHome();
        var task = InfrastructureTestHome.ExcelTask();
        home.Repository.SaveTask(task);
        var snapshot = home.Repository.GetSnapshot(home.Repository.QueueTask(task.Id));
        var attemptId = Guid.NewGuid();

        var context = new RuntimeFolderService(home.Paths).Create(snapshot, attemptId, 1);

        var directory = home.Paths.RuntimeAttemptDirectory(snapshot.TaskRunId, attemptId);
        Assert.Equal(directory, context.RuntimeDirectory);
        var written = AtomicJsonFile.Read<RuntimeContext>(Path.Combine(directory, "context.json"));
        Assert.Equal((snapshot.TaskRunId, attemptId, task.WorkbookPath), (written.TaskRunId, written.AttemptId, written.WorkbookPath));
        Assert.Empty(written.ExternalActions);
        Assert.Equal(snapshot.TaskRunId, AtomicJsonFile.Read<HeartbeatDocument>(Path.Combine(directory, "heartbeat.json")).TaskRunId);
        Assert.True(File.Exists(Path.Combine(directory, DrareriaLiveControl.FileName)));
    }
}
