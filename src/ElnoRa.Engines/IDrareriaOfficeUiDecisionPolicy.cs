namespace ElnoRa.Engines;

/// <summary>Decides how a classified Office UI anomaly of an owned Office instance is treated.</summary>
public interface IDrareriaOfficeUiDecisionPolicy
{
    /// <summary>
    /// Returns the treatment for one classified anomaly described by the context.
    /// </summary>
    DrareriaOfficeUiDecision Decide(DrareriaOfficeUiDecisionContext context);
}
