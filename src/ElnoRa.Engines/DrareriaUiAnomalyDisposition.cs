namespace ElnoRa.Engines;

/// <summary>What DRARERIA decided for one classified Office UI anomaly.</summary>
public enum DrareriaUiAnomalyDisposition
{
    /// <summary>
    /// Quarantine alone does not fail the attempt.
    /// </summary>
    Handle = 0,
    Quarantine = 1
}
