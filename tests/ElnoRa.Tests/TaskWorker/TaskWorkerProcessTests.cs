/*
 * Launches the built ElnoRa.TaskWorker.dll as a child process through the dotnet host. With no
 * arguments it must print usage to stderr and exit 2. Given a context file and a pipe the test
 * serves, the worker writes READY and the test replies with a credential envelope carrying no
 * ticket. The worker refuses it, exits 1 and writes result.json and worker.log into the context's
 * runtime directory.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Tests.TaskWorker;

/// <summary>The built worker started as the Agent starts it: --context PATH --pipe NAME.</summary>
public sealed class TaskWorkerProcessTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("elnora-worker-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static Process Start(params string[] args)
    {
        var worker = Path.Combine(AppContext.BaseDirectory, "ElnoRa.TaskWorker.dll");
        // DOTNET_HOST_PATH, when set, names the dotnet executable to use; otherwise the one on
        // PATH runs. Only stderr is redirected because no test reads stdout.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(worker);
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        return Process.Start(start)!;
    }

    [Fact]
    public async Task WithoutArgumentsPrintsUsageAndExits2()
    {
        using var worker = Start();
        var error = await worker.StandardError.ReadToEndAsync();
        await worker.WaitForExitAsync();

        Assert.Equal(2, worker.ExitCode);
        Assert.Contains("Usage: ElnoRa.TaskWorker --context PATH --pipe NAME", error);
    }

    [Theory]
    [InlineData(true, "trust state is unavailable")]
    [InlineData(false, "context digest does not match")]
    public async Task TicketIsRefusedWithAWrittenResult(bool envelopeMatchesContext, string reason)
    {
        var context = new RuntimeContext
        {
            TaskRunId = Guid.NewGuid(),
            AttemptId = Guid.NewGuid(),
            AttemptNumber = 1,
            TaskName = "simulated macro",
            Engine = SpreadsheetEngineKind.Excel,
            MacroRuntime = MacroRuntimeType.Vba,
            Parameters = new Dictionary<string, JsonElement>
            {
                ["elnora.simulate"] = JsonSerializer.SerializeToElement("success")
            },
            RuntimeDirectory = _root,
            LicensingDirectory = Path.Combine(_root, "Licensing")
        };
        var contextPath = Path.Combine(_root, "context.json");
        File.WriteAllText(contextPath, ElnoRaJson.Serialize(context), new UTF8Encoding(false));
        // The digest covers the exact bytes on disk, UTF-8 without BOM, and is sent lowercase, so
        // the matching case passes the digest check and fails on trust state instead.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(contextPath)));
        var pipe = "elnora-test-" + Guid.NewGuid().ToString("N");
        // A single instance limited to the current user; the worker connects as the client using
        // the name passed through --pipe.
        await using var server = new NamedPipeServerStream(
            pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using var worker = Start("--context", contextPath, "--pipe", pipe);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await server.WaitForConnectionAsync(timeout.Token);
        using var reader = new StreamReader(server, leaveOpen: true);
        await using var writer = new StreamWriter(server, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        // The worker speaks first, and the envelope is sent only after READY, as one compact JSON
        // line.
        Assert.Equal("READY", await reader.ReadLineAsync(timeout.Token));
        await writer.WriteLineAsync(ElnoRaJson.SerializeCompact(new WorkerCredentialEnvelope
        {
            ProtocolVersion = 2,
            ContextSha256 = envelopeMatchesContext ? hash.ToLowerInvariant() : new string('0', 64)
        }));
        // The 60-second token bounds the connect, read and exit waits, so a hung worker fails the
        // test instead of blocking it.
        await worker.WaitForExitAsync(timeout.Token);

        Assert.Equal(1, worker.ExitCode);
        var result = ElnoRaJson.Deserialize<ResultDocument>(File.ReadAllText(Path.Combine(_root, "result.json")));
        Assert.Equal(context.TaskRunId, result.TaskRunId);
        Assert.False(result.Succeeded);
        // Both cases share OF-LIC-EXEC-001; only the message tells the reasons apart, and the log
        // carries the EXECUTION_TICKET_REJECTED tag.
        Assert.Equal("OF-LIC-EXEC-001", result.Code);
        Assert.Contains(reason, result.Message);
        Assert.Contains("[EXECUTION_TICKET_REJECTED]", File.ReadAllText(Path.Combine(_root, "worker.log")));
    }
}
