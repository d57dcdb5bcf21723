/*
 * Immutable records for trusted-time tracking: a stored state of the highest trusted, last server
 * and last validation times with a sequence number; an observation of system clock and session
 * monotonic elapsed time; and a result pairing an effective time and rollback flag with the next
 * state.
 */
namespace ElnoRa.Licensing;

/// <summary>
/// Last trusted time observations.
/// </summary>
public sealed record TrustedTimeState
{
    public required DateTimeOffset MaximumTrustedUtc { get; init; }

    public required DateTimeOffset LastServerUtc { get; init; }

    public required DateTimeOffset LastSuccessfulValidationUtc { get; init; }

    public required long StateSequence { get; init; }
}

public sealed record TrustedTimeObservation
{
    public required DateTimeOffset SystemUtc { get; init; }

    public required TimeSpan SessionMonotonicElapsed { get; init; }

    /// <summary>
    /// Unless set in the initializer, five minutes of backward clock movement is tolerated.
    /// </summary>
    public TimeSpan RollbackTolerance { get; init; } = TimeSpan.FromMinutes(5);
}

public sealed record TrustedTimeResult
{
    public required DateTimeOffset EffectiveNowUtc { get; init; }

    public required bool ClockRollbackDetected { get; init; }

    public required TrustedTimeState NextState { get; init; }
}
