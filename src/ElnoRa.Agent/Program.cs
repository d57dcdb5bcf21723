/*
 * Entry point for the agent process. It resolves the home directory and checks the running
 * binary's integrity. It then either probes engines once, runs a single recover-and-cycle pass, or
 * runs the agent service until Ctrl+C. A named mutex allows only one agent per Windows user at a
 * time. The license runtime, message monitor, stage-five plan provider and optional remote worker
 * coordinator factory are built here and handed to AgentService. Any exception inside the main try
 * block is logged under the security category and returns exit code 1.
 */
using System.Security.Principal;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Engines;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;
using ElnoRa.Licensing.Windows;

namespace ElnoRa.Agent;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var configuredHome = Option(args, "--home");
        // A --home option with a following value replaces the default root directory.
        var paths = new ElnoRaPaths(configuredHome
            ?? ElnoRaPaths.CreateDefault().Root);
        paths.EnsureCreated();
        try
        {
            ApplicationIntegrity.VerifyCurrentProcess("ElnoRa.Agent.exe");
            // The probe verb may appear anywhere in the arguments. It saves every engine
            // capability, prints the probes as JSON, and exits with 0 when at least one engine is
            // installed and 3 otherwise.
            if (args.Any(item => item.Equals("probe", StringComparison.OrdinalIgnoreCase)))
            {
                using var repository = new ElnoRaRepository(paths);
                repository.Initialize();
                var probes = EngineFactory.ProbeAll();
                foreach (var item in probes)
                {
                    repository.SaveEngineCapability(item);
                }
                Console.WriteLine(ElnoRaJson.Serialize(probes));
                return probes.Any(item => item.Installed) ? 0 : 3;
            }
            var worker = Option(args, "--worker") ?? Path.Combine(AppContext.BaseDirectory, "ElnoRa.TaskWorker.exe");
            // The mutex name is scoped by the current user's SID, with dashes turned into
            // underscores. It falls back to CurrentUser when no SID is available.
            var userSegment = WindowsIdentity.GetCurrent().User?.Value?.Replace("-", "_", StringComparison.Ordinal) ?? "CurrentUser";
            using var singleAgent = new Mutex(true, "Local\\ElnoRa.Agent." + userSegment, out var createdNew);
            // A second instance for the same user exits with 0 instead of running a duplicate
            // agent.
            if (!createdNew)
            {
                return 0;
            }
            using var license = LicenseRuntimeFactory.Create(paths.Root);
            var serviceMessageMonitor = new ServiceCenterMessageMonitor(
                paths,
                new WindowsServiceCenterMessageNotifier(),
                null);
            var drareriaStagePlanProvider = new LocalDrareriaStageFivePlanProvider(
                paths.DrareriaStageFiveMaterialsDirectory,
                new WindowsMachineDrareriaStageFiveTrustedKeyResolver());
            var remoteWorkerConfiguration = RemoteWorkerRuntimeConfiguration.Load(
                AppContext.BaseDirectory);
            // When remote workers are disabled the factory is null. Otherwise each call builds a
            // coordinator over the given repository and the shared license runtime.
            Func<ElnoRaRepository, IRemoteWorkerCoordinator>? remoteWorkerFactory =
                remoteWorkerConfiguration.Enabled
                    ? repository => RemoteWorkerCoordinator.Create(
                        remoteWorkerConfiguration,
                        repository,
                        license)
                    : null;
            await using var service = new AgentService(
                paths,
                worker,
                license,
                serviceMessageMonitor,
                drareriaStagePlanProvider,
                remoteWorkerFactory);
            // --once performs recovery followed by one cycle, then exits with 0 without installing
            // the Ctrl+C handler.
            if (args.Any(item => item.Equals("--once", StringComparison.OrdinalIgnoreCase)))
            {
                await service.RecoverAsync().ConfigureAwait(false);
                await service.RunOneCycleAsync().ConfigureAwait(false);
                return 0;
            }
            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, eventArgs) =>
            {
                // Setting Cancel keeps the process alive after Ctrl+C, so RunAsync sees the
                // cancelled token and the service still gets disposed.
                eventArgs.Cancel = true;
                stop.Cancel();
            };
            try
            {
                // Cancellation triggered by Ctrl+C is treated as a normal stop, and the method
                // falls through to return 0.
                await service.RunAsync(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            return 0;
        }
        catch (Exception exception)
        {
            // Integrity failures and all other startup errors are logged under distinct event
            // codes. The console copy of the exception is passed through the redactor first.
            var eventCode = exception is ApplicationIntegrityException
                ? "BINARY_INTEGRITY_FAILED"
                : "AGENT_START_FAILED";
            new StructuredFileLogger(paths, "security").Write(
                EventLevel.Error,
                eventCode,
                exception.Message);
            Console.Error.WriteLine(SecretRedactor.Redact(exception.ToString()));
            return 1;
        }
    }

    private static string? Option(IReadOnlyList<string> args, string name)
    {
        // The loop stops before the last argument, so a flag with no following value yields null.
        // The first occurrence wins, and matching ignores case.
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }
        return null;
    }
}
