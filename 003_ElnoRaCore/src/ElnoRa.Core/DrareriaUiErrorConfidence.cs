namespace ElnoRa.Core;

/// <summary>Confidence labels of a DRARERIA UI error classification (see DrareriaRuntimeDecisionAlgorithm).</summary>
public static class DrareriaUiErrorConfidence
{
    public const string Confirmed = "confirmed";
}
