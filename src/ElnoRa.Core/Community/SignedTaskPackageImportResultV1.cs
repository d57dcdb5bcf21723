/*
 * Immutable record holding the outcome of a signed task package import; unset strings read as
 * empty.
 */
namespace ElnoRa.Core;

public sealed record SignedTaskPackageImportResultV1
{
    public SignedTaskPackageImportOutcome Outcome { get; init; }
    public SignedTaskPackageState? State { get; init; }
    public string StableCode { get; init; } = "";
    public string PackageHash { get; init; } = "";
    public string InstallPath { get; init; } = "";
}
