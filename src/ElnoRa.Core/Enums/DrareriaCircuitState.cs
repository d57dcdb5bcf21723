/*
 * Two circuit states with explicit values; Closed is zero, the default.
 */
namespace ElnoRa.Core;

public enum DrareriaCircuitState
{
    Closed = 0,
    Open = 1
}
