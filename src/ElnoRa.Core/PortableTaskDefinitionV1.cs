/*
 * Records describing a portable task definition: its identity, version, display name, kind,
 * required engine, capabilities, plugin actions, external scopes, risk level, resource slots,
 * asset references, and a body holding a list of steps. Every property carries JsonRequired, so
 * System.Text.Json deserialization throws when one is absent from the input. The initializer
 * defaults apply only to instances built in code.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Xml.XPath;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record PortableTaskDefinitionV1
{
    /// <summary>
    /// Defaults to 1 for code-built instances; a deserialized value comes from the JSON as given.
    /// </summary>
    [JsonRequired] public int SchemaVersion { get; init; } = 1;
    [JsonRequired] public string TaskDefinitionId { get; init; } = "";
    [JsonRequired] public string TaskVersion { get; init; } = "";
    [JsonRequired] public string DisplayName { get; init; } = "";
    [JsonRequired] public string TaskKind { get; init; } = "";
    [JsonRequired] public string RequiredEngine { get; init; } = "";
    [JsonRequired] public IReadOnlyList<string> RequiredCapabilities { get; init; } = [];
    [JsonRequired] public IReadOnlyList<string> RequiredPluginActions { get; init; } = [];
    [JsonRequired] public IReadOnlyList<string> RequiredExternalActionScopes { get; init; } = [];
    [JsonRequired] public string RiskLevel { get; init; } = "Low";
    [JsonRequired] public IReadOnlyList<ResourceSlotV1> ResourceSlots { get; init; } = [];
    [JsonRequired] public IReadOnlyList<string> AssetReferences { get; init; } = [];
    /// <summary>
    /// Defaults to an empty body, so a definition built in code has zero steps.
    /// </summary>
    [JsonRequired] public PortableTaskBodyV1 Definition { get; init; } = new();
}

public sealed record PortableTaskBodyV1
{
    [JsonRequired] public IReadOnlyList<PortableTaskStepV1> Steps { get; init; } = [];
}
