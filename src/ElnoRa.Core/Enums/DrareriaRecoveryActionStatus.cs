/*
 * Six action statuses with explicit values; Planned is zero, the default.
 */
namespace ElnoRa.Core;

public enum DrareriaRecoveryActionStatus
{
    Planned = 0,
    Succeeded = 1,
    Failed = 2,
    Denied = 3,
    Completed = 4,
    Terminal = 5
}
