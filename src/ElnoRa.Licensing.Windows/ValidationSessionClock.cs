/*
 * Measures session time elapsed since the current validation assertion was first seen. A different
 * assertion string re-anchors the clock and returns zero.
 */
namespace ElnoRa.Licensing.Windows;

internal sealed class ValidationSessionClock
{
    /// <summary>
    /// An empty start value can never match, because blank input throws, so the first call always
    /// anchors.
    /// </summary>
    private string _observedAssertion = "";
    private TimeSpan _anchorElapsed;

    public TimeSpan ElapsedSinceObservation(string validationAssertionJws, TimeSpan sessionElapsed)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(validationAssertionJws);
        if (!string.Equals(_observedAssertion, validationAssertionJws, StringComparison.Ordinal))
        {
            _observedAssertion = validationAssertionJws;
            _anchorElapsed = sessionElapsed;
            return TimeSpan.Zero;
        }
        var observed = sessionElapsed - _anchorElapsed;
        // Trace: "A" at 5s anchors and returns 0; "A" at 12s returns 7s. An earlier sessionElapsed
        // than the anchor is clamped to zero.
        return observed < TimeSpan.Zero ? TimeSpan.Zero : observed;
    }
}
