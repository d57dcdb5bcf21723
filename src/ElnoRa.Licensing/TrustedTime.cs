/*
 * Computes the effective current time from stored state, the system clock and elapsed monotonic
 * time, flags a clock rollback and returns the next state to store.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Licensing;

public static class TrustedTime
{
    public static TrustedTimeResult Evaluate(
        TrustedTimeState state,
        TrustedTimeObservation observation)
    {
        var monotonicUtc = state.LastServerUtc + observation.SessionMonotonicElapsed;
        // Effective time never drops below the stored maximum. With a maximum of 12:00 and a
        // 5-minute tolerance, a system clock reading 11:50 flags rollback. The checked increment
        // throws on overflow.
        var effective = new[] { state.MaximumTrustedUtc, observation.SystemUtc, monotonicUtc }.Max();
        var rollback = observation.SystemUtc < state.MaximumTrustedUtc - observation.RollbackTolerance;
        return new TrustedTimeResult
        {
            EffectiveNowUtc = effective,
            ClockRollbackDetected = rollback,
            NextState = state with { MaximumTrustedUtc = effective, StateSequence = checked(state.StateSequence + 1) }
        };
    }
}
