namespace ElnoRa.Core;

/// <summary>Request type keys of <see cref="ServiceCenterLocalRequestPolicy.RequestTypes"/>.</summary>
public static class ServiceCenterRequestTypes
{
    /// <summary>
    /// Changing this string changes the key that callers use in RequestTypes.
    /// </summary>
    public const string PurchaseInterest = "purchase_interest";
}
