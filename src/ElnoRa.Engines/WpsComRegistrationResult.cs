/*
 * Immutable positional record with value equality, bundling an outcome's flags, code, detail text
 * and diagnosis.
 */
namespace ElnoRa.Engines;

public sealed record WpsComRegistrationResult(
    bool Succeeded,
    string Code,
    string Detail,
    bool RegistryChanged,
    bool RolledBack,
    WpsComRegistrationDiagnosis Diagnosis);
