/*
 * Fixed strings for a signed message protocol: per-kind domain labels and the error codes reported
 * while parsing, verifying and importing packages, jobs and results, plus the possible outcomes of
 * importing a signed result.
 */
using System.Security.Cryptography;

namespace ElnoRa.Core;

/// <summary>
/// Each domain is the SignedProtocolV1 prefix plus a kind. Because TaskPackage is a prefix of
/// TaskPackageSignature, telling the two apart requires an exact string comparison, not StartsWith.
/// </summary>
public static class SignedProtocolDomains
{
    public const string TaskDefinition = "ElnoRa.SignedProtocolV1/TaskDefinition";
    public const string TaskPackage = "ElnoRa.SignedProtocolV1/TaskPackage";
    public const string TaskPackageSignature = "ElnoRa.SignedProtocolV1/TaskPackageSignature";
    public const string SignedJob = "ElnoRa.SignedProtocolV1/SignedJob";
    public const string SignedResult = "ElnoRa.SignedProtocolV1/SignedResult";
}

public static class SignedProtocolErrorCodes
{
    /// <summary>
    /// UnsupportedEditionCapability is the only value not written in upper snake case. The
    /// remaining codes are grouped by prefix.
    /// </summary>
    public const string UnsupportedEditionCapability = "OF-EDITION-001";
    /// <summary>
    /// Parsing and contract errors carry the SIGNED_PROTOCOL_ prefix, which the member names leave
    /// out; for example, JsonInvalid is SIGNED_PROTOCOL_JSON_INVALID.
    /// </summary>
    public const string JsonInvalid = "SIGNED_PROTOCOL_JSON_INVALID";
    public const string JsonDuplicateProperty = "SIGNED_PROTOCOL_JSON_DUPLICATE_PROPERTY";
    public const string NumberUnsupported = "SIGNED_PROTOCOL_NUMBER_UNSUPPORTED";
    public const string ContractInvalid = "SIGNED_PROTOCOL_CONTRACT_INVALID";
    public const string KeyRoleReuse = "SIGNED_PROTOCOL_KEY_ROLE_REUSE";
    /// <summary>
    /// Package errors use the TASK_PACKAGE_ prefix. Binding and authorization errors follow under
    /// TASK_BINDING_ and TASK_AUTHORIZATION_.
    /// </summary>
    public const string TaskPackageSignatureInvalid = "TASK_PACKAGE_SIGNATURE_INVALID";
    public const string TaskPackageHashMismatch = "TASK_PACKAGE_HASH_MISMATCH";
    public const string TaskPackageSchemaUnsupported = "TASK_PACKAGE_SCHEMA_UNSUPPORTED";
    public const string TaskPackagePathUnsafe = "TASK_PACKAGE_PATH_UNSAFE";
    public const string TaskPackageSizeLimit = "TASK_PACKAGE_SIZE_LIMIT";
    public const string TaskPackagePublisherUntrusted = "TASK_PACKAGE_PUBLISHER_UNTRUSTED";
    public const string TaskPackagePublisherRevoked = "TASK_PACKAGE_PUBLISHER_REVOKED";
    public const string TaskPackageVersionConflict = "TASK_PACKAGE_VERSION_CONFLICT";
    public const string TaskPackageDependencyMissing = "TASK_PACKAGE_DEPENDENCY_MISSING";
    public const string TaskPackageNonPortableResource = "TASK_PACKAGE_NON_PORTABLE_RESOURCE";
    public const string TaskBindingRequired = "TASK_BINDING_REQUIRED";
    public const string TaskBindingPathMissing = "TASK_BINDING_PATH_MISSING";
    public const string TaskBindingAccessDenied = "TASK_BINDING_ACCESS_DENIED";
    public const string TaskBindingHashMismatch = "TASK_BINDING_HASH_MISMATCH";
    public const string TaskBindingUnattendedUnsupported = "TASK_BINDING_UNATTENDED_UNSUPPORTED";
    public const string TaskAuthorizationRequired = "TASK_AUTHORIZATION_REQUIRED";
    public const string TaskAuthorizationExpired = "TASK_AUTHORIZATION_EXPIRED";
    public const string TaskAuthorizationRevoked = "TASK_AUTHORIZATION_REVOKED";
    public const string TaskAuthorizationScopeMismatch = "TASK_AUTHORIZATION_SCOPE_MISMATCH";
    /// <summary>
    /// TaskRemoteExecutionNotAuthorized does not start with TASK_AUTHORIZATION_, so a filter on
    /// that prefix misses it.
    /// </summary>
    public const string TaskRemoteExecutionNotAuthorized = "TASK_REMOTE_EXECUTION_NOT_AUTHORIZED";
    /// <summary>
    /// Every job-level code begins with JOB_, including JobRemoteExecutionDisabled and
    /// JobLocalGateRejected.
    /// </summary>
    public const string JobSignatureInvalid = "JOB_SIGNATURE_INVALID";
    public const string JobSchemaUnsupported = "JOB_SCHEMA_UNSUPPORTED";
    public const string JobDeviceMismatch = "JOB_DEVICE_MISMATCH";
    public const string JobExpired = "JOB_EXPIRED";
    public const string JobNotYetValid = "JOB_NOT_YET_VALID";
    public const string JobReplayRejected = "JOB_REPLAY_REJECTED";
    public const string JobContentReplaced = "JOB_CONTENT_REPLACED";
    public const string JobTaskVersionMismatch = "JOB_TASK_VERSION_MISMATCH";
    public const string JobBindingVersionMismatch = "JOB_BINDING_VERSION_MISMATCH";
    public const string JobRemoteExecutionDisabled = "JOB_REMOTE_EXECUTION_DISABLED";
    public const string JobLocalGateRejected = "JOB_LOCAL_GATE_REJECTED";
    /// <summary>
    /// Every result code begins with RESULT_. ResultDuplicateConflict is a single string, while the
    /// import outcome enum below keeps Duplicate and Conflict apart.
    /// </summary>
    public const string ResultSignatureInvalid = "RESULT_SIGNATURE_INVALID";
    public const string ResultHashMismatch = "RESULT_HASH_MISMATCH";
    public const string ResultSchemaUnsupported = "RESULT_SCHEMA_UNSUPPORTED";
    public const string ResultDuplicateConflict = "RESULT_DUPLICATE_CONFLICT";
    public const string ResultJobMismatch = "RESULT_JOB_MISMATCH";
    public const string ResultArtifactNotAllowed = "RESULT_ARTIFACT_NOT_ALLOWED";
    public const string ResultArtifactHashMismatch = "RESULT_ARTIFACT_HASH_MISMATCH";
    public const string ResultDecryptionFailed = "RESULT_DECRYPTION_FAILED";
    public const string ResultManualReviewRequired = "RESULT_MANUAL_REVIEW_REQUIRED";
}

/// <summary>
/// Outcomes are numbered 0 to 3 and the default is Imported. Duplicate and Conflict are distinct
/// from both Imported and Rejected.
/// </summary>
public enum SignedResultImportOutcomeV1
{
    Imported = 0,
    Duplicate = 1,
    Conflict = 2,
    Rejected = 3
}
