/*
 * Builds, signs, verifies and installs .oftask task packages. Each package is a ZIP archive
 * holding a canonical manifest, a task definition, a requirements file, extra files and an ES256
 * signature over a payload that ties the publisher key to the package and definition hashes.
 * Export writes and signs an archive into a temporary file, reads it back through the same
 * PreparePackage path that import uses, verifies the signature and only then moves it into place.
 * Import and inspection extract into a fresh staging directory under size, ratio, path and link
 * limits, then match every entry against the signed file table before consulting the repository's
 * publisher trust records. Import quarantines archives from unknown, revoked or failing keys, and
 * rejects version conflicts and missing dependencies. Otherwise it moves the staging directory to
 * a folder named by the package hash and saves ledger rows and evidence in the repository.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ElnoRa.Core;
using ElnoRa.Licensing;

namespace ElnoRa.Infrastructure;

public sealed partial class SignedTaskPackageService
{
    /// <summary>
    /// Ceiling on the number of ZIP entries, checked before any entry is extracted.
    /// </summary>
    private const int MaximumArchiveEntries = 2002;
    /// <summary>
    /// Largest accepted archive file on disk, 100 MiB; empty files are also refused.
    /// </summary>
    private const long MaximumArchiveBytes = 104857600;
    /// <summary>
    /// Largest single entry, 50 MiB, enforced both on the declared length and on the bytes actually
    /// streamed out.
    /// </summary>
    private const long MaximumEntryBytes = 52428800;
    /// <summary>
    /// Ceiling on the running sum of declared entry lengths, 500 MiB, so many entries each under
    /// the per-entry limit still can't fill the disk.
    /// </summary>
    private const long MaximumExpandedBytes = 524288000;
    private const int MaximumCompressionRatio = 100;
    private readonly ElnoRaPaths _paths;
    private readonly ElnoRaRepository _repository;

    public SignedTaskPackageService(ElnoRaPaths paths, ElnoRaRepository repository)
    {
        _paths = paths;
        _repository = repository;
        // The managed roots are created first because EnsureManagedRootsSafe reads their
        // attributes, and File.GetAttributes throws on a path that doesn't exist.
        _paths.EnsureCreated();
        // ResolveInside only compares path strings, so a managed root that is itself a link could
        // send staged or installed files elsewhere; construction fails with
        // TASK_PACKAGE_PATH_UNSAFE in that case.
        EnsureManagedRootsSafe();
    }

    /// <summary>
    /// Saves a publisher key as Trusted, keyed by publisher id and key id as RevokePublisher and
    /// import look it up.
    /// </summary>
    public SignedTaskPublisherRecordV1 TrustPublisher(string publisherId, Es256PublicJwk publicKey, DateTimeOffset trustedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        var record = new SignedTaskPublisherRecordV1
        {
            PublisherId = publisherId,
            KeyId = publicKey.KeyId,
            PublicKeyThumbprint = ComputePublisherThumbprint(publicKey),
            Curve = publicKey.Curve,
            X = publicKey.X,
            Y = publicKey.Y,
            TrustState = SignedTaskPublisherTrustState.Trusted,
            TrustedAtUtc = trustedAtUtc
        };
        _repository.SaveSignedTaskPublisher(record);
        return record;
    }

    /// <summary>
    /// Marks an existing trusted key as Revoked and keeps its coordinates and thumbprint; throws
    /// InvalidOperationException when the pair is unknown instead of creating a record.
    /// </summary>
    public SignedTaskPublisherRecordV1 RevokePublisher(string publisherId, string keyId, DateTimeOffset revokedAtUtc)
    {
        var publisher = _repository.GetSignedTaskPublisher(publisherId, keyId) ?? throw new InvalidOperationException("Signed task publisher key is unknown.");
        // The with-expression copies the record, so TrustedAtUtc survives alongside the new
        // RevokedAtUtc.
        var revoked = publisher with { TrustState = SignedTaskPublisherTrustState.Revoked, RevokedAtUtc = revokedAtUtc };
        _repository.SaveSignedTaskPublisher(revoked);
        return revoked;
    }

    /// <summary>
    /// Signs and writes a new package, returning the full destination path. The destination must
    /// end in .oftask and must not exist yet; nothing is written there until the finished archive
    /// has been read back and its signature verified.
    /// </summary>
    public string ExportPackage(string outputPath, SignedTaskPackageExportRequestV1 request, ECDsa publisherPrivateKey)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(publisherPrivateKey);
        var destination = Path.GetFullPath(outputPath);
        if (!Path.GetExtension(destination).Equals(".oftask", StringComparison.OrdinalIgnoreCase) || File.Exists(destination))
        {
            throw new InvalidDataException("Signed task export requires a new .oftask destination.");
        }

        // Creating the parent up front lets the temporary file sit in the same folder as the
        // destination, so the final File.Move is a rename within one directory.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        SignedProtocolValidator.Validate(request.TaskDefinition);
        if (request.Manifest is null || request.TaskDefinition is null || request.AdditionalFiles is null || request.SignedAtUtc == default)
        {
            throw new InvalidDataException("Signed task export request is incomplete.");
        }

        // Empty identity strings would produce a manifest that import can't match to a trust
        // record or ledger row, so they are refused before any hashing.
        if (request.Manifest.PublisherId.Length == 0 || request.Manifest.PublisherKeyId.Length == 0 || request.Manifest.PackageId.Length == 0)
        {
            throw new InvalidDataException("Signed task package identity is required.");
        }

        var definitionJson = SignedProtocolCanonicalJson.Canonicalize(request.TaskDefinition);
        var definitionHash = SignedProtocolDigests.ComputeTaskDefinitionHash(request.TaskDefinition);
        // Manifest fields that describe the task are always overwritten from the definition, so a
        // caller can't sign a manifest whose engine, capabilities or risk level disagree with the
        // definition it ships.
        var manifest = request.Manifest with
        {
            TaskDefinitionId = request.TaskDefinition.TaskDefinitionId,
            TaskVersion = request.TaskDefinition.TaskVersion,
            TaskDefinitionHash = definitionHash,
            RequiredEngine = request.TaskDefinition.RequiredEngine,
            RequiredCapabilities = request.TaskDefinition.RequiredCapabilities,
            RequiredPluginActions = request.TaskDefinition.RequiredPluginActions,
            RequiredExternalActionScopes = request.TaskDefinition.RequiredExternalActionScopes,
            RiskLevel = request.TaskDefinition.RiskLevel,
            ContainsBusinessData = false
        };
        // The case-insensitive comparer makes "Data.json" and "data.json" one key, so the second
        // one fails TryAdd below; extraction uses the same comparer, which keeps export and import
        // consistent on case-insensitive file systems.
        var files = new Dictionary<string, byte[]>(PackagePathComparer)
        {
            ["task-definition.json"] = Encoding.UTF8.GetBytes(definitionJson)
        };
        var requirements = BuildRequirements(manifest);
        // requirements.json repeats the manifest's dependency fields; on import RequirementsMatch
        // compares the two set by set, so both must come from the same manifest.
        var requirementsBytes = Encoding.UTF8.GetBytes(SignedTaskPackageProtocolV1.SerializeCanonical(requirements));
        files["requirements.json"] = requirementsBytes;
        foreach (var (path, bytes) in request.AdditionalFiles)
        {
            // Extra files may not reuse any of the four control names, so callers can't replace
            // the generated definition or requirements; a null byte array or a duplicate path
            // fails the export as TASK_PACKAGE_PATH_UNSAFE.
            if (!IsSafePackagePath(path) || IsControlFile(path) || bytes is null || !files.TryAdd(path, bytes))
            {
                Fail("TASK_PACKAGE_PATH_UNSAFE", "Signed task export contains an unsafe or duplicate path.");
            }
        }

        // Caller-supplied file entries are used only as metadata templates (content type,
        // executable flags, component fields); ToDictionary throws on two templates with the same
        // path under the case-insensitive comparer.
        var templates = (request.Manifest.Files ?? Array.Empty<TaskPackageFileV1>())
            .Where(file => file is not null)
            .ToDictionary(file => file.RelativePath, PackagePathComparer);
        // Ordinal ordering fixes the file table order, so the same inputs always produce the same
        // manifest and therefore the same package hash.
        var entries = files.OrderBy(static item => item.Key, StringComparer.Ordinal)
            .Select(item => BuildFileRecord(item.Key, item.Value, templates)).ToArray();
        var provisionalManifest = manifest with
        {
            PackageHash = "sha256:0000000000000000000000000000000000000000000000000000000000000000",
            ContainsExecutableAssets = entries.Any(static file => file.ExecutableAsset),
            Files = entries
        };
        // The package hash is computed over the manifest that already carries the final file table
        // and is then written back into it; ValidatePrepared recomputes it the same way on import
        // and requires equality.
        provisionalManifest = provisionalManifest with { PackageHash = SignedProtocolDigests.ComputeTaskPackageHash(provisionalManifest) };
        SignedProtocolValidator.Validate(provisionalManifest);

        var payload = BuildSignaturePayload(provisionalManifest, request.SignedAtUtc);
        var preimage = Encoding.UTF8.GetBytes(SignedTaskPackageProtocolV1.CanonicalizeSignaturePreimage(payload));
        // IEEE P1363 output for ES256 is r followed by s, 32 bytes each; a key on another curve
        // yields a different length and is refused on the next line.
        var signatureBytes = publisherPrivateKey.SignData(preimage, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (signatureBytes.Length != 64)
        {
            throw new CryptographicException("Publisher ES256 signature must be 64-byte P1363.");
        }

        var signature = new TaskPackageSignatureV1 { Payload = payload, Signature = StrictJws.EncodeBase64Url(signatureBytes) };
        // Example: destination /out/report.oftask gives /out/.report.<32 hex digits>.oftask; the
        // leading dot and random part keep partial writes away from the real name.
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, "." + Path.GetFileNameWithoutExtension(destination) + "." + Guid.NewGuid().ToString("N") + ".oftask");
        try
        {
            // CreateNew fails instead of overwriting if the random temporary name already exists.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false))
            {
                // Entries are written as manifest, then content files in the same ordinal order as
                // the file table, then signature; the inner using block must close the archive
                // before the file is read back.
                WriteEntry(archive, "manifest.json", Encoding.UTF8.GetBytes(SignedProtocolCanonicalJson.Canonicalize(provisionalManifest)));
                foreach (var (path, bytes) in files.OrderBy(static item => item.Key, StringComparer.Ordinal))
                {
                    WriteEntry(archive, path, bytes);
                }
                WriteEntry(archive, "signature.json", Encoding.UTF8.GetBytes(SignedTaskPackageProtocolV1.SerializeCanonical(signature)));
            }

            // The round trip runs the same checks an importer would: limits, file table, digests,
            // validity window and signature against the public half of the signing key.
            var staging = CreateStagingDirectory();
            try
            {
                var prepared = PreparePackage(temporary, staging);
                // The public key is taken from the private key given to this call, so a package
                // signed with a key whose id doesn't match PublisherKeyId fails in
                // VerifySignature.
                var exportedPublisher = StrictJws.ExportPublicJwk(provisionalManifest.PublisherKeyId, publisherPrivateKey);
                VerifySignature(prepared.Signature, exportedPublisher);
            }
            finally
            {
                TryDeleteDirectory(staging);
            }

            // File.Move without overwrite throws if the destination appeared after the first
            // check, and the catch below then removes the temporary file.
            File.Move(temporary, destination);
            return destination;
        }
        catch
        {
            TryDeleteFile(temporary);
            throw;
        }
    }

    /// <summary>
    /// Verifies and installs a package and always returns a result instead of throwing for the
    /// expected failure kinds: Quarantined for trust or signature problems, Rejected for conflicts,
    /// dependencies and format errors, Duplicate for an intact identical install, and Imported
    /// otherwise. Every outcome records evidence in the repository.
    /// </summary>
    public SignedTaskPackageImportResultV1 ImportPackage(string packagePath, SignedTaskPackageCompatibilityContextV1? compatibility = null)
    {
        var source = Path.GetFullPath(packagePath);
        // The archive hash is taken before preparation so rejection evidence can carry it even
        // when the archive can't be opened; a missing file leaves it empty.
        var sourceHash = File.Exists(source) ? FileSha256(source) : string.Empty;
        var staging = CreateStagingDirectory();
        PreparedPackage? prepared = null;
        try
        {
            prepared = PreparePackage(source, staging);
            var manifest = prepared.Manifest;
            var publisher = _repository.GetSignedTaskPublisher(manifest.PublisherId, manifest.PublisherKeyId);
            if (publisher is null)
            {
                // Unknown keys are kept in quarantine rather than installed, and the returned
                // install path is the quarantine copy.
                var quarantine = StoreQuarantineArchive(source, sourceHash);
                return RecordResult(prepared, SignedTaskPackageImportOutcome.Quarantined, SignedTaskPackageState.QuarantinedPublisherUnknown, "TASK_PACKAGE_PUBLISHER_UNTRUSTED", "Publisher key is not in the local trust store.", quarantine);
            }

            if (publisher.TrustState == SignedTaskPublisherTrustState.Revoked)
            {
                var quarantine = StoreQuarantineArchive(source, sourceHash);
                return RecordResult(prepared, SignedTaskPackageImportOutcome.Quarantined, SignedTaskPackageState.QuarantinedPublisherRevoked, "TASK_PACKAGE_PUBLISHER_REVOKED", "Publisher key is revoked.", quarantine);
            }

            try
            {
                var publicKey = new Es256PublicJwk(publisher.KeyId, publisher.Curve, publisher.X, publisher.Y);
                // The stored thumbprint is recomputed from the stored coordinates; a mismatch is
                // handled like a bad signature and quarantines the archive.
                if (ComputePublisherThumbprint(publicKey) != publisher.PublicKeyThumbprint)
                {
                    throw new CryptographicException("Publisher trust record thumbprint mismatch.");
                }
                VerifySignature(prepared.Signature, publicKey);
            }
            catch (Exception error) when (error is CryptographicException or LicenseTokenException)
            {
                var quarantine = StoreQuarantineArchive(source, sourceHash);
                return RecordResult(prepared, SignedTaskPackageImportOutcome.Quarantined, SignedTaskPackageState.QuarantinedSignatureInvalid, "TASK_PACKAGE_SIGNATURE_INVALID", SecretRedactor.Redact(error.Message), quarantine);
            }

            // Packages are identified by PackageHash, so re-importing the same signed content
            // lands here.
            var existing = _repository.GetSignedTaskPackage(manifest.PackageHash);
            if (existing is not null)
            {
                // A duplicate is reported only when the installed copy still matches its ledger
                // byte for byte; a tampered install is reported as a hash mismatch with the
                // ledger's state and no path.
                if (!InstalledPackageMatches(existing))
                {
                    return RecordResult(prepared, SignedTaskPackageImportOutcome.Rejected, existing.State, "TASK_PACKAGE_HASH_MISMATCH", "The installed immutable package no longer matches its ledger.", string.Empty);
                }

                return RecordResult(prepared, SignedTaskPackageImportOutcome.Duplicate, existing.State, "DUPLICATE", "The identical signed task package is already installed.", existing.InstallPath);
            }

            // Identity conflicts are other packages with the same package id, task definition id
            // and task version whose package or definition hash differs; one version can only ever
            // map to one signed content.
            var conflicts = _repository.FindSignedTaskPackageConflicts(manifest.PackageId, manifest.TaskDefinitionId, manifest.TaskVersion)
                .Where(existingPackage => existingPackage.PackageHash != manifest.PackageHash || existingPackage.TaskDefinitionHash != manifest.TaskDefinitionHash)
                .ToArray();
            if (conflicts.Length > 0)
            {
                return RecordResult(prepared, SignedTaskPackageImportOutcome.Rejected, null, "TASK_PACKAGE_VERSION_CONFLICT", "The same package/task identity and version has different signed content.", string.Empty);
            }

            // Callers may pass their own context; without one, the local plugin registry and host
            // version are used.
            var compatibilityReason = CheckCompatibility(prepared, compatibility ?? BuildLocalCompatibilityContext());
            if (compatibilityReason is not null)
            {
                return RecordResult(prepared, SignedTaskPackageImportOutcome.Rejected, null, "TASK_PACKAGE_DEPENDENCY_MISSING", compatibilityReason, string.Empty);
            }

            // Example: PackageHash "sha256:ab12..." installs to a directory named "ab12...", so
            // each distinct package has its own folder.
            var finalPath = ResolveInside(_paths.SignedTaskPackagesDirectory, manifest.PackageHash["sha256:".Length..]);
            if (Directory.Exists(finalPath))
            {
                // A folder with that name but no ledger row is refused rather than merged or
                // overwritten.
                Fail("TASK_PACKAGE_VERSION_CONFLICT", "An unregistered package directory already exists.");
            }
            Directory.Move(staging, finalPath);
            // Clearing the variable stops the finally block from deleting the staging path, which
            // is now the installed package.
            staging = string.Empty;
            var now = DateTimeOffset.UtcNow;
            var record = new SignedTaskPackageRecordV1
            {
                PackageId = manifest.PackageId,
                TaskDefinitionId = manifest.TaskDefinitionId,
                TaskVersion = manifest.TaskVersion,
                TaskDefinitionHash = manifest.TaskDefinitionHash,
                PackageHash = manifest.PackageHash,
                PublisherId = manifest.PublisherId,
                PublisherKeyId = manifest.PublisherKeyId,
                State = SignedTaskPackageState.ImportedUnbound,
                RiskLevel = manifest.RiskLevel,
                ContainsExecutableAssets = manifest.ContainsExecutableAssets,
                ArchiveSha256 = prepared.ArchiveSha256,
                InstallPath = finalPath,
                ManifestJson = prepared.ManifestJson,
                TaskDefinitionJson = prepared.TaskDefinitionJson,
                RequirementsJson = prepared.RequirementsJson,
                SignatureJson = prepared.SignatureJson,
                ImportedAtUtc = now
            };
            // New packages are always installed in the ImportedUnbound state; nothing here binds
            // or enables them.
            var evidence = CreateEvidence(prepared, SignedTaskPackageImportOutcome.Imported, SignedTaskPackageState.ImportedUnbound, "IMPORTED_UNBOUND", "Signature verified; package installed disabled and unbound.", now);
            try
            {
                // The package record, its file rows and the evidence are passed to one repository
                // call; if it throws, the moved directory is removed so no folder is left without
                // a ledger row.
                _repository.SaveSignedTaskPackageImport(record, manifest.Files.Select(file => new SignedTaskPackageFileRecordV1
                {
                    PackageHash = manifest.PackageHash,
                    RelativePath = file.RelativePath,
                    ContentType = file.ContentType,
                    Size = file.Size,
                    Sha256 = file.Sha256,
                    ExecutableAsset = file.ExecutableAsset
                }).ToArray(), evidence);
            }
            catch
            {
                TryDeleteDirectory(finalPath);
                throw;
            }

            return new SignedTaskPackageImportResultV1 { Outcome = SignedTaskPackageImportOutcome.Imported, State = SignedTaskPackageState.ImportedUnbound, StableCode = "IMPORTED_UNBOUND", PackageHash = manifest.PackageHash, InstallPath = finalPath };
        }
        catch (Exception error) when (error is SignedProtocolException or InvalidDataException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException or CryptographicException)
        {
            // Protocol errors keep their own code; other crypto errors map to
            // TASK_PACKAGE_SIGNATURE_INVALID, access denials to TASK_PACKAGE_PATH_UNSAFE, and
            // everything else, for example an IOException or malformed JSON, to
            // TASK_PACKAGE_SCHEMA_UNSUPPORTED.
            var code = error is SignedProtocolException protocol ? protocol.Code : error is CryptographicException ? "TASK_PACKAGE_SIGNATURE_INVALID" : error is UnauthorizedAccessException ? "TASK_PACKAGE_PATH_UNSAFE" : "TASK_PACKAGE_SCHEMA_UNSUPPORTED";
            // If preparation never finished, the manifest is unavailable, so evidence carries only
            // the archive hash, code and redacted message.
            var evidence = prepared is null
                ? new SignedTaskPackageImportEvidenceV1 { ArchiveSha256 = sourceHash, Outcome = SignedTaskPackageImportOutcome.Rejected, StableCode = code, Summary = SecretRedactor.Redact(error.Message), RecordedAtUtc = DateTimeOffset.UtcNow }
                : CreateEvidence(prepared, SignedTaskPackageImportOutcome.Rejected, null, code, SecretRedactor.Redact(error.Message), DateTimeOffset.UtcNow);
            _repository.RecordSignedTaskImportEvidence(evidence);
            return new SignedTaskPackageImportResultV1 { Outcome = SignedTaskPackageImportOutcome.Rejected, StableCode = code, PackageHash = prepared?.Manifest.PackageHash ?? string.Empty };
        }
        finally
        {
            // The staging path is empty after a successful install, so only unused staging
            // directories are deleted.
            if (staging.Length > 0)
            {
                TryDeleteDirectory(staging);
            }
        }
    }

    /// <summary>
    /// Reports what a package contains and whether its signature verifies, without quarantining or
    /// writing anything to the ledgers. The staging directory is always removed afterwards.
    /// </summary>
    public SignedTaskPackageInspectionV1 InspectPackage(string packagePath)
    {
        var staging = CreateStagingDirectory();
        try
        {
            var prepared = PreparePackage(packagePath, staging);
            var publisher = _repository.GetSignedTaskPublisher(prepared.Manifest.PublisherId, prepared.Manifest.PublisherKeyId);
            string publisherStatus;
            string signatureStatus;
            // For an unknown or revoked key the signature isn't checked at all, and the status
            // strings say so instead of reporting a failure.
            if (publisher is null)
            {
                publisherStatus = "Unknown";
                signatureStatus = "NotVerifiedPublisherUnknown";
            }
            else if (publisher.TrustState == SignedTaskPublisherTrustState.Revoked)
            {
                publisherStatus = "Revoked";
                signatureStatus = "NotVerifiedPublisherRevoked";
            }
            else
            {
                var publicKey = new Es256PublicJwk(publisher.KeyId, publisher.Curve, publisher.X, publisher.Y);
                if (ComputePublisherThumbprint(publicKey) != publisher.PublicKeyThumbprint)
                {
                    // Unlike import, a thumbprint or signature failure here propagates to the
                    // caller as an exception.
                    throw new CryptographicException("Publisher trust record thumbprint mismatch.");
                }
                VerifySignature(prepared.Signature, publicKey);
                publisherStatus = "Trusted";
                signatureStatus = "Verified";
            }

            return new SignedTaskPackageInspectionV1
            {
                PackageId = prepared.Manifest.PackageId,
                PackageHash = prepared.Manifest.PackageHash,
                TaskDefinitionId = prepared.Manifest.TaskDefinitionId,
                TaskVersion = prepared.Manifest.TaskVersion,
                DisplayName = prepared.Definition.DisplayName,
                PublisherId = prepared.Manifest.PublisherId,
                PublisherKeyId = prepared.Manifest.PublisherKeyId,
                PublisherStatus = publisherStatus,
                SignatureStatus = signatureStatus,
                RiskLevel = prepared.Manifest.RiskLevel,
                RequiredEngine = prepared.Manifest.RequiredEngine,
                ContainsExecutableAssets = prepared.Manifest.ContainsExecutableAssets,
                ContainsBusinessData = prepared.Manifest.ContainsBusinessData,
                RequiredPlugins = prepared.Manifest.RequiredPlugins,
                RequiredPluginActions = prepared.Manifest.RequiredPluginActions,
                RequiredExternalActionScopes = prepared.Manifest.RequiredExternalActionScopes,
                ResourceSlots = prepared.Definition.ResourceSlots.Select(static slot => $"{slot.Key}: {slot.Kind}/{slot.Access}/{slot.CreatePolicy}").Order(StringComparer.Ordinal).ToArray(),
                Files = prepared.Manifest.Files.OrderBy(static file => file.RelativePath, StringComparer.Ordinal).Select(static file => $"{file.RelativePath} ({file.Size} bytes, executable={file.ExecutableAsset})").ToArray()
            };
        }
        finally
        {
            TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Returns the key thumbprint in the same "sha256:" plus lowercase hex form as file digests.
    /// The thumbprint from Es256JwkThumbprints.Compute is base64url, so it is decoded before hex
    /// encoding.
    /// </summary>
    public static string ComputePublisherThumbprint(Es256PublicJwk publicKey)
    {
        var thumbprint = Es256JwkThumbprints.Compute(publicKey);
        return "sha256:" + Convert.ToHexString(StrictJws.DecodeBase64Url(thumbprint)).ToLowerInvariant();
    }

    /// <summary>
    /// Opens, extracts and fully validates an archive into the given staging directory, without any
    /// trust decision. Checks run in order: file and extension, archive size, archive hash,
    /// extraction limits, links, the four required entries, strict decoding and parsing, and
    /// finally ValidatePrepared. The canonical JSON strings it returns are what the ledger stores
    /// and what InstalledPackageMatches later compares against.
    /// </summary>
    private PreparedPackage PreparePackage(string packagePath, string staging)
    {
        var package = Path.GetFullPath(packagePath);
        if (!File.Exists(package) || !Path.GetExtension(package).Equals(".oftask", StringComparison.OrdinalIgnoreCase))
        {
            throw new FileNotFoundException("Signed task package is unavailable.", package);
        }
        var inputInfo = new FileInfo(package);
        // A zero-byte file or one over MaximumArchiveBytes fails before the ZIP reader touches it.
        if (inputInfo.Length <= 0 || inputInfo.Length > MaximumArchiveBytes)
        {
            Fail("TASK_PACKAGE_SIZE_LIMIT", "Archive size limit exceeded.");
        }
        var archiveHash = FileSha256(package);
        var extracted = ExtractPackage(package, staging);
        // This runs after extraction because files are created by this process; a link appearing
        // in staging afterwards would still be caught here.
        ValidateNoReparsePoints(staging);
        foreach (var required in new[] { "manifest.json", "task-definition.json", "requirements.json", "signature.json" })
        {
            if (!extracted.ContainsKey(required)) Fail("TASK_PACKAGE_SCHEMA_UNSUPPORTED", "Required package entry is missing: " + required);
        }
        var manifestJson = ReadProtocolText(extracted["manifest.json"].Path);
        var definitionJson = ReadProtocolText(extracted["task-definition.json"].Path);
        var requirementsJson = ReadProtocolText(extracted["requirements.json"].Path);
        var signatureJson = ReadProtocolText(extracted["signature.json"].Path);
        var manifest = SignedProtocolJson.DeserializeStrict<TaskPackageManifestV1>(manifestJson);
        var definition = SignedProtocolJson.DeserializeStrict<PortableTaskDefinitionV1>(definitionJson);
        var requirements = SignedTaskPackageProtocolV1.DeserializeStrict<TaskPackageRequirementsV1>(requirementsJson);
        var signature = SignedTaskPackageProtocolV1.DeserializeStrict<TaskPackageSignatureV1>(signatureJson);
        ValidatePrepared(manifest, definition, requirements, signature, extracted);
        // Stored JSON is re-canonicalized from the parsed objects, not copied from the archive
        // bytes, so formatting differences in the archive don't reach the ledger.
        return new PreparedPackage(manifest, definition, requirements, signature, SignedProtocolCanonicalJson.Canonicalize(manifest), SignedProtocolCanonicalJson.Canonicalize(definition), SignedTaskPackageProtocolV1.SerializeCanonical(requirements), SignedTaskPackageProtocolV1.SerializeCanonical(signature), archiveHash);
    }

    /// <summary>
    /// Extracts every entry into staging and returns a map from archive path to extracted file,
    /// size and digest. The map uses the case-insensitive path comparer, so paths differing only by
    /// case count as duplicates. Any violation throws a SignedProtocolException, and files already
    /// written stay in staging for the caller to delete.
    /// </summary>
    private static Dictionary<string, ExtractedEntry> ExtractPackage(string package, string staging)
    {
        var entries = new Dictionary<string, ExtractedEntry>(PackagePathComparer);
        long expandedTotal = 0;
        using var archive = ZipFile.OpenRead(package);
        if (archive.Entries.Count > MaximumArchiveEntries)
        {
            Fail("TASK_PACKAGE_SIZE_LIMIT", "Archive entry limit exceeded.");
        }

        foreach (var entry in archive.Entries)
        {
            var rawName = entry.FullName;
            // Directory entries are refused outright, so archives must list files only. TryAdd
            // with a null value reserves the name so a later duplicate is caught before it is
            // written; the real value is set after extraction.
            if (rawName.EndsWith("/", StringComparison.Ordinal) || !IsSafePackagePath(rawName) || !entries.TryAdd(rawName, null!))
            {
                Fail("TASK_PACKAGE_PATH_UNSAFE", "Archive path is unsafe.");
            }
            // The upper 16 bits of the external attributes hold Unix mode bits; file type 0xA000
            // is a symbolic link, and 0x400 in the low bits is the Windows reparse-point
            // attribute.
            int unixMode = (int)((entry.ExternalAttributes >> 16) & 0xF000);
            if ((entry.ExternalAttributes & 0x400) != 0 || unixMode == 0xA000) Fail("TASK_PACKAGE_PATH_UNSAFE", "Archive links and reparse points are forbidden.");
            long declared = entry.Length;
            // Checks the declared length, a stored length with no compressed bytes, and the
            // expansion ratio with integer division. Example: 1,000,000 bytes from 5,000
            // compressed gives 200 and fails; 10,099 from 100 gives 100 and passes.
            if (declared < 0 || declared > MaximumEntryBytes || entry.CompressedLength == 0 && entry.Length > 0 || entry.CompressedLength > 0 && entry.Length / entry.CompressedLength > 100) Fail("TASK_PACKAGE_SIZE_LIMIT", "Archive ratio or size limit exceeded.");
            // checked makes an overflowing sum throw instead of wrapping to a small value that
            // would pass the total limit.
            expandedTotal = checked(expandedTotal + entry.Length);
            if (expandedTotal > MaximumExpandedBytes) Fail("TASK_PACKAGE_SIZE_LIMIT", "Expanded archive size exceeded.");
            // Paths are resolved under staging and checked for escape even though
            // IsSafePackagePath already ran, so a name that normalizes outside staging is still
            // refused.
            var fullPath = ResolveInside(staging, rawName);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            long actual = 0;
            using (var source = entry.Open())
            using (var destination = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    actual = checked(actual + read);
                    // The declared length comes from the archive header, so the streamed byte
                    // count is checked as the data arrives and extraction stops as soon as it goes
                    // past the header value.
                    if (actual > MaximumEntryBytes || actual > entry.Length)
                    {
                        Fail("TASK_PACKAGE_SIZE_LIMIT", "Archive entry expanded beyond its declared size.");
                    }
                    destination.Write(buffer, 0, read);
                }
            }
            // Output shorter than declared also fails, so the recorded size always equals the
            // header value.
            if (actual != entry.Length)
            {
                Fail("TASK_PACKAGE_HASH_MISMATCH", "Archive entry size changed.");
            }
            entries[rawName] = new ExtractedEntry(fullPath, actual, FileSha256(fullPath));
        }
        return entries;
    }

    /// <summary>
    /// Ties the extracted files, definition, requirements and signature payload to the manifest.
    /// Any mismatch throws with a stable code. The signature itself is not checked here; that needs
    /// a trusted key.
    /// </summary>
    private static void ValidatePrepared(TaskPackageManifestV1 manifest, PortableTaskDefinitionV1 definition, TaskPackageRequirementsV1 requirements, TaskPackageSignatureV1 signature, IReadOnlyDictionary<string, ExtractedEntry> entries)
    {
        var declared = manifest.Files.ToDictionary(static file => file.RelativePath, PackagePathComparer);
        // Only manifest.json and signature.json are outside the file table, so
        // task-definition.json, requirements.json and every extra file must be listed in it.
        var contentPaths = entries.Keys.Where(path => !path.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) && !path.Equals("signature.json", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Equal counts plus every path being declared means the two sets match exactly, because
        // both sides use the same case-insensitive keys.
        if (contentPaths.Length != declared.Count || contentPaths.Any(path => !declared.ContainsKey(path)))
        {
            Fail("TASK_PACKAGE_HASH_MISMATCH", "Archive entries do not exactly match the signed file table.");
        }
        foreach (var file in manifest.Files)
        {
            var entry = entries[file.RelativePath];
            if (entry.Size != file.Size || entry.Sha256 != file.Sha256)
            {
                Fail("TASK_PACKAGE_HASH_MISMATCH", "A package file does not match its signed size or digest.");
            }
        }
        var definitionHash = SignedProtocolDigests.ComputeTaskDefinitionHash(definition);
        var computedPackageHash = SignedProtocolDigests.ComputeTaskPackageHash(manifest);
        // Both hashes are recomputed from parsed content rather than read from the manifest alone,
        // and the manifest's task id and version must equal the definition's.
        if (manifest.TaskDefinitionHash != definitionHash || manifest.PackageHash != computedPackageHash || manifest.TaskDefinitionId != definition.TaskDefinitionId || manifest.TaskVersion != definition.TaskVersion)
        {
            Fail("TASK_PACKAGE_HASH_MISMATCH", "Task definition or package digest does not match the manifest.");
        }
        if (!RequirementsMatch(manifest, requirements))
        {
            Fail("TASK_PACKAGE_DEPENDENCY_MISSING", "requirements.json does not match the signed manifest.");
        }
        var payload = signature.Payload;
        // Each field of the signed payload must equal the manifest, so a valid signature from one
        // package can't be attached to another.
        if (payload.PublisherId != manifest.PublisherId || payload.PublisherKeyId != manifest.PublisherKeyId || payload.PackageId != manifest.PackageId || payload.TaskDefinitionId != manifest.TaskDefinitionId || payload.TaskVersion != manifest.TaskVersion || payload.TaskDefinitionHash != manifest.TaskDefinitionHash || payload.PackageHash != manifest.PackageHash)
        {
            Fail("TASK_PACKAGE_SIGNATURE_INVALID", "Signature payload does not match the task package manifest.");
        }
        var createdAt = DateTimeOffset.Parse(manifest.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        var signedAt = DateTimeOffset.Parse(payload.SignedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        var now = DateTimeOffset.UtcNow;
        // Five minutes of clock skew is allowed. Example: createdAt at now plus 3 minutes passes,
        // at now plus 6 minutes fails. The signature can't predate creation, and when an expiry
        // exists, both signing after it and importing after it fail.
        if (createdAt > now.AddMinutes(5) || signedAt > now.AddMinutes(5) || signedAt < createdAt || (manifest.ExpiresAt is { } expiry && (signedAt > DateTimeOffset.Parse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) || DateTimeOffset.UtcNow > DateTimeOffset.Parse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))))
        {
            Fail("TASK_PACKAGE_SIGNATURE_INVALID", "Task package signature is outside the manifest validity window.");
        }
    }

    /// <summary>
    /// Returns true only if the install folder exists, isn't a link, its four control files
    /// canonicalize to the stored JSON and every file listed in the ledger matches in size and
    /// digest. Read or parse failures of the listed kinds also return false.
    /// </summary>
    private bool InstalledPackageMatches(SignedTaskPackageRecordV1 package)
    {
        try
        {
            if (!Directory.Exists(package.InstallPath) || (File.GetAttributes(package.InstallPath) & FileAttributes.ReparsePoint) != 0) return false;
            if (SignedProtocolCanonicalJson.CanonicalizeJson(ReadProtocolText(ResolveInside(package.InstallPath, "manifest.json"))) != package.ManifestJson
                || SignedProtocolCanonicalJson.CanonicalizeJson(ReadProtocolText(ResolveInside(package.InstallPath, "task-definition.json"))) != package.TaskDefinitionJson
                || SignedProtocolCanonicalJson.CanonicalizeJson(ReadProtocolText(ResolveInside(package.InstallPath, "requirements.json"))) != package.RequirementsJson
                || SignedProtocolCanonicalJson.CanonicalizeJson(ReadProtocolText(ResolveInside(package.InstallPath, "signature.json"))) != package.SignatureJson) return false;
            foreach (var expected in _repository.ListSignedTaskPackageFiles(package.PackageHash))
            {
                var file = ResolveInside(package.InstallPath, expected.RelativePath);
                var info = new FileInfo(file);
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length != expected.Size || FileSha256(file) != expected.Sha256) return false;
            }
            return true;
        }
        catch (Exception error) when (error is SignedProtocolException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the P-256 public key from its base64url coordinates and checks the signature over
    /// the canonical payload preimage; any failure throws CryptographicException.
    /// </summary>
    private static void VerifySignature(TaskPackageSignatureV1 signature, Es256PublicJwk publicKey)
    {
        // The key must carry the key id that the payload names, so a trusted key for a different
        // id can't verify this package.
        if (publicKey.KeyId != signature.Payload.PublisherKeyId || publicKey.Curve != "P-256") throw new CryptographicException("Publisher key identity is invalid.");
        var x = StrictJws.DecodeBase64Url(publicKey.X);
        var y = StrictJws.DecodeBase64Url(publicKey.Y);
        var bytes = StrictJws.DecodeBase64Url(signature.Signature);
        // P-256 coordinates are 32 bytes each and a P1363 signature is 64, so other lengths are
        // refused before the key is built.
        if (x.Length != 32 || y.Length != 32 || bytes.Length != 64) throw new CryptographicException("Publisher ES256 key or signature size is invalid.");
        using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
        var preimage = Encoding.UTF8.GetBytes(SignedTaskPackageProtocolV1.CanonicalizeSignaturePreimage(signature.Payload));
        if (!ecdsa.VerifyData(preimage, bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new CryptographicException("Publisher ES256 signature is invalid.");
    }

    /// <summary>
    /// Records evidence for a non-installing outcome and builds the matching result; the state is
    /// null where no ledger state applies.
    /// </summary>
    private SignedTaskPackageImportResultV1 RecordResult(PreparedPackage prepared, SignedTaskPackageImportOutcome outcome, SignedTaskPackageState? state, string stableCode, string summary, string installPath)
    {
        _repository.RecordSignedTaskImportEvidence(CreateEvidence(prepared, outcome, state, stableCode, summary, DateTimeOffset.UtcNow));
        return new SignedTaskPackageImportResultV1 { Outcome = outcome, State = state, StableCode = stableCode, PackageHash = prepared.Manifest.PackageHash, InstallPath = installPath };
    }

    private static SignedTaskPackageImportEvidenceV1 CreateEvidence(PreparedPackage prepared, SignedTaskPackageImportOutcome outcome, SignedTaskPackageState? state, string stableCode, string summary, DateTimeOffset recordedAtUtc) => new()
    {
        ArchiveSha256 = prepared.ArchiveSha256,
        PackageId = prepared.Manifest.PackageId,
        TaskDefinitionId = prepared.Manifest.TaskDefinitionId,
        TaskVersion = prepared.Manifest.TaskVersion,
        PackageHash = prepared.Manifest.PackageHash,
        PublisherId = prepared.Manifest.PublisherId,
        PublisherKeyId = prepared.Manifest.PublisherKeyId,
        Outcome = outcome,
        State = state,
        StableCode = stableCode,
        Summary = summary,
        RecordedAtUtc = recordedAtUtc
    };

    /// <summary>
    /// Returns the first unmet requirement as a message, or null when everything is available.
    /// Versions are compared with System.Version, so components compare as numbers: host 1.10.0
    /// meets a requirement of 1.2, and an unparsable version on either side fails.
    /// </summary>
    private static string? CheckCompatibility(PreparedPackage package, SignedTaskPackageCompatibilityContextV1 context)
    {
        if (!Version.TryParse(context.HostVersion, out var host) || !Version.TryParse(package.Manifest.RequiredElnoRaVersion, out var required) || host < required)
        {
            return "Required ElnoRa version is unavailable.";
        }
        if (!context.AvailableEngines.Contains(package.Manifest.RequiredEngine))
        {
            return "Required Office engine is unavailable.";
        }
        // Except with an ordinal comparer lists required names missing from the context; any
        // leftover name makes the package incompatible.
        if (package.Manifest.RequiredCapabilities.Except(context.AvailableCapabilities, StringComparer.Ordinal).Any()
            || package.Manifest.RequiredPlugins.Except(context.AvailablePlugins, StringComparer.Ordinal).Any()
            || package.Manifest.RequiredPluginActions.Except(context.AvailablePluginActions, StringComparer.Ordinal).Any()
            || package.Manifest.RequiredExternalActionScopes.Except(context.AvailableExternalActionScopes, StringComparer.Ordinal).Any())
        {
            return "Required capability, plugin action, or external scope is unavailable.";
        }
        return null;
    }

    /// <summary>
    /// Builds a context from enabled plugins whose validation status is Valid, plus the current
    /// host version and a fixed capability list.
    /// </summary>
    private SignedTaskPackageCompatibilityContextV1 BuildLocalCompatibilityContext()
    {
        var plugins = _repository.ListPlugins().Where(plugin => plugin.IsEnabled && plugin.ValidationStatus == PluginValidationStatus.Valid).ToArray();
        var pluginKeys = new HashSet<string>(StringComparer.Ordinal);
        var actionKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var plugin in plugins)
        {
            pluginKeys.Add(plugin.Id);
            pluginKeys.Add(plugin.Id + "@" + plugin.Version);
            foreach (var action in plugin.Manifest.Actions ?? Array.Empty<PluginActionDefinition>())
            {
                actionKeys.Add(plugin.Id + "/" + action.Id);
                actionKeys.Add("plugin://" + plugin.Id + "/" + action.Id);
            }
        }
        return new SignedTaskPackageCompatibilityContextV1
        {
            HostVersion = ElnoRaVersion.Current.ToString(3),
            AvailableCapabilities = new HashSet<string>(new[] { "task.execute", "office.macro", "plugin.action" }, StringComparer.Ordinal),
            AvailablePlugins = pluginKeys,
            AvailablePluginActions = actionKeys
        };
    }

    /// <summary>
    /// Versions and engine compare as plain strings; the four lists compare as ordinal sets, so
    /// order and repeats don't matter.
    /// </summary>
    private static bool RequirementsMatch(TaskPackageManifestV1 manifest, TaskPackageRequirementsV1 requirements)
        => requirements.RequiredElnoRaVersion == manifest.RequiredElnoRaVersion
           && requirements.RequiredEngine == manifest.RequiredEngine
           && SetEquals(requirements.RequiredCapabilities, manifest.RequiredCapabilities)
           && SetEquals(requirements.RequiredPlugins, manifest.RequiredPlugins)
           && SetEquals(requirements.RequiredPluginActions, manifest.RequiredPluginActions)
           && SetEquals(requirements.RequiredExternalActionScopes, manifest.RequiredExternalActionScopes);

    private static bool SetEquals(IReadOnlyList<string> left, IReadOnlyList<string> right)
        => new HashSet<string>(left, StringComparer.Ordinal).SetEquals(right);

    private static TaskPackageRequirementsV1 BuildRequirements(TaskPackageManifestV1 manifest) => new()
    {
        RequiredElnoRaVersion = manifest.RequiredElnoRaVersion,
        RequiredEngine = manifest.RequiredEngine,
        RequiredCapabilities = manifest.RequiredCapabilities,
        RequiredPlugins = manifest.RequiredPlugins,
        RequiredPluginActions = manifest.RequiredPluginActions,
        RequiredExternalActionScopes = manifest.RequiredExternalActionScopes
    };

    /// <summary>
    /// SignedAt is always written in UTC with seven fractional digits and a Z suffix, so the same
    /// instant always produces the same preimage text.
    /// </summary>
    private static TaskPackageSignaturePayloadV1 BuildSignaturePayload(TaskPackageManifestV1 manifest, DateTimeOffset signedAtUtc) => new()
    {
        PublisherId = manifest.PublisherId,
        PublisherKeyId = manifest.PublisherKeyId,
        PackageId = manifest.PackageId,
        TaskDefinitionId = manifest.TaskDefinitionId,
        TaskVersion = manifest.TaskVersion,
        TaskDefinitionHash = manifest.TaskDefinitionHash,
        PackageHash = manifest.PackageHash,
        SignedAt = signedAtUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Size and digest always come from the actual bytes; a template only supplies metadata, and a
    /// file without one is non-executable with a content type guessed from its extension.
    /// </summary>
    private static TaskPackageFileV1 BuildFileRecord(string path, byte[] content, IReadOnlyDictionary<string, TaskPackageFileV1> templates)
    {
        templates.TryGetValue(path, out var optional);
        return new TaskPackageFileV1
        {
            RelativePath = path,
            ContentType = optional?.ContentType ?? ContentTypeFor(path),
            Size = content.LongLength,
            Sha256 = ByteSha256(content),
            ExecutableAsset = optional?.ExecutableAsset ?? false,
            ExecutableAssetKind = optional?.ExecutableAssetKind,
            ManagedAssetId = optional?.ManagedAssetId,
            ComponentVersion = optional?.ComponentVersion,
            ComponentManifestHash = optional?.ComponentManifestHash
        };
    }

    /// <summary>
    /// Extensions are lower-cased first, so ".XLSM" maps like ".xlsm"; anything unlisted is treated
    /// as opaque bytes.
    /// </summary>
    private static string ContentTypeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".json" => "application/json",
        ".js" => "text/javascript",
        ".bas" or ".cls" or ".frm" => "text/plain",
        ".xlsm" => "application/vnd.ms-excel.sheet.macroEnabled.12",
        ".xlam" => "application/vnd.ms-excel.addin.macroEnabled.12",
        ".xlsb" => "application/vnd.ms-excel.sheet.binary.macroEnabled.12",
        _ => "application/octet-stream"
    };

    private static void WriteEntry(ZipArchive archive, string name, byte[] content)
    {
        // Entries are stored uncompressed with a fixed timestamp, so the same inputs give the same
        // archive bytes, and stored entries stay well within the import ratio limit.
        var entry = archive.CreateEntry(name, CompressionLevel.NoCompression);
        entry.LastWriteTime = DeterministicZipTimestamp;
        using var stream = entry.Open();
        stream.Write(content, 0, content.Length);
    }

    private string CreateStagingDirectory()
    {
        // Each call gets its own random subdirectory, so concurrent imports don't share staging
        // files.
        var path = ResolveInside(_paths.SignedTaskStagingDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private void EnsureManagedRootsSafe()
    {
        foreach (var root in new[] { _paths.SignedTasksRoot, _paths.SignedTaskPackagesDirectory, _paths.SignedTaskQuarantineDirectory, _paths.SignedTaskStagingDirectory })
        {
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) Fail("TASK_PACKAGE_PATH_UNSAFE", "Signed task managed roots cannot be links or reparse points.");
        }
    }

    private static void ValidateNoReparsePoints(string root)
    {
        // The root and every entry below it are checked, including nested directories.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0 || Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Any(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
        {
            Fail("TASK_PACKAGE_PATH_UNSAFE", "Extracted package contains a link or reparse point.");
        }
    }

    private string StoreQuarantineArchive(string source, string archiveSha256)
    {
        // Naming by archive digest means the same archive quarantined twice maps to one file and
        // isn't copied again; without a digest, a random name is used.
        var fileName = (archiveSha256.StartsWith("sha256:", StringComparison.Ordinal) ? archiveSha256["sha256:".Length..] : Guid.NewGuid().ToString("N")) + ".oftask";
        var destination = ResolveInside(_paths.SignedTaskQuarantineDirectory, fileName);
        if (!File.Exists(destination)) File.Copy(source, destination, overwrite: false);
        return destination;
    }

    /// <summary>
    /// Reads raw bytes and decodes them strictly, so invalid UTF-8 becomes
    /// TASK_PACKAGE_SCHEMA_UNSUPPORTED instead of being silently replaced.
    /// </summary>
    private static string ReadProtocolText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException error)
        {
            throw new SignedProtocolException("TASK_PACKAGE_SCHEMA_UNSUPPORTED", "Package JSON must be strict UTF-8 without invalid sequences.", error);
        }
    }

    private static bool IsControlFile(string path) => path.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) || path.Equals("signature.json", StringComparison.OrdinalIgnoreCase) || path.Equals("task-definition.json", StringComparison.OrdinalIgnoreCase) || path.Equals("requirements.json", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts only relative forward-slash paths of at most 512 characters with no backslash or
    /// colon, and no empty, ".", or ".." segments. A segment can't end in a space or dot, or have a
    /// reserved Windows device name before its first dot. Example: "docs/CON.txt" fails on "CON",
    /// and "a//b" fails on its empty segment.
    /// </summary>
    private static bool IsSafePackagePath(string path) => !(string.IsNullOrWhiteSpace(path) || path.Length > 512 || path.StartsWith("/", StringComparison.Ordinal) || path.Contains('\\') || path.Contains(':')) && path.Split('/').All(segment => segment.Length > 0 && segment != "." && segment != ".." && !segment.EndsWith(' ') && !segment.EndsWith('.') && !ReservedWindowsNamePattern().IsMatch(segment.Split('.')[0]));

    [GeneratedRegex("^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReservedWindowsNamePattern();

    /// <summary>
    /// Maps a forward-slash relative path under root and fails if the normalized result leaves it.
    /// Example: "a/../../x" normalizes outside root and fails. The separator added to the root also
    /// keeps a sibling like "stage2" from passing as inside "stage". The prefix test ignores case.
    /// </summary>
    private static string ResolveInside(string root, string relative)
    {
        if (Path.IsPathRooted(relative)) throw new InvalidDataException("Package path must be relative.");
        var baseRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(baseRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(baseRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) Fail("TASK_PACKAGE_PATH_UNSAFE", "Package path escaped staging.");
        return full;
    }

    /// <summary>
    /// Reads the whole file into memory, which the entry and archive size limits keep bounded on
    /// the import path.
    /// </summary>
    private static string FileSha256(string path) => "sha256:" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
    private static string ByteSha256(byte[] bytes) => "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Cleanup swallows only I/O and access errors, so a failed delete never hides the exception
    /// that triggered it.
    /// </summary>
    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { } }
    private static void TryDeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { } }
    /// <summary>
    /// Every protocol failure goes through here, so callers see a SignedProtocolException whose
    /// Code is one of the stable TASK_PACKAGE_* strings.
    /// </summary>
    private static void Fail(string code, string message) => throw new SignedProtocolException(code, message, null);
    /// <summary>
    /// 1980-01-01 is the earliest date the ZIP format can store, and a fixed value keeps exported
    /// archives byte-identical.
    /// </summary>
    private static readonly DateTimeOffset DeterministicZipTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly StringComparer PackagePathComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Where an archive entry was written in staging, with its streamed byte count and digest.
    /// </summary>
    private sealed record ExtractedEntry(string Path, long Size, string Sha256);
    /// <summary>
    /// Parsed objects plus their canonical JSON strings and the archive digest, shared by export
    /// verification, import, inspection and evidence.
    /// </summary>
    private sealed record PreparedPackage(TaskPackageManifestV1 Manifest, PortableTaskDefinitionV1 Definition, TaskPackageRequirementsV1 Requirements, TaskPackageSignatureV1 Signature, string ManifestJson, string TaskDefinitionJson, string RequirementsJson, string SignatureJson, string ArchiveSha256);
}
