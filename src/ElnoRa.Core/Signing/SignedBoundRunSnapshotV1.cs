/*
 * Immutable records carry signed task authorization data: a run snapshot tied to an authorization
 * and binding profile, a remote registration payload paired with a signature string, and the
 * device, license and scope facts an execution gate needs. They only hold values; nothing here
 * checks or signs them. The registration records are shaped for System.Text.Json deserialization.
 */
using System;

namespace ElnoRa.Core
{

    /// <summary>
    /// 签名授权绑定后的运行快照。
    /// </summary>
    public sealed record SignedBoundRunSnapshotV1
    {
        /// <summary>
        /// String fields start as empty strings, so a snapshot built without them holds "" rather
        /// than null.
        /// </summary>
        public string TaskRunId { get; init; } = "";
        public string AuthorizationId { get; init; } = "";
        public string BindingProfileId { get; init; } = "";
        public string BindingProfileHash { get; init; } = "";
        public string TaskDefinitionId { get; init; } = "";
        public string TaskDefinitionHash { get; init; } = "";
        public string PackageHash { get; init; } = "";
        public string DeviceId { get; init; } = "";
        public string DeviceKeyId { get; init; } = "";
        public SignedTaskExecutionScope Scope { get; init; } = new SignedTaskExecutionScope();
        /// <summary>
        /// No initializer, so an unset value is default(DateTimeOffset), the minimum date with zero
        /// offset.
        /// </summary>
        public DateTimeOffset CreatedAtUtc { get; init; }
    }

    /// <summary>
    /// 远程服务端接受的任务登记载荷。
    /// </summary>
    public sealed record RemoteTaskRegistrationPayloadV1
    {
        /// <summary>
        /// JsonRequired makes deserialization throw a JsonException when the property is absent, so
        /// the default of 1 only applies to instances built in code.
        /// </summary>
        [System.Text.Json.Serialization.JsonRequired] public int SchemaVersion { get; init; } = 1;
        [System.Text.Json.Serialization.JsonRequired] public string RegistrationId { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string DeviceId { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string DeviceSignerKeyId { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string TaskDefinitionId { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string TaskVersion { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string TaskDefinitionHash { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string AuthorizationId { get; init; } = "";
        /// <summary>
        /// The only payload property without JsonRequired, so JSON may omit it and the "" default
        /// stays; an explicit JSON null sets null.
        /// </summary>
        public string? BindingProfileId { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string BindingProfileHash { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string DisplayName { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string RequirementSummaryHash { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string RiskLevel { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public bool Eligible { get; init; }
        /// <summary>
        /// The property must appear in the JSON, but JsonRequired checks presence only, so an
        /// explicit null is accepted.
        /// </summary>
        [System.Text.Json.Serialization.JsonRequired] public string? ReasonCode { get; init; } = "";
        /// <summary>
        /// Kept as strings, so deserialization does no date parsing or format check on either
        /// timestamp.
        /// </summary>
        [System.Text.Json.Serialization.JsonRequired] public string ValidUntil { get; init; } = "";
        [System.Text.Json.Serialization.JsonRequired] public string RegisteredAt { get; init; } = "";
    }

    /// <summary>
    /// 带签名的远程任务登记：载荷及其签名。
    /// </summary>
    public sealed record RemoteTaskRegistrationV1
    {
        /// <summary>
        /// A JSON document without a payload object throws instead of falling back to this empty
        /// default.
        /// </summary>
        [System.Text.Json.Serialization.JsonRequired] public RemoteTaskRegistrationPayloadV1 Payload { get; init; } = new RemoteTaskRegistrationPayloadV1();
        [System.Text.Json.Serialization.JsonRequired] public string Signature { get; init; } = "";
    }

    /// <summary>
    /// 签名授权执行门所需的现场事实。
    /// </summary>
    public sealed record SignedTaskAuthorizationGateContextV1
    {
        public string DeviceId { get; init; } = "";
        public string DeviceKeyId { get; init; } = "";
        public bool LicenseAllowsExecution { get; init; }
        public SignedTaskExecutionScope RequestedScope { get; init; } = new SignedTaskExecutionScope();
        /// <summary>
        /// Defaults to the clock reading when the context is created; an initializer can set a
        /// fixed time instead.
        /// </summary>
        public DateTimeOffset NowUtc { get; init; } = DateTimeOffset.UtcNow;
    }
}
