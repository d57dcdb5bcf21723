namespace ElnoRa.Core;

/// <summary>Confidence strata of a DRARERIA UI error match, as DrareriaRuntimeDecisionAlgorithm names them.</summary>
public static class DrareriaUiErrorConfidence
{
    /// <summary>
    /// Only the confirmed stratum is defined here.
    /// </summary>
    public const string Confirmed = "confirmed";
}
