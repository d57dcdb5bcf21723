using ElnoRa.Core;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

/// <summary>The remote-worker loop the Agent drives when remote-worker-runtime.json enables it.</summary>
public interface IRemoteWorkerCoordinator : IAsyncDisposable
{
    RemoteWorkerCoordinatorStatus CurrentStatus { get; }

    Task RunCycleAsync(RemoteWorkerAgentState state, CancellationToken cancellationToken);
}

/// <summary>The device identity and license decision a remote worker proves to its controller.</summary>
public interface IRemoteWorkerDeviceAuthority
{
    LicensePolicyDecision GetCurrentDecision();

    RemoteWorkerDeviceSnapshot GetSnapshot();

    byte[] Sign(ReadOnlySpan<byte> signingInput);
}

/// <summary>The controller protocol used by <see cref="RemoteWorkerCoordinator"/>.</summary>
public interface IRemoteWorkerControlClient : IDisposable
{
    Task<RemoteWorkerRegistrationResult> RegisterAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string productVersion,
        IReadOnlyList<RemoteWorkerTaskCatalogItem> taskCatalog,
        IReadOnlyList<RemoteTaskRegistrationV1> remoteTaskRegistrations,
        CancellationToken cancellationToken);

    Task<RemoteWorkerHeartbeatResult> HeartbeatAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string workerSessionId,
        string agentStatus,
        int activeWorkers,
        bool schedulerPaused,
        CancellationToken cancellationToken);

    Task<RemoteWorkerPullResult> PullCommandsAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string workerSessionId,
        int maximumCommands,
        CancellationToken cancellationToken);

    Task AcknowledgeAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string workerSessionId,
        RemoteWorkerCommandAcknowledgement acknowledgement,
        CancellationToken cancellationToken);

    Task<RemoteWorkerResultSubmissionReceipt> SubmitResultAsync(
        RemoteWorkerDeviceSnapshot device,
        string controllerId,
        string workerSessionId,
        SignedResultSubmissionV1 submission,
        CancellationToken cancellationToken);
}
