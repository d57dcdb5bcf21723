namespace ElnoRa.Licensing;

public interface ILicenseDecisionSource
{
    LicensePolicyDecision GetCurrentDecision();
}
