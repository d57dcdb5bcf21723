/*
 * Immutable circuit-breaker state: DrareriaControlLedger.Seal normalizes it and fills ContentHash,
 * and its transitions return sealed copies made with with-expressions.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record DrareriaCircuitRecord
{
    public int SchemaVersion { get; init; } = 1;
    public string CircuitKey { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public long Revision { get; init; } = 1;
    public DrareriaCircuitState State { get; init; }
    public int ConsecutiveFailures { get; init; }
    /// <summary>
    /// With the default of 1, the first recorded failure opens the circuit.
    /// </summary>
    public int FailureThreshold { get; init; } = 1;
    public DateTimeOffset? LastFailureAtUtc { get; init; }
    public DateTimeOffset? OpenedAtUtc { get; init; }
    public DateTimeOffset? ResetAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
}
