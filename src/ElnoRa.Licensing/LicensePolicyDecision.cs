/*
 * Holds the outcome of a license policy check and the JSON claim set it is read from.
 * LicensePolicyDecision turns a status and a denial reason into permission flags. Scheduling,
 * dispatch and starting new work depend only on the status. Executing a requested task also needs
 * the reason to be None. Continuing running tasks and reading logs, recovery data and exports are
 * allowed in every state. ServerLicenseClaims and ConfirmationClaim map JSON property names,
 * including the short names iss, aud, jti, nbf, exp and cnf, onto typed members through
 * System.Text.Json attributes.
 */
namespace ElnoRa.Licensing;

public sealed record LicensePolicyDecision
{
    public required LicenseStatus Status { get; init; }
    public required LicenseDenialReason Reason { get; init; }
    public required DateTimeOffset EffectiveNowUtc { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public DateTimeOffset? OfflineValidUntilUtc { get; init; }
    public required IReadOnlySet<string> Features { get; init; }
    public required int MaxConcurrentTasks { get; init; }

    /// <summary>
    /// Only these four statuses allow new work; any other LicenseStatus value blocks new tasks,
    /// scheduled runs, dispatch and every feature check.
    /// </summary>
    public bool CanStartNewTask =>
        Status is LicenseStatus.Trial
            or LicenseStatus.Active
            or LicenseStatus.ExpiringSoon
            or LicenseStatus.OfflineGrace;

    /// <summary>
    /// A status that allows new work can still refuse this request: Status Active with a Reason
    /// other than None gives false here while CanStartNewTask stays true.
    /// </summary>
    public bool CanExecuteRequestedTask =>
        CanStartNewTask && Reason == LicenseDenialReason.None;

    public bool CanCreateScheduledRun => CanStartNewTask;

    public bool CanDispatchReadyAttempt => CanStartNewTask;

    /// <summary>
    /// Always true, so a status change never stops work already in progress.
    /// </summary>
    public bool CanContinueRunningTask => true;

    public bool CanReadLogsRecoveryAndExport => true;

    public bool AllowsFeature(string feature)
    {
        // A listed feature counts for nothing once the status blocks new work, and Contains uses
        // whatever comparer the set was built with.
        return CanStartNewTask && Features.Contains(feature);
    }
}

public sealed record ServerLicenseClaims
{
    [System.Text.Json.Serialization.JsonPropertyName("iss")]
    public required string Issuer { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("aud")]
    public required string Audience { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("jti")]
    public required string Jti { get; init; }


    [System.Text.Json.Serialization.JsonPropertyName("licenseId")]
    public required string LicenseId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("licenseType")]
    public required string LicenseType { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("product")]
    public required string Product { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("edition")]
    public required string Edition { get; init; }


    [System.Text.Json.Serialization.JsonPropertyName("customerId")]
    public required string CustomerId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("cnf")]
    public required ConfirmationClaim Confirmation { get; init; }


    /// <summary>
    /// The timestamps are plain numbers as written in the JSON, and no conversion to DateTimeOffset
    /// happens in this record.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("iat")]
    public required long IssuedAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("nbf")]
    public required long NotBefore { get; init; }

    /// <summary>
    /// Nullable, so a claim set with no exp property deserializes with ExpiresAt left null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("exp")]
    public long? ExpiresAt { get; init; }


    [System.Text.Json.Serialization.JsonPropertyName("features")]
    public required string[] Features { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("maxConcurrentTasks")]
    public required int MaxConcurrentTasks { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("offlineGraceDays")]
    public required int OfflineGraceDays { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("licenseVersion")]
    public required int LicenseVersion { get; init; }


    [System.Text.Json.Serialization.JsonPropertyName("entitlementRevision")]
    public required long EntitlementRevision { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// WhenWritingNull affects only serialization: these three optional claims are left out of
    /// written JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("minimumClientVersion")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? MinimumClientVersion { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("minimumIntegrityProtocol")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? MinimumIntegrityProtocol { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("securityEpoch")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? SecurityEpoch { get; init; }
}

public sealed record ConfirmationClaim
{
    /// <summary>
    /// Being required, a cnf object without jkt fails to deserialize under System.Text.Json.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("jkt")]
    public required string JwkThumbprint { get; init; }
}
