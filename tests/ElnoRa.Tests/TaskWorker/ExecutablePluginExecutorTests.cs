/*
 * Runs ExecutablePluginExecutor.ExecuteAsync on a generated shell script, with a manifest
 * declaring text, flag-style boolean and password parameters. Context writes the script under a
 * temp plugin folder and points the context at a sibling runtime folder. Run supplies the apiKey
 * secret and collects started process identities and progress items into optional lists. The
 * script checks its own inputs and exits with a distinct code for each, so a nonzero exit code
 * shows which input was wrong.
 */
using System.Reflection;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.TaskWorker;

namespace ElnoRa.Tests.TaskWorker;

/// <summary>The plugin run behind the ticket check, called directly (a shell script stands as the plugin).</summary>
public sealed class ExecutablePluginExecutorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("elnora-plugin-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private RuntimeContext Context(string body, string secretTransport = "none", int timeoutSeconds = 60)
    {
        var install = Directory.CreateDirectory(Path.Combine(_root, "plugin")).FullName;
        var runtime = Directory.CreateDirectory(Path.Combine(_root, "runtime")).FullName;
        var script = Path.Combine(install, "plugin.sh");
        // Reading stdin first keeps the process alive until the executor has taken its identity.
        File.WriteAllText(script, "#!/bin/sh\nread -r secrets\n" + body.Replace("RUNTIME", runtime) + "\n");
        // Owner read, write and execute let the executor launch the script directly;
        // File.SetUnixFileMode is supported only on Unix-like systems.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new RuntimeContext
        {
            TaskRunId = Guid.NewGuid(),
            AttemptId = Guid.NewGuid(),
            IdempotencyKey = "of-test",
            RuntimeDirectory = runtime,
            PluginParameters = new Dictionary<string, JsonElement>
            {
                ["mode"] = JsonSerializer.SerializeToElement("fast"),
                ["verbose"] = JsonSerializer.SerializeToElement(true)
            },
            Plugin = new PluginExecutionSnapshot
            {
                Id = "acme.pdf",
                Version = "1.0.0",
                InstallPath = install,
                Manifest = new PluginManifest
                {
                    Id = "acme.pdf",
                    EntryPoint = "plugin.sh",
                    SecretTransport = secretTransport,
                    TimeoutSeconds = timeoutSeconds,
                    Parameters =
                    [
                        new PluginParameterDefinition { Key = "mode", Type = PluginParameterType.Text, ArgumentName = "--mode" },
                        new PluginParameterDefinition
                        {
                            Key = "verbose", Type = PluginParameterType.Boolean,
                            BooleanStyle = PluginBooleanStyle.Flag, ArgumentName = "--verbose"
                        },
                        new PluginParameterDefinition { Key = "apiKey", Type = PluginParameterType.Password, ArgumentName = "--api-key" }
                    ]
                }
            }
        };
    }

    /// <summary>
    /// Only apiKey is given as a secret, and the last callback ignores its three arguments.
    /// </summary>
    private static Task<ExecutablePluginResult> Run(
        RuntimeContext context, List<ExecutablePluginProgress>? progress = null, List<ProcessIdentity>? started = null) =>
        ExecutablePluginExecutor.ExecuteAsync(
            context,
            new Dictionary<string, string> { ["apiKey"] = "k1" },
            identity => started?.Add(identity),
            item => progress?.Add(item),
            (_, _, _) => { },
            CancellationToken.None);

    [Fact]
    public async Task PluginGetsItsCommandLineAndSecretAndReportsProgress()
    {
        // Text parameters pass name and value, and the flag-style boolean passes only its name
        // when true, giving "--mode fast --verbose". The password apiKey stays off the command
        // line, and with stdin transport the first line read is {"apiKey":"k1"}.
        var context = Context("""
            [ "$*" = "--mode fast --verbose" ] || exit 3
            [ "$secrets" = '{"apiKey":"k1"}' ] || exit 4
            [ "$ELNORA_IDEMPOTENCY_KEY" = "of-test" ] || exit 5
            echo plain text is kept
            echo '{"type":"progress","percent":50,"message":"half","processedCount":1,"totalCount":2}'
            echo out > "$ELNORA_ARTIFACT_STAGING_DIRECTORY/out.txt"
            """, secretTransport: "stdin");
        var progress = new List<ExecutablePluginProgress>();
        var started = new List<ProcessIdentity>();

        var result = await Run(context, progress, started);

        Assert.True(result.Succeeded, result.Message);
        // A success reports one processed and none failed; the failure cases below report the
        // reverse.
        Assert.Equal(("SUCCESS", 0, 1, 0), (result.Code, result.ExitCode, result.ProcessedCount, result.FailedCount));
        // The file written to the staging directory is found under artifact-staging in the runtime
        // directory, with artifact-staging.json beside it.
        Assert.True(File.Exists(Path.Combine(context.RuntimeDirectory, "artifact-staging", "out.txt")));
        Assert.True(File.Exists(Path.Combine(context.RuntimeDirectory, "artifact-staging.json")));
        // Only the JSON line becomes a progress item; the plain echo line goes to the stdout log
        // checked below.
        Assert.Equal((50d, "half", 1, 2), (progress[0].ProgressPercent, progress[0].Message, progress[0].ProcessedCount, progress[0].TotalCount));
        Assert.True(Assert.Single(started).ProcessId > 0);
        Assert.Contains("plain text is kept", File.ReadAllText(result.StdoutLogPath));
    }

    /// <summary>
    /// Exit 5 gives OF-PLUGIN-004, and sleeping past the 2-second timeout gives OF-PLUGIN-005.
    /// Writing cancel.request into the runtime folder gives OF-PLUGIN-006 with Cancelled set.
    /// </summary>
    [Theory]
    [InlineData("echo broken >&2; exit 5", false, "OF-PLUGIN-004")]
    [InlineData("sleep 30", false, "OF-PLUGIN-005")]
    [InlineData("touch RUNTIME/cancel.request; sleep 30", true, "OF-PLUGIN-006")]
    public async Task FailureTimeoutAndCancelEndThePlugin(string body, bool cancelled, string code)
    {
        var result = await Run(Context(body, timeoutSeconds: 2));

        Assert.False(result.Succeeded);
        Assert.Equal((cancelled, code), (result.Cancelled, result.Code));
        Assert.Equal(0, result.ProcessedCount);
        Assert.Equal(1, result.FailedCount);
    }

    [Fact]
    public async Task OversizedStdoutFailsTheAttemptWithItsCode()
    {
        // 70000 bytes of x with no newline exceed what the executor accepts from stdout, and this
        // surfaces as a thrown InvalidDataException rather than a failed result.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Run(Context("head -c 70000 /dev/zero | tr '\\0' x")));

        // ErrorCodeFor is private static on Program, so reflection reaches it to check that this
        // exception maps to ErrorCodes.PluginInvalid.
        var code = typeof(Program).GetMethod("ErrorCodeFor", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [error]);
        Assert.Equal(ErrorCodes.PluginInvalid, code);
    }
}
