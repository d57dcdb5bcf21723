/*
 * Shared outcome vocabulary for the client: an installation-state enum, the client's version
 * string, and string constants naming results from success through package, registration, update,
 * licensing and launch failures.
 */
namespace BrisaLia.Client.Domain;

/// <summary>
/// NotInstalled comes first, so it is the default (zero) value of any uninitialized field of this
/// type.
/// </summary>
public enum InstallationHealth
{
    NotInstalled,
    Healthy,
    Damaged,
    TrustedUpgradeRequired
}

public static class ClientIdentity
{
    /// <summary>
    /// As a const, this value is copied into every assembly that references it, so those assemblies
    /// must be rebuilt when it changes.
    /// </summary>
    public const string ClientVersion = "0.5.1";
}

/// <summary>
/// Each value is its member name in upper snake case, except Unexpected; code that matches on
/// strings must compare values, not names.
/// </summary>
public static class ErrorCodes
{
    public const string Success = "SUCCESS";
    public const string AlreadyInstalled = "ALREADY_INSTALLED";
    public const string SameVersionPackageMismatch = "SAME_VERSION_PACKAGE_MISMATCH";
    public const string PackageManifestInvalid = "PACKAGE_MANIFEST_INVALID";
    public const string PackageFileMissing = "PACKAGE_FILE_MISSING";
    public const string PackageHashMismatch = "PACKAGE_HASH_MISMATCH";
    public const string PackageSignatureInvalid = "PACKAGE_SIGNATURE_INVALID";
    public const string PackageSourceLeakDetected = "PACKAGE_SOURCE_LEAK_DETECTED";
    public const string HostProcessRunning = "HOST_PROCESS_RUNNING";
    public const string InstallDirectoryNotWritable = "INSTALL_DIRECTORY_NOT_WRITABLE";
    public const string ComRegistryConflict = "COM_REGISTRY_CONFLICT";
    /// <summary>
    /// Separate codes per bitness let a caller tell which of the x86 and x64 COM registrations
    /// failed.
    /// </summary>
    public const string ComX86RegistrationFailed = "COM_X86_REGISTRATION_FAILED";
    public const string ComX64RegistrationFailed = "COM_X64_REGISTRATION_FAILED";
    public const string ExcelAddinRegistrationFailed = "EXCEL_ADDIN_REGISTRATION_FAILED";
    public const string XlamBackendMissing = "XLAM_BACKEND_MISSING";
    public const string AcrobatOleUnavailable = "ACROBAT_OLE_UNAVAILABLE";
    public const string InstallRollbackCompleted = "INSTALL_ROLLBACK_COMPLETED";
    public const string InstallRollbackFailed = "INSTALL_ROLLBACK_FAILED";
    public const string RepairFailed = "REPAIR_FAILED";
    public const string UninstallPartial = "UNINSTALL_PARTIAL";
    public const string UpdateNotConfigured = "UPDATE_NOT_CONFIGURED";
    /// <summary>
    /// Informational outcomes such as this one share the class with errors, so a code alone need
    /// not mean failure.
    /// </summary>
    public const string UpdateAvailable = "UPDATE_AVAILABLE";
    public const string NoUpdateAvailable = "NO_UPDATE_AVAILABLE";
    public const string UpdateCatalogInvalid = "UPDATE_CATALOG_INVALID";
    public const string LicenseNotConfigured = "LICENSE_NOT_CONFIGURED";
    public const string DowngradeRejected = "DOWNGRADE_REJECTED";
    public const string NotInstalled = "NOT_INSTALLED";
    public const string OperationInProgress = "OPERATION_IN_PROGRESS";
    public const string ProductSelectionRequired = "PRODUCT_SELECTION_REQUIRED";
    public const string ApplicationLaunchNotConfigured = "APPLICATION_LAUNCH_NOT_CONFIGURED";
    public const string ApplicationLaunchFailed = "APPLICATION_LAUNCH_FAILED";
    /// <summary>
    /// Its value, UNEXPECTED_ERROR, is the only one that differs from its member name.
    /// </summary>
    public const string Unexpected = "UNEXPECTED_ERROR";
}
