using ElnoRa.Contracts;

namespace ElnoRa.Engines;

/// <summary>
/// One Office host that can check its installation and run a macro task in a dedicated, owned instance.
/// </summary>
public interface ISpreadsheetEngine
{
    /// <summary>
    /// Used in progress steps, messages and ownership records.
    /// </summary>
    string EngineName { get; }

    EngineCheckResult CheckEnvironment();

    /// <summary>
    /// ownershipCaptured receives the started instance, so its owner can be recorded before the
    /// task runs.
    /// </summary>
    EngineExecutionResult Execute(
        EngineExecutionRequest request,
        Action<AttemptOwnership> ownershipCaptured,
        Action<EngineProgress> progressReported,
        CancellationToken cancellationToken = default);
}
