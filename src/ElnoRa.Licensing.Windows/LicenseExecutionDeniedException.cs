namespace ElnoRa.Licensing.Windows;

/// <summary>The worker refused to run: its license or execution ticket did not verify.</summary>
public sealed class LicenseExecutionDeniedException : Exception
{
    /// <summary>
    /// Reason keeps the denial cause separate from the readable message.
    /// </summary>
    public LicenseExecutionDeniedException(LicenseDenialReason reason, string message) : base(message) => Reason = reason;

    public LicenseDenialReason Reason { get; }
}
