/*
 * Works out a soft timeout and a watchdog state for one observation of a running job, together
 * with the reason codes behind that state. CalculateSoftTimeout checks the input and derives the
 * threshold. Evaluate and NextConsecutiveSuspiciousSamples both build on it, so invalid input
 * throws from either one. None of the methods keeps state: on each call the caller supplies the
 * previous state and the consecutive suspicious-sample count.
 */
namespace ElnoRa.Core;

public static class DrareriaDynamicTimeoutPolicy
{
    public const int PolicyVersion = 1;

    /// <summary>
    /// Uses HistoricalP95 when it is present, otherwise ColdStartFallback. The value is multiplied
    /// by SafetyFactor, rounded up to whole ticks and clamped into [ContractMinimum, UserMaximum].
    /// Example: a p95 of 10 s with factor 1.5 gives 15 s, and with a ContractMinimum of 20 s the
    /// result is 20 s.
    /// </summary>
    public static TimeSpan CalculateSoftTimeout(DrareriaDynamicTimeoutInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Validate(input);

        var baseline = input.HistoricalP95 ?? input.ColdStartFallback;
        var scaled = baseline.Ticks * input.SafetyFactor;
        // A product at or above long.MaxValue saturates instead of overflowing the cast, and Clamp
        // then brings it down to UserMaximum.
        var ticks = scaled >= long.MaxValue
            ? long.MaxValue
            : (long)decimal.Ceiling(scaled);

        return TimeSpan.FromTicks(Math.Clamp(
            ticks,
            input.ContractMinimum.Ticks,
            input.UserMaximum.Ticks));
    }

    /// <summary>
    /// Gives the next value for the caller's counter: one more while the time since meaningful
    /// progress is at or past the soft timeout, and 0 as soon as it falls below. Example: 2 becomes
    /// 3 while timed out. The checked addition throws at int.MaxValue instead of wrapping.
    /// </summary>
    public static int NextConsecutiveSuspiciousSamples(
        DrareriaDynamicTimeoutInput input,
        int currentSamples)
    {
        if (currentSamples < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(currentSamples));
        }

        var soft = CalculateSoftTimeout(input);
        return input.ElapsedSinceMeaningfulProgress >= soft
            ? checked(currentSamples + 1)
            : 0;
    }

    /// <summary>
    /// The checks run in a fixed priority, and the first one that applies returns: progress (unless
    /// already quarantined), then sticky quarantine, then quarantine triggers, then suspicion.
    /// </summary>
    public static DrareriaDynamicTimeoutDecision Evaluate(DrareriaDynamicTimeoutInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var soft = CalculateSoftTimeout(input);
        var coldStart = input.HistoricalP95 is null;
        var timedOut = input.ElapsedSinceMeaningfulProgress >= soft;
        var heartbeatFresh = input.HeartbeatAge <= input.HeartbeatFreshnessLimit;
        var meaningfulProgress = input.StepChanged
            || input.ProgressAdvanced
            || input.FileActivityObserved
            || input.ResourceActivityObserved;
        // Both checks must hold. Without them no trigger can reach Quarantined, and the run can at
        // most become Suspect.
        var ownershipGate = input.ProcessOwnershipVerified && input.DedicatedInstance;
        // These three codes are always present, in this order, ahead of any state-specific codes.
        var reasons = new List<string>
        {
            coldStart ? "timeout.cold-start-fallback" : "timeout.historical-p95",
            timedOut ? "timeout.soft-threshold-exceeded" : "timeout.within-soft-threshold",
            heartbeatFresh ? "signal.heartbeat-fresh" : "signal.heartbeat-stale"
        };

        // Progress moves Suspect to Recovered and any other non-quarantined state to Normal. This
        // holds even when the soft timeout or a hard trigger also applies.
        if (meaningfulProgress && input.PreviousState != DrareriaDynamicTimeoutState.Quarantined)
        {
            reasons.Add("signal.meaningful-progress");
            var recoveredState = input.PreviousState == DrareriaDynamicTimeoutState.Suspect
                ? DrareriaDynamicTimeoutState.Recovered
                : DrareriaDynamicTimeoutState.Normal;
            if (recoveredState == DrareriaDynamicTimeoutState.Recovered)
            {
                reasons.Add("state.recovered");
            }

            return Decision(soft, coldStart, timedOut, heartbeatFresh, meaningfulProgress, ownershipGate,
                recoveredState, reasons);
        }

        // Once a run is Quarantined, this method never moves it out of that state, whatever
        // signals arrive.
        if (input.PreviousState == DrareriaDynamicTimeoutState.Quarantined)
        {
            reasons.Add("state.quarantine-is-sticky");
            return Decision(soft, coldStart, timedOut, heartbeatFresh, meaningfulProgress, ownershipGate,
                DrareriaDynamicTimeoutState.Quarantined, reasons);
        }

        // With RequiredSuspiciousSamples of 3, a timed-out run with counts 0 to 2 stays Suspect;
        // at a count of 3 it can be quarantined.
        var repeatedStaleStall = timedOut
            && input.ConsecutiveSuspiciousSamples >= input.RequiredSuspiciousSamples;
        var highConfidenceUi = input.HighConfidenceBlockingUiError;
        if ((input.HardRuntimeExceeded || highConfidenceUi || repeatedStaleStall)
            && ownershipGate)
        {
            if (input.HardRuntimeExceeded)
            {
                reasons.Add("quarantine.hard-runtime-contract-exceeded");
            }

            if (highConfidenceUi)
            {
                reasons.Add("quarantine.high-confidence-blocking-ui");
            }

            if (repeatedStaleStall)
            {
                // A fresh heartbeat does not prevent quarantine, because it is not counted as
                // progress; it only changes the reason code.
                reasons.Add(heartbeatFresh
                    ? "quarantine.fresh-heartbeat-without-real-progress"
                    : "quarantine.repeated-stall-with-stale-heartbeat");
            }

            if (!input.StructuredEventsComplete)
            {
                reasons.Add("signal.structured-events-incomplete");
            }

            reasons.Add("state.quarantined");
            return Decision(soft, coldStart, timedOut, heartbeatFresh, meaningfulProgress, ownershipGate,
                DrareriaDynamicTimeoutState.Quarantined, reasons);
        }

        // Suspect carries over from the previous state even when nothing is timed out now, and
        // only meaningful progress clears it.
        var suspect = timedOut || input.HardRuntimeExceeded || highConfidenceUi
            || input.PreviousState == DrareriaDynamicTimeoutState.Suspect;
        if (suspect)
        {
            reasons.Add(ownershipGate
                ? "state.suspect-awaiting-confirmation"
                : "state.suspect-ownership-unproven");
        }

        return Decision(soft, coldStart, timedOut, heartbeatFresh, meaningfulProgress, ownershipGate,
            suspect ? DrareriaDynamicTimeoutState.Suspect : DrareriaDynamicTimeoutState.Normal, reasons);
    }

    /// <summary>
    /// MayTerminateOwnedProcess also needs the current ownership gate. A sticky Quarantined state
    /// without proven ownership therefore asks for cancellation but does not allow termination.
    /// </summary>
    private static DrareriaDynamicTimeoutDecision Decision(
        TimeSpan softTimeout,
        bool coldStart,
        bool softTimeoutExceeded,
        bool heartbeatFresh,
        bool meaningfulProgress,
        bool ownershipGate,
        DrareriaDynamicTimeoutState state,
        IReadOnlyList<string> reasons)
    {
        return new DrareriaDynamicTimeoutDecision
        {
            SoftTimeout = softTimeout,
            ColdStart = coldStart,
            SoftTimeoutExceeded = softTimeoutExceeded,
            HeartbeatFresh = heartbeatFresh,
            MeaningfulProgressObserved = meaningfulProgress,
            OwnershipGatePassed = ownershipGate,
            State = state,
            ShouldRequestGracefulCancellation = state == DrareriaDynamicTimeoutState.Quarantined,
            MayTerminateOwnedProcess = state == DrareriaDynamicTimeoutState.Quarantined && ownershipGate,
            ReasonCodes = reasons.ToArray()
        };
    }

    /// <summary>
    /// Any value outside the ranges the calculation relies on throws before a timeout is computed.
    /// </summary>
    private static void Validate(DrareriaDynamicTimeoutInput input)
    {
        if (input.ContractMinimum <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "ContractMinimum must be positive.");
        }

        if (input.UserMaximum < input.ContractMinimum)
        {
            throw new ArgumentException("UserMaximum must be greater than or equal to ContractMinimum.",
                nameof(input));
        }

        if (input.ColdStartFallback <= TimeSpan.Zero
            || input.HistoricalP95 is { } baseline && baseline <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "Timeout baselines must be positive.");
        }

        if (input.SafetyFactor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "SafetyFactor must be positive.");
        }

        if (input.ElapsedSinceMeaningfulProgress < TimeSpan.Zero
            || input.HeartbeatAge < TimeSpan.Zero
            || input.HeartbeatFreshnessLimit <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(input),
                "Observation durations must be non-negative and bounded.");
        }

        if (input.RequiredSuspiciousSamples < 1 || input.ConsecutiveSuspiciousSamples < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "Suspicious sample counts are invalid.");
        }
    }
}
