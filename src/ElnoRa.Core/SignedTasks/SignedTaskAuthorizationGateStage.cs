/*
 * Enums for signed task authorization, bindings, execution scope and package import. The first
 * four carry JsonStringEnumConverter, so System.Text.Json writes them as member names, and
 * renaming a member changes the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SignedTaskAuthorizationGateStage
{
    BindingSave = 0,
    AuthorizationGrant = 1,
    Enqueue = 2,
    WorkerLaunch = 3,
    TerminalCommit = 4,
    RemoteRegistration = 5
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SignedTaskAuthorizationEventType
{
    Granted = 0,
    RunConsumed = 1,
    Suspended = 2,
    Revoked = 3
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SignedTaskBindingStatus
{
    Valid = 0,
    Invalid = 1
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SignedTaskExecutionScope
{
    Manual = 0,
    Scheduled = 1,
    Unattended = 2,
    Remote = 3
}

/// <summary>
/// The last three enums have no converter attribute, so System.Text.Json writes them as numbers by
/// default.
/// </summary>
public enum SignedTaskPackageState
{
    ImportedUnbound = 0,
    InstalledDisabled = 1,
    QuarantinedPublisherUnknown = 2,
    QuarantinedPublisherRevoked = 3,
    QuarantinedSignatureInvalid = 4
}

public enum SignedTaskPackageImportOutcome
{
    Imported = 0,
    Duplicate = 1,
    Quarantined = 2,
    Rejected = 3
}

public enum SignedTaskPublisherTrustState
{
    Trusted = 0,
    Revoked = 1
}
