/*
 * Loads a release package's JSON product manifest, checks its structure, and for schema v3 checks
 * a publisher signature against a configured trust policy. It then checks each declared
 * component's hash, the runtime INI configuration, and every file listed in checksums.json.
 * LoadAndVerify runs these steps in a fixed order: manifest validation, signature, component
 * hashes, runtime configuration, then the checksum inventory. The signature step binds the exact
 * manifest and checksums.json text, so the later hash checks rest on lists the publisher signed.
 * Failures are reported as ClientException with a code, message, detail and user advice; parsing
 * and format errors are wrapped into PACKAGE_MANIFEST_INVALID.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Application;

public sealed partial class ReleaseManifestService
{
    /// <summary>
    /// File access abstraction used for every existence check, text read, SHA-256 and length
    /// lookup, so the checks can run against a non-physical file system.
    /// </summary>
    private readonly IFileSystem _files;
    /// <summary>
    /// Trust policy supplying the protected product ID and the publisher key map consulted by
    /// VerifyPublisherSignature.
    /// </summary>
    private readonly PackageTrustPolicy _trust;

    /// <summary>
    /// When no policy is passed, the one returned by PackageTrustPolicy.LoadBuildTrust is used for
    /// the lifetime of the service.
    /// </summary>
    public ReleaseManifestService(IFileSystem files, PackageTrustPolicy? trust = null)
    {
        _files = files;
        _trust = trust ?? PackageTrustPolicy.LoadBuildTrust();
    }

    public ResolvedRelease LoadAndVerify(string packageRoot)
    {
        // Normalizing to a full path first makes ResolveInside and the returned ResolvedRelease
        // work from one absolute root.
        var root = Path.GetFullPath(packageRoot);
        var manifestPath = Path.Combine(root, "product-manifest.json");
        if (!_files.FileExists(manifestPath))
        {
            throw new ClientException(
                "PACKAGE_FILE_MISSING",
                "The release package is missing product-manifest.json.",
                manifestPath,
                "Please download the complete customer release package again.");
        }

        ProductManifest manifest;
        Dictionary<string, ResolvedComponent> components;
        IReadOnlyDictionary<string, VerifiedPackageFile> verifiedFiles;
        try
        {
            var manifestJson = _files.ReadAllText(manifestPath);
            manifest = JsonSupport.Deserialize<ProductManifest>(manifestJson);
            // Structural validation runs before the signature check, so VerifyPublisherSignature
            // can rely on Product, Security and the fixed signature file name being present and
            // well formed.
            ValidateManifest(manifest);
            VerifyPublisherSignature(root, manifestJson, manifest);
        }
        catch (ClientException)
        {
            // ClientExceptions, such as signature failures, pass through unchanged instead of
            // being rewrapped as a generic invalid-manifest error.
            throw;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
        {
            throw new ClientException(
                "PACKAGE_MANIFEST_INVALID",
                "The product release manifest is invalid.",
                ex.Message,
                "Please use the original installation package provided by the publisher.",
                ex);
        }

        // Component IDs are keyed case-insensitively, matching the case-insensitive duplicate
        // check in ValidateManifest, so lookups by runtime role IDs find the entry whatever its
        // casing.
        components = new Dictionary<string, ResolvedComponent>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in manifest.Components)
        {
            var fullPath = ResolveInside(root, spec.Path);
            if (!_files.FileExists(fullPath))
            {
                throw new ClientException("PACKAGE_FILE_MISSING",
                    "The release package is missing a component: " + spec.Id,
                    spec.Path,
                    "Please download the complete customer release package again.");
            }

            // The computed hash is compared case-insensitively, so an upper-case manifest value
            // matches a lower-case digest of the same bytes.
            var actual = _files.ComputeSha256(fullPath);
            if (!actual.Equals(spec.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new ClientException("PACKAGE_HASH_MISMATCH",
                    "Component integrity check failed: " + spec.Id,
                    "expected=" + spec.Sha256 + "; actual=" + actual,
                    "Please stop the installation and obtain a trusted release package again.");
            }

            components.Add(spec.Id, new ResolvedComponent(spec, fullPath));
        }

        // The runtime configuration is read only after its component's hash has matched, so the
        // INI being parsed is the one the manifest declares.
        ValidateRuntimeConfiguration(manifest, components);
        verifiedFiles = VerifyChecksums(root);
        return new ResolvedRelease(root, manifestPath, manifest, components, verifiedFiles);
    }

    /// <summary>
    /// Parses the INI component named by Runtime.ConfigComponentId, keeps only keys from the
    /// [BrisaLia] section, and checks them against the manifest; format and lookup errors become
    /// PACKAGE_MANIFEST_INVALID.
    /// </summary>
    private void ValidateRuntimeConfiguration(
        ProductManifest manifest, IReadOnlyDictionary<string, ResolvedComponent> components)
    {
        try
        {
            var configComponent = components[manifest.Runtime.ConfigComponentId];
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var inBrisaLiaSection = false;
            // Splitting on '\n' and trimming each line also removes a trailing '\r', so CRLF and
            // LF files parse the same.
            foreach (var rawLine in _files.ReadAllText(configComponent.FullPath).Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                {
                    continue;
                }
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // Any other section header turns collection off until a later [BrisaLia]
                    // header, so keys in other sections are ignored even if malformed.
                    inBrisaLiaSection = line.Equals("[BrisaLia]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inBrisaLiaSection)
                {
                    continue;
                }
                var separator = line.IndexOf('=');
                // A line without '=' or starting with '=' has no key; inside the BrisaLia section
                // that is an error, not a skipped line.
                if (separator <= 0)
                {
                    throw new FormatException("The runtime configuration contains an invalid line.");
                }
                // Example: "BackendFile = core.xlam" stores key "BackendFile" with value
                // "core.xlam"; a repeated key overwrites the earlier value, and key lookup ignores
                // case.
                values[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }

            // Only the file name of the backend component is compared, and case-sensitively, so a
            // manifest path "payload/core.xlam" requires BackendFile=core.xlam exactly.
            var expectedBackendFile = Path.GetFileName(
                components[manifest.Runtime.BackendComponentId].Spec.Path);
            if (!values.TryGetValue("BackendFile", out var backendFile)
                || !backendFile.Equals(expectedBackendFile, StringComparison.Ordinal))
            {
                throw new FormatException("BackendFile must equal " + expectedBackendFile + ".");
            }
            if (!values.TryGetValue("EntryMacro", out var entryMacro)
                || !MacroNamePattern().IsMatch(entryMacro))
            {
                throw new FormatException("The EntryMacro format is invalid.");
            }
            if (!values.TryGetValue("ProductId", out var configuredProductId)
                || !configuredProductId.Equals(manifest.Product.Id, StringComparison.Ordinal))
            {
                throw new FormatException(
                    "The runtime configuration ProductId does not match the release manifest.");
            }
            // A missing LaunchMode means "macro"; any value present must be macro or external in
            // any letter case.
            var launchMode = values.TryGetValue("LaunchMode", out var configuredLaunchMode)
                ? configuredLaunchMode
                : "macro";
            if (!launchMode.Equals("macro", StringComparison.OrdinalIgnoreCase)
                && !launchMode.Equals("external", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("LaunchMode may only be macro or external.");
            }
            if (launchMode.Equals("external", StringComparison.OrdinalIgnoreCase))
            {
                // An external command must be a non-empty, non-rooted path with no colon and an
                // .exe extension before its location is resolved.
                if (!values.TryGetValue("ExternalCommand", out var externalCommand)
                    || string.IsNullOrWhiteSpace(externalCommand)
                    || Path.IsPathRooted(externalCommand)
                    || externalCommand.Contains(':', StringComparison.Ordinal)
                    || !Path.GetExtension(externalCommand)
                        .Equals(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException(
                        "ExternalCommand must be a relative EXE path within the product.");
                }
                // The path is resolved under a fixed directory name in the temporary folder only
                // to normalize it and test containment; no file there is read.
                var productRoot = Path.GetFullPath(Path.Combine(
                    Path.GetTempPath(), "BrisaLiaProductRoot"));
                var x86Base = Path.GetFullPath(Path.Combine(productRoot, "x86"));
                // Example: "tools/run.exe" resolves to <root>/x86/tools/run.exe, while
                // "../run.exe" climbs out of x86 and resolves to <root>/run.exe, which still
                // passes the containment test.
                var commandPath = Path.GetFullPath(Path.Combine(x86Base, externalCommand));
                if (!commandPath.StartsWith(
                    productRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException(
                        "ExternalCommand is outside the product version directory.");
                }
                // The relative target is written with forward slashes, e.g. "x86/tools/run.exe",
                // to compare with manifest component paths.
                var relativeTarget = Path.GetRelativePath(productRoot, commandPath)
                    .Replace('\\', '/');
                if (!manifest.Components.Any(component =>
                {
                    // A leading "payload/" is stripped from component paths, so the component
                    // "payload/x86/tools/run.exe" with architecture "any" matches the target
                    // "x86/tools/run.exe".
                    var relativePath = component.Path.Replace('\\', '/');
                    if (relativePath.StartsWith("payload/", StringComparison.OrdinalIgnoreCase))
                    {
                        relativePath = relativePath["payload/".Length..];
                    }
                    return relativePath.Equals(relativeTarget, StringComparison.OrdinalIgnoreCase)
                        && component.Architecture == "any";
                }))
                {
                    throw new FormatException(
                        "ExternalCommand does not correspond to any additional manifest component.");
                }
            }
        }
        catch (Exception ex)
            when (ex is FormatException or KeyNotFoundException)
        {
            throw new ClientException(
                "PACKAGE_MANIFEST_INVALID",
                "The product runtime configuration is invalid.",
                ex.Message,
                "Please regenerate the BrisaLia runtime configuration on the product production side.",
                ex);
        }
    }

    /// <summary>
    /// Reads and validates an already installed manifest; the publisher signature is checked only
    /// when asked, using the manifest's own directory as the package root for checksums.json and
    /// the signature file.
    /// </summary>
    public ProductManifest LoadInstalledManifest(string path, bool verifyPublisherSignature = false)
    {
        try
        {
            var json = _files.ReadAllText(path);
            var manifest = JsonSupport.Deserialize<ProductManifest>(json);
            // Without the signature flag only structural rules apply, so a tampered but
            // well-formed manifest would still load here.
            ValidateManifest(manifest);
            if (verifyPublisherSignature)
            {
                VerifyPublisherSignature(
                    Path.GetDirectoryName(Path.GetFullPath(path))
                        ?? throw new FormatException("The manifest path has no parent directory."),
                    json, manifest);
            }
            return manifest;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
        {
            throw new ClientException(
                "PACKAGE_MANIFEST_INVALID",
                "The installed product manifest is invalid.",
                ex.Message,
                "Please run a repair from the original release package.",
                ex);
        }
    }

    /// <summary>
    /// Schema v2 is accepted only for products outside the trust policy's scope; v3 needs a trusted
    /// key, a signature verifying under that key, and claims binding the exact manifest and
    /// checksum text.
    /// </summary>
    private void VerifyPublisherSignature(string root, string manifestJson, ProductManifest manifest)
    {
        var protectedProduct = _trust.AppliesTo(manifest.Product.Id);
        if (manifest.SchemaVersion == 2)
        {
            if (protectedProduct)
            {
                throw SignatureFailure("This protected product rejects unsigned BrisaLia v2 packages.");
            }
            return;
        }
        var security = manifest.Security
            ?? throw SignatureFailure("The BrisaLia v3 security declaration is missing.");
        // The trust policy's product ID must equal the manifest's exactly, so a policy covering
        // one product never lends its keys to another.
        if (!_trust.ProductId.Equals(manifest.Product.Id, StringComparison.Ordinal)
            || !_trust.Keys.TryGetValue(security.PublisherKeyId, out var expectedKey))
        {
            throw SignatureFailure("The BrisaLia publisher is not in the client trust set.");
        }
        var checksumPath = Path.Combine(root, "checksums.json");
        // ValidateManifest has fixed this name to "package-signature.jws", and ResolveInside still
        // keeps it inside the root.
        var signaturePath = ResolveInside(root, security.SignatureFile);
        if (!_files.FileExists(checksumPath) || !_files.FileExists(signaturePath))
        {
            throw SignatureFailure("The BrisaLia v3 signature or checksum file is missing.");
        }
        var checksumJson = _files.ReadAllText(checksumPath);
        PackageSignatureClaims claims;
        try
        {
            // Passing a map holding only the expected key means a signature made with any other
            // trusted key ID does not verify here.
            claims = PackageSignatures.Verify(
                _files.ReadAllText(signaturePath),
                new Dictionary<string, PackagePublicKey> { [expectedKey.KeyId] = expectedKey });
        }
        catch (PackageSignatureException ex)
        {
            throw SignatureFailure(ex.Message, ex);
        }
        // IssuedAt is in Unix seconds and may be up to five minutes ahead of local UTC time; a
        // later value is rejected.
        if (
            claims.FormatVersion != 3
            || !claims.ProductId.Equals(manifest.Product.Id, StringComparison.Ordinal)
            || !claims.ProductVersion.Equals(
                manifest.Product.Version, StringComparison.Ordinal)
            || claims.IssuedAt > DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds()
            || !FixedHexEquals(
                claims.ManifestSha256, PackageSignatures.Sha256Hex(manifestJson))
            || !FixedHexEquals(
                claims.ChecksumsSha256, PackageSignatures.Sha256Hex(checksumJson)))
        {
            throw SignatureFailure(
                "The publisher signature does not match the manifest or checksum inventory.");
        }
    }

    private static bool FixedHexEquals(string expected, string actual)
    {
        // BrisaLia SHA-256 values are fixed-length hexadecimal strings.
        // Compare decoded bytes in constant time to avoid leaking a shared prefix.
        if (expected.Length != 64 || actual.Length != 64
            || !expected.All(Uri.IsHexDigit) || !actual.All(Uri.IsHexDigit))
        {
            // Malformed or wrong-length values give false rather than throwing, so bad claims
            // surface as a signature mismatch.
            return false;
        }
        // Decoding first makes case irrelevant: "AB…" and "ab…" decode to the same bytes and
        // compare equal.
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(expected), Convert.FromHexString(actual));
    }

    /// <summary>
    /// Returns rather than throws the exception, so callers can use it in throw statements and in
    /// null-coalescing throw expressions.
    /// </summary>
    private static ClientException SignatureFailure(string details, Exception? inner = null) =>
        new(
            "PACKAGE_SIGNATURE_INVALID",
            "BrisaLia publisher signature verification failed.",
            details,
            "Stop installation and obtain the original package from a trusted release channel.",
            inner);

    /// <summary>
    /// Checks every file listed in checksums.json for presence, SHA-256 and byte length, and
    /// returns the declared hash and size keyed by forward-slash relative path.
    /// </summary>
    private IReadOnlyDictionary<string, VerifiedPackageFile> VerifyChecksums(string root)
    {
        var checksumPath = Path.Combine(root, "checksums.json");
        if (!_files.FileExists(checksumPath))
        {
            throw new ClientException(
                "PACKAGE_FILE_MISSING",
                "The release package is missing checksums.json.",
                checksumPath,
                "Please download the complete customer release package again.");
        }

        ChecksumDocument document;
        try
        {
            document = JsonSupport.Deserialize<ChecksumDocument>(
                _files.ReadAllText(checksumPath));
        }
        catch (JsonException ex)
        {
            throw new ClientException(
                "PACKAGE_MANIFEST_INVALID",
                "checksums.json is invalid.",
                ex.Message,
                "Please download the complete customer release package again.",
                ex);
        }

        // Schema 1 with 1 to 512 entries is required; an empty list or 513 entries are both
        // rejected.
        if (document.SchemaVersion != 1 || document.Files.Count is < 1 or > 512)
        {
            throw new ClientException(
                "PACKAGE_MANIFEST_INVALID",
                "checksums.json has no valid file records.",
                checksumPath,
                "Please download the complete customer release package again.");
        }

        var verified = new Dictionary<string, VerifiedPackageFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in document.Files)
        {
            // Backslashes become forward slashes before de-duplication, so "bin\a.dll" and
            // "BIN/a.dll" count as the same file and the second is rejected.
            var relative = entry.Path.Replace('\\', '/');
            // A bad hash, a negative size and a duplicate path all report the same message, with
            // the entry's path as detail.
            if (!ShaPattern().IsMatch(entry.Sha256) || entry.Size < 0
                || !verified.TryAdd(relative, new VerifiedPackageFile(entry.Sha256, entry.Size)))
            {
                throw new ClientException(
                    "PACKAGE_MANIFEST_INVALID",
                    "checksums.json contains an invalid SHA-256.",
                    entry.Path,
                    "Please regenerate the customer release package.");
            }
            var full = ResolveInside(root, entry.Path);
            if (!_files.FileExists(full))
            {
                throw new ClientException(
                    "PACKAGE_FILE_MISSING",
                    "A release package file is missing.",
                    entry.Path,
                    "Please download the complete customer release package again.");
            }
            // The hash is checked before the length, so a file with wrong content and wrong size
            // is reported as a hash failure.
            if (!_files.ComputeSha256(full).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new ClientException(
                    "PACKAGE_HASH_MISMATCH",
                    "A release package file failed its integrity check.",
                    entry.Path,
                    "Please stop the installation and obtain a trusted release package again.");
            }
            if (_files.GetFileLength(full) != entry.Size)
            {
                throw new ClientException(
                    "PACKAGE_HASH_MISMATCH",
                    "A release package file failed its length check.",
                    entry.Path,
                    "Please stop the installation and obtain a trusted release package again.");
            }
        }
        // The returned map holds every listed file's declared values, all of which matched the
        // files on disk.
        return verified;
    }

    /// <summary>
    /// Throws ArgumentNullException or FormatException; because ArgumentNullException derives from
    /// ArgumentException, both callers wrap these into PACKAGE_MANIFEST_INVALID.
    /// </summary>
    private static void ValidateManifest(ProductManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest.Product);
        ArgumentNullException.ThrowIfNull(manifest.Client);
        ArgumentNullException.ThrowIfNull(manifest.ComAddin);
        ArgumentNullException.ThrowIfNull(manifest.Runtime);
        ArgumentNullException.ThrowIfNull(manifest.Components);
        ArgumentNullException.ThrowIfNull(manifest.Dependencies);
        ArgumentNullException.ThrowIfNull(manifest.License);
        ArgumentNullException.ThrowIfNull(manifest.Update);
        // Only schema 2 and 3 are accepted, and only v3 may carry a security block.
        if (manifest.SchemaVersion is not (2 or 3))
        {
            throw new FormatException($"Unsupported schema_version={manifest.SchemaVersion}.");
        }
        if (manifest.SchemaVersion == 2 && manifest.Security is not null)
        {
            throw new FormatException("BrisaLia v2 cannot contain a v3 security declaration.");
        }
        if (manifest.SchemaVersion == 3)
        {
            var security = manifest.Security;
            // A v3 security block must name format 3, ES256, the fixed signature file name, and a
            // key ID of 1 to 128 non-blank characters.
            if (security is null || security.FormatVersion != 3
                || security.SignatureAlgorithm != "ES256"
                || security.SignatureFile != "package-signature.jws"
                || string.IsNullOrWhiteSpace(security.PublisherKeyId)
                || security.PublisherKeyId.Length > 128)
            {
                throw new FormatException("The BrisaLia v3 security declaration is invalid.");
            }
        }
        // Channels are 1 to 32 ASCII letters, digits or hyphens, e.g. "stable" or "beta-2".
        if (string.IsNullOrWhiteSpace(manifest.Update.Channel)
            || manifest.Update.Channel.Length > 32
            || !manifest.Update.Channel.All(
                character => char.IsAsciiLetterOrDigit(character) || character == '-'))
        {
            throw new FormatException("The update channel is invalid.");
        }
        // Online update is deliberately HTTPS-only.
        var catalogUrlIsHttps = System.Uri.TryCreate(
            manifest.Update.CatalogUrl, UriKind.Absolute, out var catalogUri)
            && catalogUri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(catalogUri.UserInfo)
            && string.IsNullOrEmpty(catalogUri.Fragment);
        // Enabled update needs schema 3 and an absolute HTTPS catalog URL with no user info or
        // fragment; disabled update needs CatalogUrl to be null, so a leftover URL with
        // Enabled=false fails.
        if (manifest.Update.Enabled
                ? manifest.SchemaVersion != 3 || !catalogUrlIsHttps
                : manifest.Update.CatalogUrl is not null)
        {
            throw new FormatException(
                "Online update requires a signed v3 manifest and an HTTPS catalog URL.");
        }
        // Product IDs are lowercase alphanumeric runs joined by single hyphens: "sales-tools"
        // passes, "Sales", "-x" and "a--b" do not.
        if (!ProductIdPattern().IsMatch(manifest.Product.Id))
        {
            throw new FormatException("The product.id format is invalid.");
        }
        // The parsed version is discarded; this call only runs SemVersion.Parse over the product
        // version.
        SemVersion.Parse(manifest.Product.Version);
        var minimumClientVersion = SemVersion.Parse(manifest.Client.MinimumVersion);
        // Example: with MinimumVersion "2.1.0" and a running client of "2.0.5", loading fails with
        // the minimum version in the message.
        if (SemVersion.Parse(ClientIdentity.ClientVersion) < minimumClientVersion)
        {
            throw new FormatException(
                "The client version is below the manifest requirement: "
                + manifest.Client.MinimumVersion);
        }
        if (string.IsNullOrWhiteSpace(manifest.Product.DisplayName)
            || string.IsNullOrWhiteSpace(manifest.Product.Publisher))
        {
            throw new FormatException("The product display name or publisher is empty.");
        }
        // Format "B" requires a braced GUID such as {00000000-0000-0000-0000-000000000000}; an
        // unbraced GUID is rejected.
        if (!Guid.TryParseExact(manifest.ComAddin.ClassId, "B", out _))
        {
            throw new FormatException("com_addin.clsid must be a valid GUID with braces.");
        }
        // ProgIds need at least two dot-separated identifiers starting with a letter, e.g.
        // "Vendor.Addin", and LoadBehavior must be 0 to 3.
        if (!ProgIdPattern().IsMatch(manifest.ComAddin.ProgId)
            || string.IsNullOrWhiteSpace(manifest.ComAddin.FriendlyName)
            || string.IsNullOrWhiteSpace(manifest.ComAddin.Description)
            || manifest.ComAddin.LoadBehavior is < 0 or > 3)
        {
            throw new FormatException("The COM add-in identity or LoadBehavior is invalid.");
        }
        // Four is the number of runtime roles checked below: x86 DLL, x64 DLL, backend and
        // configuration.
        if (manifest.Components.Count < 4)
        {
            throw new FormatException(
                "The release manifest must contain at least four runtime components.");
        }
        var componentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var componentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var component in manifest.Components)
        {
            if (!componentIds.Add(component.Id))
            {
                throw new FormatException("Duplicate component ID: " + component.Id);
            }
            var architecture = component.Architecture;
            // Architecture names are compared case-sensitively, so "X86" is rejected.
            if (architecture != "x86" && architecture != "x64" && architecture != "any")
            {
                throw new FormatException(
                    "Invalid component architecture: " + component.Architecture);
            }
            if (!ShaPattern().IsMatch(component.Sha256))
            {
                throw new FormatException("Invalid component SHA-256: " + component.Id);
            }
            // Rooted paths and any ".." segment, split on either separator, are rejected here;
            // ResolveInside later also tests the resolved location.
            if (Path.IsPathRooted(component.Path)
                || component.Path.Split('/', '\\').Contains("..", StringComparer.Ordinal))
            {
                throw new FormatException("Component path is out of bounds: " + component.Path);
            }
            if (string.IsNullOrWhiteSpace(Path.GetFileName(component.Path)))
            {
                throw new FormatException("Invalid component file name: " + component.Id);
            }
            var normalizedPath = component.Path.Replace('\\', '/');
            // Paths are de-duplicated after separator normalization and ignoring case, matching
            // how VerifyChecksums keys its entries.
            if (!componentPaths.Add(normalizedPath))
            {
                throw new FormatException("Duplicate component path: " + component.Path);
            }
        }
        var runtimeComponentIds = new[]
        {
            manifest.Runtime.X86ComponentId,
            manifest.Runtime.X64ComponentId,
            manifest.Runtime.BackendComponentId,
            manifest.Runtime.ConfigComponentId
        };
        // All four role IDs must be non-blank and distinct ignoring case, so one component cannot
        // fill two roles.
        if (runtimeComponentIds.Any(string.IsNullOrWhiteSpace)
            || runtimeComponentIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 4)
        {
            throw new FormatException(
                "The runtime component roles must be filled in and must not be duplicated.");
        }
        // Existence and architecture are checked before extensions because RequireExtension uses
        // Single, which would throw on a missing ID; duplicate IDs were already rejected above, so
        // Single finds exactly one match.
        RequireComponent(manifest, manifest.Runtime.X86ComponentId, "x86");
        RequireComponent(manifest, manifest.Runtime.X64ComponentId, "x64");
        RequireComponent(manifest, manifest.Runtime.BackendComponentId, "any");
        RequireComponent(manifest, manifest.Runtime.ConfigComponentId, "any");
        RequireExtension(manifest, manifest.Runtime.X86ComponentId, ".dll");
        RequireExtension(manifest, manifest.Runtime.X64ComponentId, ".dll");
        RequireExtension(manifest, manifest.Runtime.BackendComponentId, ".xlam");
        RequireExtension(manifest, manifest.Runtime.ConfigComponentId, ".ini");
        // A manifest that declares an application also provides an EXE entry component.
        if (manifest.Application is { } launch)
        {
            // Launch arguments are limited to 32 items, each at most 1024 characters and free of
            // NUL characters, and the list itself must be present.
            if (string.IsNullOrWhiteSpace(launch.DisplayName)
                || string.IsNullOrWhiteSpace(launch.EntryComponentId)
                || launch.Arguments is null || launch.Arguments.Count > 32
                || launch.Arguments.Any(argument => argument.Length > 1024
                    || argument.Contains('\0', StringComparison.Ordinal)))
            {
                throw new FormatException("The application launch configuration is invalid.");
            }
            RequireComponent(manifest, launch.EntryComponentId, "any");
            RequireExtension(manifest, launch.EntryComponentId, ".exe");
        }
    }

    /// <summary>
    /// Expects the component to exist exactly once; callers establish that through RequireComponent
    /// and the duplicate-ID check first.
    /// </summary>
    private static void RequireExtension(
        ProductManifest manifest, string id, string extension)
    {
        var path = manifest.Components.Single(item =>
            item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).Path;
        if (!Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException(id + " must use a " + extension + " file.");
        }
    }

    /// <summary>
    /// The ID lookup ignores case but the architecture match is exact, so "Any" does not satisfy
    /// "any".
    /// </summary>
    private static void RequireComponent(
        ProductManifest manifest, string id, string architecture)
    {
        var found = manifest.Components.FirstOrDefault(item =>
            item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (found is null || found.Architecture != architecture)
        {
            throw new FormatException(
                $"Missing {id}/{architecture} component.");
        }
    }

    /// <summary>
    /// Maps a package-relative path to a full path under root, throwing FormatException if it is
    /// rooted or resolves outside the root.
    /// </summary>
    public static string ResolveInside(string root, string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
        {
            throw new FormatException("Absolute paths are not allowed: " + relativePath);
        }
        // Trailing separators are trimmed so the prefix test below adds exactly one: a root
        // "C:\pkg\" becomes "C:\pkg".
        var safeRoot = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(
            safeRoot,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // Requiring root plus separator rejects siblings such as "C:\pkg2\x" and also the root
        // itself, so "" or "." throws; "a/../../x" resolves to "C:\x" and fails as well.
        if (!full.StartsWith(safeRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Path escapes the release package: " + relativePath);
        }
        return full;
    }

    /// <summary>
    /// Exposes the same product-ID rule used in manifest validation to other callers.
    /// </summary>
    public static bool IsValidProductId(string value) => ProductIdPattern().IsMatch(value);

    /// <summary>
    /// Exactly 64 hexadecimal characters in either case, the text form of a SHA-256 digest.
    /// </summary>
    [GeneratedRegex("^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex ShaPattern();

    [GeneratedRegex("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex ProductIdPattern();

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_]*(?:\\.[A-Za-z][A-Za-z0-9_]*)+$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ProgIdPattern();

    /// <summary>
    /// Macro names start with a letter or underscore and may contain dots, e.g. "Module1.Start".
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_.]*$", RegexOptions.CultureInvariant)]
    private static partial Regex MacroNamePattern();

    /// <summary>
    /// Shape of checksums.json; the required members make deserialization fail when
    /// "schema_version" or "files" is absent.
    /// </summary>
    private sealed record ChecksumDocument
    {
        [JsonPropertyName("schema_version")]
        public required int SchemaVersion { get; init; }

        [JsonPropertyName("files")]
        public required IReadOnlyList<ChecksumEntry> Files { get; init; }
    }

    /// <summary>
    /// One inventory record: package-relative path, expected SHA-256 text and byte length, all
    /// required in the JSON.
    /// </summary>
    private sealed record ChecksumEntry
    {
        [JsonPropertyName("path")]
        public required string Path { get; init; }

        [JsonPropertyName("sha256")]
        public required string Sha256 { get; init; }

        [JsonPropertyName("size")]
        public required long Size { get; init; }
    }
}
