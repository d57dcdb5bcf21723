/*
 * Retry settings for an action; unset members stay false or zero-valued.
 */
namespace ElnoRa.Core;

public sealed record PluginRetrySafety
{
    public PluginOperationType OperationType { get; init; }

    public bool SafeToRetry { get; init; }

    public bool SupportsIdempotencyKey { get; init; }
}
