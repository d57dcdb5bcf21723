/*
 * Records for a resolved release: component specs mapped to full paths, and files keyed to their
 * verified SHA-256 and size.
 */
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Application;

public sealed record ResolvedComponent(ComponentSpec Spec, string FullPath);
public sealed record VerifiedPackageFile(string Sha256, long Size);

public sealed record ResolvedRelease(string Root, string ManifestPath, ProductManifest Manifest, IReadOnlyDictionary<string, ResolvedComponent> Components, IReadOnlyDictionary<string, VerifiedPackageFile> VerifiedFiles);
