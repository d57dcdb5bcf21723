/*
 * Shared vocabulary for the Drareria checks: a five-step risk scale, the states of an external
 * action, and three sets of string result codes for policy-scope, recovery-point and certificate
 * verification. There is no logic here. Each code is a const string, which the compiler copies
 * into every referencing assembly, so changing a value requires rebuilding those assemblies.
 */
using System.Security.Cryptography;

namespace ElnoRa.Core;

/// <summary>
/// Levels run from R0 to R4 with numbers 0 to 4, so ordering by the underlying integer matches
/// declaration order, and default(DrareriaRiskLevel) is R0.
/// </summary>
public enum DrareriaRiskLevel
{
    R0 = 0,
    R1 = 1,
    R2 = 2,
    R3 = 3,
    R4 = 4
}

/// <summary>
/// Explicit numbers fix each state's integer regardless of declaration order, and a
/// zero-initialised field reads as Prepared. OutcomeUnknown (6) is a separate value from both
/// Succeeded and Failed.
/// </summary>
public enum ExternalActionExecutionStatus
{
    Prepared = 0,
    Launching = 1,
    Executing = 2,
    Succeeded = 3,
    Failed = 4,
    NotExecuted = 5,
    OutcomeUnknown = 6
}

public static class DrareriaStageFivePolicyScopeCodes
{
    /// <summary>
    /// Succeeded is itself a code ending in _VALID and differs from every failure code in the
    /// class. All values share the DRARERIA_POLICY_SCOPE_ prefix.
    /// </summary>
    public const string Succeeded = "DRARERIA_POLICY_SCOPE_VALID";
    public const string SealInvalid = "DRARERIA_POLICY_SCOPE_SEAL_INVALID";
    public const string IdentityMismatch = "DRARERIA_POLICY_SCOPE_IDENTITY_MISMATCH";
    public const string DirectionMismatch = "DRARERIA_POLICY_SCOPE_DIRECTION_MISMATCH";
    public const string EnvironmentOutsideScope = "DRARERIA_POLICY_SCOPE_ENVIRONMENT_OUTSIDE_SCOPE";
    public const string RiskOutsideScope = "DRARERIA_POLICY_SCOPE_RISK_OUTSIDE_SCOPE";
    public const string NotYetValid = "DRARERIA_POLICY_SCOPE_NOT_YET_VALID";
    public const string Expired = "DRARERIA_POLICY_SCOPE_EXPIRED";
    public const string Revoked = "DRARERIA_POLICY_SCOPE_REVOKED";
    public const string SignatureMissing = "DRARERIA_POLICY_SCOPE_SIGNATURE_MISSING";
    public const string TrustedKeyMismatch = "DRARERIA_POLICY_SCOPE_TRUSTED_KEY_MISMATCH";
    public const string TrustedKeyInvalid = "DRARERIA_POLICY_SCOPE_TRUSTED_KEY_INVALID";
    public const string SignatureInvalid = "DRARERIA_POLICY_SCOPE_SIGNATURE_INVALID";
}

public static class DrareriaStageFiveRecoveryPointCodes
{
    /// <summary>
    /// These values share the DRARERIA_RECOVERY_POINT_ prefix and do not collide with the other two
    /// code sets.
    /// </summary>
    public const string Succeeded = "DRARERIA_RECOVERY_POINT_VALID";
    public const string SealInvalid = "DRARERIA_RECOVERY_POINT_SEAL_INVALID";
    public const string IdentityMismatch = "DRARERIA_RECOVERY_POINT_IDENTITY_MISMATCH";
    public const string Expired = "DRARERIA_RECOVERY_POINT_EXPIRED";
    public const string ArtifactInvalid = "DRARERIA_RECOVERY_POINT_ARTIFACT_INVALID";
}

public static class DrareriaStageFiveVerificationCodes
{
    /// <summary>
    /// Here the shared prefix is DRARERIA_CERT_. Suffixes such as _EXPIRED and _REVOKED repeat
    /// those of the policy-scope set, so only the full string identifies a failure.
    /// </summary>
    public const string Succeeded = "DRARERIA_CERT_VALID";
    public const string RegistrationInvalid = "DRARERIA_CERT_REGISTRATION_INVALID";
    public const string CertificateSealInvalid = "DRARERIA_CERT_SEAL_INVALID";
    public const string IdentityMismatch = "DRARERIA_CERT_IDENTITY_MISMATCH";
    public const string DirectionMismatch = "DRARERIA_CERT_DIRECTION_MISMATCH";
    public const string VersionOutsideRange = "DRARERIA_CERT_VERSION_OUTSIDE_RANGE";
    public const string SchemaMismatch = "DRARERIA_CERT_SCHEMA_MISMATCH";
    public const string ValidatorMismatch = "DRARERIA_CERT_VALIDATOR_MISMATCH";
    public const string GoldenEvidenceInvalid = "DRARERIA_CERT_GOLDEN_EVIDENCE_INVALID";
    public const string EnvironmentOutsideScope = "DRARERIA_CERT_ENVIRONMENT_OUTSIDE_SCOPE";
    public const string ScenarioForbidden = "DRARERIA_CERT_SCENARIO_FORBIDDEN";
    public const string NotYetValid = "DRARERIA_CERT_NOT_YET_VALID";
    public const string Expired = "DRARERIA_CERT_EXPIRED";
    public const string Revoked = "DRARERIA_CERT_REVOKED";
    public const string SignatureMissing = "DRARERIA_CERT_SIGNATURE_MISSING";
    public const string TrustedKeyMismatch = "DRARERIA_CERT_TRUSTED_KEY_MISMATCH";
    public const string TrustedKeyInvalid = "DRARERIA_CERT_TRUSTED_KEY_INVALID";
    public const string SignatureInvalid = "DRARERIA_CERT_SIGNATURE_INVALID";
}
