/*
 * Produces domain-separated SHA-256 digests for task definitions, task package manifests, signed
 * jobs and signed results. Each Compute method hashes the string from its matching Canonicalize
 * method. That method validates the input, copies it with unordered string lists sorted ordinally,
 * wraps it in an envelope tagged with a fixed domain string, and emits canonical JSON. Sorting
 * gives the same digest to inputs that differ only in list order. The domain tag keeps equal
 * payloads of different kinds apart, and the package path drops its own hash field so the digest
 * does not depend on it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ElnoRa.Core;

namespace ElnoRa.Core;

/// <summary>
/// Wrapper serialized as the hash preimage; Domain names the kind of object, so identical payloads
/// of different kinds canonicalize to different strings.
/// </summary>
public sealed record SignedProtocolDigestEnvelopeV1<T>
{
    [JsonRequired] public string Domain { get; init; } = "";
    [JsonRequired] public T Payload { get; init; } = default!;
}

public static class SignedProtocolDigests
{
    private const string PlaceholderHash = "sha256:0000000000000000000000000000000000000000000000000000000000000000";

    public static string ComputeTaskDefinitionHash(PortableTaskDefinitionV1 task) =>
        SignedProtocolCanonicalJson.Sha256CanonicalUtf8(CanonicalizeTaskDefinitionPreimage(task));

    public static string CanonicalizeTaskDefinitionPreimage(PortableTaskDefinitionV1 task)
    {
        SignedProtocolValidator.Validate(task);
        // Step order itself is kept, and only the lists inside each step are sorted; resource
        // slots are reordered by Key ordinally after each slot's AllowedExtensions is sorted.
        var normalized = task with
        {
            RequiredCapabilities = Sorted(task.RequiredCapabilities),
            RequiredPluginActions = Sorted(task.RequiredPluginActions),
            RequiredExternalActionScopes = Sorted(task.RequiredExternalActionScopes),
            AssetReferences = Sorted(task.AssetReferences),
            ResourceSlots = task.ResourceSlots.Select(slot => slot with
            {
                AllowedExtensions = Sorted(slot.AllowedExtensions)
            }).OrderBy(slot => slot.Key, StringComparer.Ordinal).ToArray(),
            Definition = task.Definition with
            {
                Steps = task.Definition.Steps.Select(step => step with
                {
                    ResourceReferences = Sorted(step.ResourceReferences),
                    AssetReferences = Sorted(step.AssetReferences),
                    DependsOnStepIds = Sorted(step.DependsOnStepIds)
                }).ToArray()
            }
        };
        return SignedProtocolCanonicalJson.Canonicalize(new SignedProtocolDigestEnvelopeV1<PortableTaskDefinitionV1>
        {
            Domain = "ElnoRa.SignedProtocolV1/TaskDefinition",
            Payload = normalized
        });
    }

    public static string ComputeTaskPackageHash(TaskPackageManifestV1 manifest) =>
        SignedProtocolCanonicalJson.Sha256CanonicalUtf8(CanonicalizeTaskPackagePreimage(manifest));

    public static string CanonicalizeTaskPackagePreimage(TaskPackageManifestV1 manifest)
    {
        // The incoming PackageHash is replaced before validation, so whatever value the caller
        // holds affects neither validation nor the digest.
        var withPlaceholder = manifest with { PackageHash = PlaceholderHash };
        SignedProtocolValidator.Validate(withPlaceholder);
        var normalized = NormalizeManifest(withPlaceholder);
        var node = JsonSerializer.SerializeToNode(normalized, SignedProtocolJson.Options)!.AsObject();
        // Removing the field from the serialized node keeps the placeholder out of the preimage
        // entirely instead of hashing a fixed value.
        node.Remove("packageHash");
        return SignedProtocolCanonicalJson.Canonicalize(new SignedProtocolDigestEnvelopeV1<JsonNode>
        {
            Domain = "ElnoRa.SignedProtocolV1/TaskPackage",
            Payload = node
        });
    }

    public static string ComputeJobContentHash(SignedJobV1 job) =>
        SignedProtocolCanonicalJson.Sha256CanonicalUtf8(CanonicalizeJobPreimage(job));

    public static string CanonicalizeJobPreimage(SignedJobV1 job)
    {
        // Jobs are not reordered, so list order inside a job changes its digest.
        SignedProtocolValidator.Validate(job);
        return SignedProtocolCanonicalJson.Canonicalize(new SignedProtocolDigestEnvelopeV1<SignedJobV1>
        {
            Domain = "ElnoRa.SignedProtocolV1/SignedJob",
            Payload = job
        });
    }

    public static string ComputeResultContentHash(SignedResultV1 result) =>
        SignedProtocolCanonicalJson.Sha256CanonicalUtf8(CanonicalizeResultPreimage(result));

    public static string CanonicalizeResultPreimage(SignedResultV1 result)
    {
        SignedProtocolValidator.Validate(result);
        // Summaries are sorted by RelativeName ordinally; entries with equal names keep their
        // input order because OrderBy is stable.
        var normalized = result with
        {
            ArtifactSummaries = result.ArtifactSummaries
                .OrderBy(artifact => artifact.RelativeName, StringComparer.Ordinal)
                .ToArray()
        };
        return SignedProtocolCanonicalJson.Canonicalize(new SignedProtocolDigestEnvelopeV1<SignedResultV1>
        {
            Domain = "ElnoRa.SignedProtocolV1/SignedResult",
            Payload = normalized
        });
    }

    private static TaskPackageManifestV1 NormalizeManifest(TaskPackageManifestV1 manifest) => manifest with
    {
        PackageHash = PlaceholderHash,
        RequiredCapabilities = Sorted(manifest.RequiredCapabilities),
        RequiredPlugins = Sorted(manifest.RequiredPlugins),
        RequiredPluginActions = Sorted(manifest.RequiredPluginActions),
        RequiredExternalActionScopes = Sorted(manifest.RequiredExternalActionScopes),
        Files = manifest.Files.OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToArray()
    };

    /// <summary>
    /// Ordinal comparison ignores culture, so the order is the same on every machine, and
    /// duplicates are kept; for example b, B, a sorts to B, a, b because uppercase code points come
    /// first.
    /// </summary>
    private static string[] Sorted(IEnumerable<string> values) => values.OrderBy(value => value, StringComparer.Ordinal).ToArray();
}
