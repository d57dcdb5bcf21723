/*
 * Computes SHA-256 digests over canonical JSON for each part of a signed result package and for
 * the package itself. Each part is validated, and its collections are sorted ordinally, so input
 * order never changes a digest. Every payload is wrapped with its own domain string, so identical
 * payloads of different kinds hash differently. The package hash takes the three part hashes as
 * inputs, so callers compute those first.
 */
using System.Linq;

namespace ElnoRa.Core;

public static class SignedResultPackageDigests
{
    /// <summary>
    /// Written into the result's PackageHash before hashing, so the package digest cannot depend on
    /// its own value.
    /// </summary>
    public const string PlaceholderPackageHash =
        "sha256:0000000000000000000000000000000000000000000000000000000000000000";

    private const string ArtifactDomain = "ElnoRa.SignedProtocolV1/SignedResultArtifactManifest";
    private const string EvidenceDomain = "ElnoRa.SignedProtocolV1/SignedResultEvidence";
    private const string ExternalActionDomain = "ElnoRa.SignedProtocolV1/SignedResultExternalActionReceipts";
    private const string PackageDomain = "ElnoRa.SignedProtocolV1/SignedResultPackage";

    public static string ComputeArtifactManifestHash(SignedResultArtifactManifestV1 manifest)
    {
        SignedResultPackageValidator.Validate(manifest);
        // The `with` copy leaves the caller's manifest unsorted; only the hashed copy is ordered
        // by RelativeName.
        var ordered = manifest with
        {
            Artifacts = manifest.Artifacts
                .OrderBy(item => item.RelativeName, System.StringComparer.Ordinal)
                .ToArray(),
        };
        return DomainHash(ArtifactDomain, ordered);
    }

    public static string ComputeEvidenceBundleHash(SignedResultEvidenceBundleV1 evidence)
    {
        SignedResultPackageValidator.Validate(evidence);
        return DomainHash(EvidenceDomain, evidence);
    }

    public static string? ComputeExternalActionReceiptHash(
        System.Collections.Generic.IReadOnlyList<SignedExternalActionReceiptSummaryV1> receipts)
    {
        SignedResultPackageValidator.Validate(receipts);
        // An empty receipt list yields null rather than a hash of an empty array;
        // ComputePackageHash accepts that null.
        if (receipts.Count == 0)
        {
            return null;
        }

        // Receipts sharing an ActionId are ordered by AttemptId, so retries of one action still
        // hash deterministically.
        var ordered = receipts
            .OrderBy(item => item.ActionId, System.StringComparer.Ordinal)
            .ThenBy(item => item.AttemptId, System.StringComparer.Ordinal)
            .ToArray();
        return DomainHash(ExternalActionDomain, ordered);
    }

    public static string ComputePackageHash(
        SignedResultV1 result,
        string artifactManifestHash,
        string evidenceBundleHash,
        string? externalActionReceiptHash)
    {
        // Validation runs on this normalized copy, so it sees the placeholder hash and the sorted
        // summaries.
        var canonicalResult = result with
        {
            PackageHash = PlaceholderPackageHash,
            ArtifactSummaries = result.ArtifactSummaries
                .OrderBy(item => item.RelativeName, System.StringComparer.Ordinal)
                .ToArray(),
        };
        SignedProtocolValidator.Validate(canonicalResult);
        var preimage = new SignedResultPackageHashPreimageV1
        {
            Result = canonicalResult,
            ArtifactManifestHash = artifactManifestHash,
            EvidenceBundleHash = evidenceBundleHash,
            ExternalActionReceiptHash = externalActionReceiptHash,
        };
        return DomainHash(PackageDomain, preimage);
    }

    private static string DomainHash<T>(string domain, T payload)
    {
        // The digest covers both Domain and Payload, so the same payload gives a different hash
        // under each domain constant.
        return SignedProtocolCanonicalJson.Sha256(new SignedProtocolDigestEnvelopeV1<T>
        {
            Domain = domain,
            Payload = payload,
        });
    }

    private sealed record SignedResultPackageHashPreimageV1
    {
        [System.Text.Json.Serialization.JsonRequired]
        public required SignedResultV1 Result { get; init; }

        [System.Text.Json.Serialization.JsonRequired]
        public required string ArtifactManifestHash { get; init; }

        [System.Text.Json.Serialization.JsonRequired]
        public required string EvidenceBundleHash { get; init; }

        /// <summary>
        /// This field has no JsonRequired attribute, since it may legitimately be null when there
        /// are no receipts.
        /// </summary>
        public required string? ExternalActionReceiptHash { get; init; }
    }
}
