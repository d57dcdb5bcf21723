/*
 * Five timeout states with explicit values; Pending is zero, the default.
 */
namespace ElnoRa.Core;

public enum DrareriaDynamicTimeoutState
{
    Pending = 0,
    Normal = 1,
    Suspect = 2,
    Quarantined = 3,
    Recovered = 4
}
