/*
 * Turns named result codes into process exit codes from 0 to 9. Related outcomes share one number,
 * so a caller sees only the category, not the exact code.
 */
namespace BrisaLia.Client.Domain;

public static class ExitCodes
{
    public const int Success = 0;
    public const int GeneralFailure = 1;
    public const int InvalidInput = 2;
    public const int HostRunning = 3;
    public const int IntegrityFailure = 4;
    public const int RegistryConflict = 5;
    public const int DependencyMissing = 6;
    public const int RollbackFailed = 7;
    public const int LicenseFailure = 8;
    public const int UpdateUnavailable = 9;

    /// <summary>
    /// Matching is exact and case-sensitive: "SUCCESS" gives 0, but "success", an empty string or
    /// any unlisted code falls to GeneralFailure (1). Non-error outcomes such as ALREADY_INSTALLED
    /// or NO_UPDATE_AVAILABLE also return 0.
    /// </summary>
    public static int For(string code) =>
        code switch
        {
            "SUCCESS" or "ALREADY_INSTALLED" or "UPDATE_AVAILABLE" or "NO_UPDATE_AVAILABLE" => Success,
            "PACKAGE_MANIFEST_INVALID" or "PACKAGE_FILE_MISSING" or "DOWNGRADE_REJECTED" or "SAME_VERSION_PACKAGE_MISMATCH" or "PRODUCT_SELECTION_REQUIRED" => InvalidInput,
            "HOST_PROCESS_RUNNING" => HostRunning,
            "PACKAGE_HASH_MISMATCH" or "PACKAGE_SIGNATURE_INVALID" or "PACKAGE_SOURCE_LEAK_DETECTED" or "UPDATE_CATALOG_INVALID" => IntegrityFailure,
            "COM_REGISTRY_CONFLICT" => RegistryConflict,
            "ACROBAT_OLE_UNAVAILABLE" => DependencyMissing,
            "INSTALL_ROLLBACK_FAILED" => RollbackFailed,
            "LICENSE_NOT_CONFIGURED" => LicenseFailure,
            "UPDATE_NOT_CONFIGURED" => UpdateUnavailable,
            _ => GeneralFailure
        };
}
