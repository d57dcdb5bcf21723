/*
 * Holds a fixed record of one run attempt: its identifiers, hashes, status strings, version labels
 * and a few nested objects. Init-only properties can be set only during object initialization.
 * Being a record, two snapshots are equal when each property is equal by its own type's equality,
 * and a with-expression makes a changed copy.
 */
using System;

namespace ElnoRa.Core;

public sealed record BoundRunSnapshot
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// String properties default to non-null values, so reading an unset one never yields null.
    /// </summary>
    public string SnapshotId { get; init; } = "";
    public string ContentHash { get; init; } = "";

    /// <summary>
    /// Both Guids stay Guid.Empty if not assigned; nothing requires them.
    /// </summary>
    public Guid RunId { get; init; }
    public Guid AttemptId { get; init; }

    public string IntentSnapshotHash { get; init; } = "";
    public string CapabilityId { get; init; } = "";
    public string ActionId { get; init; } = "";
    /// <summary>
    /// Each new snapshot creates its own object here when none is supplied, so unset snapshots
    /// share no instance.
    /// </summary>
    public ExecutionEnginePolicy EnginePolicy { get; init; } = new();
    public string Engine { get; init; } = "";
    public string ImplementationId { get; init; } = "";
    public string ImplementationVersion { get; init; } = "";

    public string AssetHash { get; init; } = "";
    public string SignatureStatus { get; init; } = "";
    public string AuthorizationStatus { get; init; } = "";

    public string WorkerAdapter { get; init; } = "";
    public string WorkerAdapterVersion { get; init; } = "";

    public string OfficeProduct { get; init; } = "";
    public string OfficeVersion { get; init; } = "";
    public string OfficeArchitecture { get; init; } = "";
    public string IsolationMode { get; init; } = "";

    public string EnvironmentFingerprintId { get; init; } = "";
    public EnvironmentFingerprint EnvironmentFingerprint { get; init; } = new EnvironmentFingerprint();

    public string ReliabilityContractVersion { get; init; } = "";
    public ReliabilityContract ReliabilityContract { get; init; } = new ReliabilityContract();

    public string EquivalenceCertificateVersion { get; init; } = "";

    public string RuleVersion { get; init; } = "";
    public string WeightVersion { get; init; } = "";
    public string ModelVersion { get; init; } = "";
    public string DecisionId { get; init; } = "";

    public string StagingPolicyVersion { get; init; } = "";
    public string BackupPolicyVersion { get; init; } = "";
    public string TimeoutPolicyVersion { get; init; } = "";
    public string ArtifactValidatorVersion { get; init; } = "";

    /// <summary>
    /// With no initializer, an unset value is default(DateTimeOffset); the UTC in the name is not
    /// enforced.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; }
}
