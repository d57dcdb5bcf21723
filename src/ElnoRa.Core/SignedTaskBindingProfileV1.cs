/*
 * Holds an immutable set of device, package and task identifiers and hashes, plus binding entries,
 * a status and timestamps, for System.Text.Json, which requires every property to appear in
 * incoming JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record SignedTaskBindingProfileV1
{
    /// <summary>
    /// JsonRequired makes deserialization throw when a property is missing, so these initializers,
    /// such as version 1, only apply to instances built in code.
    /// </summary>
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public string BindingProfileId { get; init; } = "";
    [JsonRequired] public string DeviceId { get; init; } = "";
    [JsonRequired] public string DeviceKeyId { get; init; } = "";
    [JsonRequired] public string PackageId { get; init; } = "";
    [JsonRequired] public string PackageHash { get; init; } = "";
    [JsonRequired] public string TaskDefinitionId { get; init; } = "";
    [JsonRequired] public string TaskVersion { get; init; } = "";
    [JsonRequired] public string TaskDefinitionHash { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null, so instances built in code can be enumerated
    /// without a null check.
    /// </summary>
    [JsonRequired] public IReadOnlyList<SignedTaskBindingEntryV1> Entries { get; init; } = Array.Empty<SignedTaskBindingEntryV1>();
    [JsonRequired] public SignedTaskBindingStatus Status { get; init; }
    [JsonRequired] public string ValidationCode { get; init; } = "";
    [JsonRequired] public string CreatedAt { get; init; } = "";
    [JsonRequired] public string ValidatedAt { get; init; } = "";
    [JsonRequired] public string BindingProfileHash { get; init; } = "";
}
