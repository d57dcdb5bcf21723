namespace BrisaLia.Client.Application;

/// <summary>Opaque registry state captured by <see cref="IRegistryManager.Capture"/> and handed back to Restore.</summary>
public interface IRegistrySnapshot;
