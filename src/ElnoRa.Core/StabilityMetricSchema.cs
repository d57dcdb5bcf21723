namespace ElnoRa.Core;

/// <summary>
/// A const is copied into referencing assemblies at compile time, so changing it means rebuilding
/// them.
/// </summary>
public static class StabilityMetricSchema
{
    public const int Version = 1;
}
