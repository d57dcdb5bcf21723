/*
 * Five command states with explicit values; Scheduled is zero, the default.
 */
namespace ElnoRa.Core;

public enum DrareriaRecoveryCommandState
{
    Scheduled = 0,
    Claimed = 1,
    Launched = 2,
    Completed = 3,
    Denied = 4
}
