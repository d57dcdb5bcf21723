/*
 * Invokes the worker's private static RunSimulation through reflection with a bare context and a
 * mode string. It then reads back the result.json and heartbeat.json written into the runtime
 * directory. A known mode returns 0 and an unknown one returns 1 with OF-CONFIG-001. Cancel still
 * returns 0 but marks the result cancelled.
 */
using System.Reflection;
using ElnoRa.Contracts;

namespace ElnoRa.Tests.TaskWorker;

/// <summary>The worker's elnora.simulate macro run (behind the ticket check), called directly.</summary>
public sealed class SimulationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("elnora-simulate-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Theory]
    [InlineData("success-output", 0, true, false, "SUCCESS", 1)]
    [InlineData("cancel", 0, false, true, "CANCELLED", 0)]
    [InlineData("no-such-mode", 1, false, false, "OF-CONFIG-001", 0)]
    public void SimulationWritesItsResult(string mode, int exitCode, bool succeeded, bool cancelled, string code, int files)
    {
        var context = new RuntimeContext
        {
            TaskRunId = Guid.NewGuid(),
            AttemptId = Guid.NewGuid(),
            RuntimeDirectory = _root,
            OutputPath = Path.Combine(_root, "output")
        };
        var run = typeof(ElnoRa.TaskWorker.Program).GetMethod("RunSimulation", BindingFlags.NonPublic | BindingFlags.Static)!;

        // The mode is passed directly, not through the elnora.simulate parameter; only
        // success-output is expected to list a result file.
        Assert.Equal(exitCode, run.Invoke(null, [context, mode]));

        var result = ElnoRaJson.Deserialize<ResultDocument>(File.ReadAllText(Path.Combine(_root, "result.json")));
        Assert.Equal((succeeded, cancelled, code), (result.Succeeded, result.Cancelled, result.Code));
        Assert.Equal(files, result.ResultFiles.Count);
        Assert.True(File.Exists(Path.Combine(_root, "heartbeat.json")));
    }
}
