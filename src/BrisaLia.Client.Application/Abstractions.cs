/*
 * Declares the contracts the application layer calls for host and dependency probing, registry
 * registration, license and update status, update catalog download and operation logging.
 */
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Application;

public interface IHostEnvironmentProbe
{
    HostEnvironment Inspect();
}

public interface IDependencyProbe
{
    IReadOnlyList<DependencyStatus> Inspect(IReadOnlyList<DependencySpec> dependencies);
}

public interface IRegistryManager
{
    string FindConflict(RegistrationRequest request);
    /// <summary>
    /// Restore takes the snapshot this returns, so a capture has to be taken before any registry
    /// change that may later need restoring.
    /// </summary>
    IRegistrySnapshot Capture(ProductManifest manifest);
    void Register(RegistrationRequest request);
    void Restore(ProductManifest manifest, IRegistrySnapshot snapshot);
    RegistrationStatus Inspect(ProductManifest manifest, string expectedX86Dll, string expectedX64Dll);
    void UnregisterOwned(RegistrationRequest request);
}

public interface ILicenseService
{
    string GetStatus(ProductManifest manifest);
}

public interface IUpdateService
{
    string GetStatus(ProductManifest manifest);
    /// <summary>
    /// Write takes the same kind of correlation identifier, so one value can tag both an update
    /// check and its log entries.
    /// </summary>
    OperationResult CheckForUpdates(ProductManifest manifest, string correlationId);
}

public interface IUpdateCatalogTransport
{
    string Download(Uri uri);
}

public interface IOperationLogger
{
    string LogDirectory { get; }
    void Write(string correlationId, string level, string message);
    void Prune();
}
