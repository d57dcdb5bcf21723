/*
 * Checks the signed-protocol version 1 records before anything else uses them: portable task
 * definitions with their resource slots and steps, task package manifests, signed jobs, signed
 * results and key references. Each public Validate overload either returns normally or throws a
 * SignedProtocolException carrying a stable code through Fail, so the first broken rule ends
 * validation. Checks run in order from null and schema checks through required text and digests to
 * allowlists and cross-field rules, so a later check can rely on what the earlier ones proved.
 * Task validation hands the slot keys and declared asset references it collects down to the body
 * and step checks, which use them to reject references to anything the task did not declare.
 * Shared helpers hold the format rules for identifiers, versions, SHA-256 digests, ISO-8601
 * timestamps and package-relative paths, backed by source-generated regexes and ordinal or
 * case-insensitive allowlists.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElnoRa.Core;

public static partial class SignedProtocolValidator
{
    /// <summary>
    /// Validates a whole portable task: identity and risk first, then presence of every collection,
    /// then resource slots and asset references, and finally the body. The slot keys and asset
    /// references gathered here are what the body check uses to decide whether a step's references
    /// are declared.
    /// </summary>
    public static void Validate(PortableTaskDefinitionV1 task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Any schema version other than 1 fails here, before any other field is read.
        RequireSchemaV1(task.SchemaVersion);
        RequireText(task.TaskDefinitionId, nameof(task.TaskDefinitionId));
        RequireText(task.TaskVersion, nameof(task.TaskVersion));
        RequireText(task.DisplayName, nameof(task.DisplayName));
        RequireText(task.TaskKind, nameof(task.TaskKind));
        RequireText(task.RequiredEngine, nameof(task.RequiredEngine));
        // The legacy-engine check runs before the allowlist test so a legacy engine gets its own
        // edition code rather than the generic contract code.
        if (EnglishEditionPolicy.IsLegacyPortableEngine(task.RequiredEngine))
        {
            Fail(
                "OF-EDITION-001",
                "Legacy WPS capabilities are not supported by the ElnoRa English edition."
            );
        }
        // All identity fields share one failure code; the engine must match the identifier pattern
        // and also be one of the two allowed engine strings, compared ordinally.
        if (
            !IdentifierPattern().IsMatch(task.TaskDefinitionId)
            || !VersionPattern().IsMatch(task.TaskVersion)
            || !PortableTaskKinds.Contains(task.TaskKind)
            || !IdentifierPattern().IsMatch(task.RequiredEngine)
            || !AllowedRequiredEngines.Contains(task.RequiredEngine)
            || !RiskLevels.Contains(task.RiskLevel)
        )
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Portable task identity or risk is invalid.");
        }
        // A null Definition and a null Steps list both fail here through the null-conditional
        // access. Because Fail never returns, later lines can use these collections without null
        // checks.
        if (
            task.ResourceSlots is null
            || task.RequiredCapabilities is null
            || task.RequiredPluginActions is null
            || task.RequiredExternalActionScopes is null
            || task.AssetReferences is null
            || task.Definition?.Steps is null
        )
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Portable task fields are required.");
        }
        // More than 128 slots fails before any single slot is examined; exactly 128 passes.
        if (task.ResourceSlots.Count > 128)
        {
            Fail("TASK_PACKAGE_SIZE_LIMIT", "ResourceSlot limit exceeded.");
        }

        // These lists may be empty, but each entry must be non-blank, at most 256 characters and
        // unique by ordinal comparison.
        ValidateStringSet(task.RequiredCapabilities, nameof(task.RequiredCapabilities));
        ValidateStringSet(task.RequiredPluginActions, nameof(task.RequiredPluginActions));
        ValidateStringSet(task.RequiredExternalActionScopes, nameof(task.RequiredExternalActionScopes));
        // Keys are compared ordinally, so "Input" and "input" count as two different slots.
        var resourceSlotKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var slot in task.ResourceSlots)
        {
            // A null slot reaches ArgumentNullException.ThrowIfNull in the slot overload, so it
            // surfaces as an ArgumentNullException rather than a SignedProtocolException.
            Validate(slot);
            if (!resourceSlotKeys.Add(slot.Key))
            {
                Fail(
                    "SIGNED_PROTOCOL_CONTRACT_INVALID",
                    "ResourceSlot keys must be unique."
                );
            }
        }
        foreach (var reference in task.AssetReferences)
        {
            if (reference is null || !AssetReferencePattern().IsMatch(reference))
            {
                Fail(
                    "TASK_PACKAGE_NON_PORTABLE_RESOURCE",
                    "Portable asset references must use asset:// identifiers."
                );
            }
        }
        // The count limit and the duplicate test run after the format loop, so a badly formed
        // entry gets the non-portable code before a duplicate gets the contract code.
        if (
            task.AssetReferences.Count > 2000
            || task.AssetReferences.Distinct(StringComparer.Ordinal).Count() != task.AssetReferences.Count
        )
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Asset references are invalid.");
        }

        // Runs last, after the slot keys are complete, so a step can use any slot whatever its
        // position in the list.
        Validate(task.Definition, resourceSlotKeys, task.AssetReferences);
    }

    /// <summary>
    /// Checks the ordered step list in two passes: the first checks each step and records its id,
    /// and the second checks dependencies against the full id set. Callers supply the slot keys and
    /// declared asset references that define what steps may reference.
    /// </summary>
    public static void Validate(
        PortableTaskBodyV1 definition,
        IReadOnlySet<string> resourceSlotKeys,
        IReadOnlyList<string> declaredAssetReferences
    )
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Steps is checked again because this overload is public and can be called without going
        // through the task check; an empty list passes, a list of 1025 fails.
        if (definition.Steps is null || definition.Steps.Count > 1024)
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Portable task steps are invalid.");
        }
        var stepIds = new HashSet<string>(StringComparer.Ordinal);
        var declaredAssets = new HashSet<string>(declaredAssetReferences, StringComparer.Ordinal);
        foreach (var step in definition.Steps)
        {
            // Short-circuit order matters: a null step stops before any property is read, and
            // stepIds.Add runs only for a step whose id and action passed, returning false on a
            // repeated id.
            if (
                step is null
                || !IdentifierPattern().IsMatch(step.StepId)
                || !IdentifierPattern().IsMatch(step.Action)
                || !PortableStepActions.Contains(step.Action)
                || !stepIds.Add(step.StepId)
                || step.ResourceReferences is null
                || step.AssetReferences is null
                || step.DependsOnStepIds is null
            )
            {
                Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Portable task step is invalid.");
            }
            // Running the set checks first guarantees every entry is non-blank before the
            // reference loops and regexes below see it.
            ValidateStringSet(step.ResourceReferences, nameof(step.ResourceReferences));
            ValidateStringSet(step.AssetReferences, nameof(step.AssetReferences));
            ValidateStringSet(step.DependsOnStepIds, nameof(step.DependsOnStepIds));
            foreach (var reference in step.ResourceReferences)
            {
                if (
                    !LogicalReferencePattern().IsMatch(reference)
                    || !ReferencesDeclaredSlot(reference, resourceSlotKeys)
                )
                {
                    Fail(
                        "TASK_PACKAGE_NON_PORTABLE_RESOURCE",
                        "Portable task steps may use declared logical resources only."
                    );
                }
            }
            // A step may use only assets that the task listed at its top level, so an asset
            // declared only inside a step fails.
            if (
                step.AssetReferences.Any(reference =>
                    !AssetReferencePattern().IsMatch(reference) || !declaredAssets.Contains(reference)
                )
            )
            {
                Fail(
                    "TASK_PACKAGE_NON_PORTABLE_RESOURCE",
                    "Portable task steps may use declared immutable assets only."
                );
            }
            ValidatePortableStepSettings(step);
        }
        // A second pass is needed because a step may depend on a step listed after it, and stepIds
        // is only complete once the first pass has finished.
        foreach (var step in definition.Steps)
        {
            // A step that names itself fails, as does any id not in the list; an empty dependency
            // list passes.
            if (step.DependsOnStepIds.Any(dependency =>
                dependency == step.StepId || !stepIds.Contains(dependency)))
            {
                Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Portable task dependency is invalid.");
            }
        }
    }

    /// <summary>
    /// Sorts a step into one of three shapes by its action string and checks that its optional
    /// execution settings fit that shape. Actions other than the macro and plugin forms take no
    /// settings at all and return early; macro and plugin steps then share the same
    /// execution-policy limits.
    /// </summary>
    private static void ValidatePortableStepSettings(PortableTaskStepV1 step)
    {
        var isMacro = step.Action == "office_macro";
        var isPlugin = step.Action == "plugin_action";
        if (!isMacro && !isPlugin)
        {
            // For the other allowed actions every setting must be null, so even a harmless value
            // such as RetryCount 0 fails.
            if (
                step.EntryPoint is not null
                || step.InvocationMode is not null
                || step.InputIterationMode is not null
                || step.InputPathHandlingMode is not null
                || step.InputFilePatterns is not null
                || step.RecurseInputDirectories is not null
                || step.InactivityTimeoutMinutes is not null
                || step.MaxRuntimeMinutes is not null
                || step.GracefulCancelSeconds is not null
                || step.HeartbeatExpectedSeconds is not null
                || step.RetryCount is not null
                || step.RetryDelaySeconds is not null
                || step.FailurePolicy is not null
                || step.BackupPolicy is not null
                || step.PluginId is not null
                || step.PluginVersion is not null
                || step.PluginManifestHash is not null
                || step.PluginActionId is not null
            )
            {
                Fail(
                    "SIGNED_PROTOCOL_CONTRACT_INVALID",
                    "Legacy portable steps cannot declare execution settings."
                );
            }
            return;
        }

        if (
            isMacro
            && (
                step.EntryPoint is null
                || !IdentifierPattern().IsMatch(step.EntryPoint)
                || !EnumName<MacroInvocationMode>(step.InvocationMode)
                || !EnumName<InputIterationMode>(step.InputIterationMode)
                || !EnumName<InputPathHandlingMode>(step.InputPathHandlingMode)
                || string.IsNullOrWhiteSpace(step.InputFilePatterns)
                || step.InputFilePatterns.Length > 512
                || step.InputFilePatterns.IndexOfAny(['\\', '/', ':', '\0']) >= 0
                || step.RecurseInputDirectories is null
                || step.PluginId is not null
                || step.PluginVersion is not null
                || step.PluginManifestHash is not null
                || step.PluginActionId is not null
            )
        )
        {
            Fail(
                "TASK_PACKAGE_NON_PORTABLE_RESOURCE",
                "Portable macro settings are invalid or incomplete."
            );
        }
        // Plugin steps need an id, a version such as "1.2", a manifest digest and an action id,
        // and must not carry the macro entry point or invocation mode. The input iteration, path
        // and pattern settings are not checked on this branch.
        if (
            isPlugin
            && (
                step.EntryPoint is not null
                || step.InvocationMode is not null
                || step.PluginId is null
                || !IdentifierPattern().IsMatch(step.PluginId)
                || step.PluginVersion is null
                || !VersionPattern().IsMatch(step.PluginVersion)
                || step.PluginManifestHash is null
                || !Sha256Pattern().IsMatch(step.PluginManifestHash)
                || step.PluginActionId is null
                || !IdentifierPattern().IsMatch(step.PluginActionId)
            )
        )
        {
            Fail(
                "TASK_PACKAGE_NON_PORTABLE_RESOURCE",
                "Portable plugin settings are invalid or incomplete."
            );
        }

        // A null numeric setting matches none of these range patterns and passes, but EnumName
        // returns false for null, so FailurePolicy and BackupPolicy are required for both macro
        // and plugin steps. The bounds work out to 7 days of inactivity, 30 days of runtime, one
        // hour for cancel and heartbeat, and one day of retry delay; MaxRuntimeMinutes 0 fails and
        // 43200 passes.
        if (
            step.InactivityTimeoutMinutes is < 1 or > 10_080
            || step.MaxRuntimeMinutes is < 1 or > 43_200
            || step.GracefulCancelSeconds is < 1 or > 3_600
            || step.HeartbeatExpectedSeconds is < 5 or > 3_600
            || step.RetryCount is < 0 or > 20
            || step.RetryDelaySeconds is < 0 or > 86_400
            || !EnumName<FailurePolicy>(step.FailurePolicy)
            || !EnumName<BackupPolicy>(step.BackupPolicy)
        )
        {
            Fail(
                "SIGNED_PROTOCOL_CONTRACT_INVALID",
                "Portable task execution policy is invalid."
            );
        }
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric and padded text, so the parsed member is turned back into
    /// a string and must equal the input exactly. A numeric string that parses to a named member
    /// therefore fails, because ToString returns the name and not the number.
    /// </summary>
    private static bool EnumName<T>(string? value) where T : struct, Enum =>
        value is not null && Enum.TryParse<T>(value, ignoreCase: false, out var parsed)
        && parsed.ToString() == value;

    /// <summary>
    /// Validates one resource slot: its key must be an identifier, its kind, access and create
    /// policy must be exact members of their allowlists, and its constraint fields must be present
    /// and bounded.
    /// </summary>
    public static void Validate(ResourceSlotV1 slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        if (
            !IdentifierPattern().IsMatch(slot.Key)
            || !ResourceKinds.Contains(slot.Kind)
            || !ResourceAccess.Contains(slot.Access)
            || !CreatePolicies.Contains(slot.CreatePolicy)
        )
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "ResourceSlot is invalid.");
        }
        // AllowedExtensions may be empty, but each entry must be a lowercase dotted extension of 1
        // to 16 characters such as ".csv", so ".CSV" or "csv" fails. Description must be non-null,
        // may be empty, and is limited to 1024 characters.
        if (
            slot.AllowedExtensions is null
            || slot.Description is null
            || slot.Description.Length > 1024
            || slot.AllowedExtensions.Count > 128
            || slot.AllowedExtensions.Distinct(StringComparer.Ordinal).Count() != slot.AllowedExtensions.Count
            || slot.AllowedExtensions.Any(extension => extension is null || !ExtensionPattern().IsMatch(extension))
        )
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "ResourceSlot constraints are invalid.");
        }
    }

    /// <summary>
    /// Validates a package manifest: identity, digests and timestamps first, then required lists,
    /// then a pass over the file table. That pass checks paths, sizes and executable-asset
    /// declarations, adds up the expanded size and records whether any executable asset was seen.
    /// The totals are compared with the limits and with the manifest's own declarations once every
    /// file has been checked.
    /// </summary>
    public static void Validate(TaskPackageManifestV1 manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // A wrong schema version gets the package-specific code instead of the generic contract
        // code.
        RequireSchemaV1(manifest.SchemaVersion, "TASK_PACKAGE_SCHEMA_UNSUPPORTED");
        RequireText(manifest.PackageId, nameof(manifest.PackageId));
        RequireText(manifest.PublisherId, nameof(manifest.PublisherId));
        RequireText(manifest.PublisherKeyId, nameof(manifest.PublisherKeyId));
        RequireText(manifest.TaskDefinitionId, nameof(manifest.TaskDefinitionId));
        RequireText(manifest.TaskVersion, nameof(manifest.TaskVersion));
        RequireSha256(manifest.TaskDefinitionHash, nameof(manifest.TaskDefinitionHash));
        RequireSha256(manifest.PackageHash, nameof(manifest.PackageHash));
        RequireTimestamp(manifest.CreatedAt, nameof(manifest.CreatedAt));
        RequireText(manifest.RequiredElnoRaVersion, nameof(manifest.RequiredElnoRaVersion));
        RequireText(manifest.RequiredEngine, nameof(manifest.RequiredEngine));
        if (EnglishEditionPolicy.IsLegacyPortableEngine(manifest.RequiredEngine))
        {
            Fail(
                "OF-EDITION-001",
                "Legacy WPS capabilities are not supported by the ElnoRa English edition."
            );
        }
        if (
            !VersionPattern().IsMatch(manifest.RequiredElnoRaVersion)
            || !AllowedRequiredEngines.Contains(manifest.RequiredEngine)
            || !RiskLevels.Contains(manifest.RiskLevel)
        )
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Package version or risk is invalid.");
        }
        // ExpiresAt is optional; when present it must be a valid timestamp strictly later than
        // CreatedAt, compared as instants, so equal times fail.
        if (manifest.ExpiresAt is not null)
        {
            RequireTimestamp(manifest.ExpiresAt, nameof(manifest.ExpiresAt));
            if (ParseTimestamp(manifest.ExpiresAt) <= ParseTimestamp(manifest.CreatedAt))
            {
                Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Package expiration must be after creation.");
            }
        }
        if (
            manifest.Files is null
            || manifest.RequiredCapabilities is null
            || manifest.RequiredPlugins is null
            || manifest.RequiredPluginActions is null
            || manifest.RequiredExternalActionScopes is null
        )
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Task package manifest fields are required.");
        }
        // Any package flagged as carrying business data fails, whatever its files.
        if (manifest.ContainsBusinessData)
        {
            Fail(
                "TASK_PACKAGE_NON_PORTABLE_RESOURCE",
                "Signed task protocol v1 forbids business data."
            );
        }
        ValidateStringSet(manifest.RequiredCapabilities, nameof(manifest.RequiredCapabilities));
        ValidateStringSet(manifest.RequiredPlugins, nameof(manifest.RequiredPlugins));
        ValidateStringSet(manifest.RequiredPluginActions, nameof(manifest.RequiredPluginActions));
        ValidateStringSet(
            manifest.RequiredExternalActionScopes,
            nameof(manifest.RequiredExternalActionScopes)
        );
        // Up to 2000 files are allowed; the file count is checked before the loop so an oversized
        // table is not walked.
        if (manifest.Files.Count > 2000)
        {
            Fail("TASK_PACKAGE_SIZE_LIMIT", "Package file limit exceeded.");
        }
        long expandedSize = 0;
        var observedExecutableAsset = false;
        // Paths are compared case-insensitively, so "Lib/A.bas" and "lib/a.bas" count as a
        // duplicate even though each is safe on its own.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file is null)
            {
                Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Package file entry is required.");
            }
            // IsSafeRelativePath runs first and returns false for null, so Add never receives
            // null; an unsafe path and a repeated path get the same code.
            if (!IsSafeRelativePath(file.RelativePath) || !paths.Add(file.RelativePath))
            {
                Fail("TASK_PACKAGE_PATH_UNSAFE", "Package path is unsafe.");
            }
            // Only exact top-level names are rejected, so "manifest.json" fails while
            // "docs/manifest.json" is still allowed.
            if (
                string.Equals(file.RelativePath, "manifest.json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(file.RelativePath, "signature.json", StringComparison.OrdinalIgnoreCase)
            )
            {
                Fail(
                    "TASK_PACKAGE_PATH_UNSAFE",
                    "Manifest and signature files are outside the package file table preimage."
                );
            }
            // Each file may be at most 52,428,800 bytes, which is 50 MiB; a negative size also
            // fails.
            if (file.Size is < 0 or > 52_428_800)
            {
                Fail("TASK_PACKAGE_SIZE_LIMIT", "Package file size limit exceeded.");
            }
            RequireText(file.ContentType, nameof(file.ContentType));
            // Optional metadata is checked only when present; which of these fields become
            // required depends on the executable branch below.
            if (file.ManagedAssetId is not null)
            {
                RequireText(file.ManagedAssetId, nameof(file.ManagedAssetId));
            }
            if (file.ComponentVersion is not null)
            {
                RequireText(file.ComponentVersion, nameof(file.ComponentVersion));
            }
            if (file.ComponentManifestHash is not null)
            {
                RequireSha256(file.ComponentManifestHash, nameof(file.ComponentManifestHash));
            }
            // Path.GetExtension keeps the leading dot, as in ".bas", and gives an empty string for
            // a name without one, which matches no entry in the extension sets.
            var extension = Path.GetExtension(file.RelativePath);
            // The forbidden list is case-insensitive, so ".EXE" is rejected as well as ".exe".
            if (ForbiddenPackageExtensions.Contains(extension))
            {
                Fail(
                    "TASK_PACKAGE_NON_PORTABLE_RESOURCE",
                    "Native executable package assets are forbidden."
                );
            }
            // A file declared executable must name a supported kind and carry managed asset id,
            // component version and manifest digest, and its extension must be one that kind
            // allows.
            if (file.ExecutableAsset)
            {
                observedExecutableAsset = true;
                // The legacy library kind is matched ignoring case and gets the edition code
                // before the ordinal allowlist lookup.
                if (string.Equals(file.ExecutableAssetKind, "WpsJsLibrary", StringComparison.OrdinalIgnoreCase))
                {
                    Fail(
                        "OF-EDITION-001",
                        "Legacy WPS capabilities are not supported by the ElnoRa English edition."
                    );
                }
                // Both the kind lookup and the extension set are ordinal, so kind
                // "vbamodulelibrary" or extension ".BAS" fails even though the broader extension
                // checks ignore case. A ".js" file matches no allowed kind, so it fails whether or
                // not it is declared executable.
                if (
                    file.ExecutableAssetKind is null
                    || file.ManagedAssetId is null
                    || file.ComponentVersion is null
                    || file.ComponentManifestHash is null
                    || !AllowedExecutableAssetExtensions.TryGetValue(
                        file.ExecutableAssetKind,
                        out var allowedExtensions
                    )
                    || !allowedExtensions.Contains(extension)
                )
                {
                    Fail(
                        "TASK_PACKAGE_NON_PORTABLE_RESOURCE",
                        "Executable task asset kind or extension is unsupported."
                    );
                }
            }
            else if (
                file.ExecutableAssetKind is not null
                || file.ComponentVersion is not null
                || file.ComponentManifestHash is not null
            )
            {
                Fail(
                    "SIGNED_PROTOCOL_CONTRACT_INVALID",
                    "Non-executable files cannot declare an executable asset kind."
                );
            }
            else if (ExecutableAssetExtensions.Contains(extension))
            {
                Fail(
                    "TASK_PACKAGE_NON_PORTABLE_RESOURCE",
                    "Executable-capable Office assets must be explicitly declared and reviewed."
                );
            }
            RequireSha256(file.Sha256, nameof(file.Sha256));
            // The checked addition throws OverflowException rather than wrapping, although 2000
            // files of at most 50 MiB each stay far below the range of a long.
            expandedSize = checked(expandedSize + file.Size);
        }
        // The sum of all file sizes may be at most 524,288,000 bytes, which is 500 MiB.
        if (expandedSize > 524_288_000)
        {
            Fail("TASK_PACKAGE_SIZE_LIMIT", "Expanded package size limit exceeded.");
        }
        // The manifest flag must match what the files show in both directions, and any package
        // with an executable asset must declare a risk other than "Low".
        if (manifest.ContainsExecutableAssets != observedExecutableAsset
            || (observedExecutableAsset && manifest.RiskLevel == "Low"))
        {
            Fail(
                "SIGNED_PROTOCOL_CONTRACT_INVALID",
                "Executable asset presence and risk declaration are inconsistent."
            );
        }
    }

    /// <summary>
    /// Validates a signed job: identities, nested reference objects, the validity window and the
    /// execution policy, plus an optional remote transport block.
    /// </summary>
    public static void Validate(SignedJobV1 job)
    {
        ArgumentNullException.ThrowIfNull(job);
        RequireSchemaV1(job.SchemaVersion, "JOB_SCHEMA_UNSUPPORTED");
        RequireText(job.JobId, nameof(job.JobId));
        RequireText(job.IssuerId, nameof(job.IssuerId));
        RequireText(job.SignerKeyId, nameof(job.SignerKeyId));
        // All five nested objects are checked for null together so the field checks below can
        // dereference them directly.
        if (
            job.Target is null
            || job.TaskRef is null
            || job.AuthorizationRef is null
            || job.Validity is null
            || job.ExecutionPolicy is null
        )
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed job references are required.");
        }
        RequireText(job.Target.DeviceId, nameof(job.Target.DeviceId));
        RequireText(job.TaskRef.TaskDefinitionId, nameof(job.TaskRef.TaskDefinitionId));
        RequireText(job.TaskRef.TaskVersion, nameof(job.TaskRef.TaskVersion));
        RequireSha256(job.TaskRef.TaskDefinitionHash, nameof(job.TaskRef.TaskDefinitionHash));
        RequireText(job.AuthorizationRef.AuthorizationId, nameof(job.AuthorizationRef.AuthorizationId));
        RequireText(job.AuthorizationRef.BindingProfileId, nameof(job.AuthorizationRef.BindingProfileId));
        RequireSha256(
            job.AuthorizationRef.BindingProfileHash,
            nameof(job.AuthorizationRef.BindingProfileHash)
        );
        RequireTimestamp(job.Validity.IssuedAt, nameof(job.Validity.IssuedAt));
        RequireTimestamp(job.Validity.NotBefore, nameof(job.Validity.NotBefore));
        RequireTimestamp(job.Validity.ExpiresAt, nameof(job.Validity.ExpiresAt));
        var issuedAt = ParseTimestamp(job.Validity.IssuedAt);
        var notBefore = ParseTimestamp(job.Validity.NotBefore);
        var expiresAt = ParseTimestamp(job.Validity.ExpiresAt);
        // Requires IssuedAt no later than NotBefore and NotBefore strictly earlier than ExpiresAt;
        // IssuedAt equal to NotBefore passes, and NotBefore equal to ExpiresAt fails.
        if (issuedAt > notBefore || notBefore >= expiresAt)
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed job validity window is invalid.");
        }
        // The priority must be Low, Normal or High, and the result policy must be exactly the
        // string "MetadataOnly".
        if (!JobPriorities.Contains(job.ExecutionPolicy.Priority) || job.ExecutionPolicy.ResultPolicy != "MetadataOnly")
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed job protocol v1 permits MetadataOnly results only.");
        }
        // The remote block is optional; when present, all three of its identifiers must be
        // non-blank text.
        var remote = job.TransportExtension?.Remote;
        if (remote is not null)
        {
            RequireText(remote.TenantId, nameof(remote.TenantId));
            RequireText(remote.ControllerId, nameof(remote.ControllerId));
            RequireText(remote.CommandId, nameof(remote.CommandId));
        }
    }

    /// <summary>
    /// Validates a signed result: count and policy limits, identities, digests, the time range,
    /// status and result code, the optional references and then every artifact summary against the
    /// result's own run and attempt.
    /// </summary>
    public static void Validate(SignedResultV1 result)
    {
        ArgumentNullException.ThrowIfNull(result);
        RequireSchemaV1(result.SchemaVersion, "RESULT_SCHEMA_UNSUPPORTED");
        // The artifact list is checked for null and size before the identity fields, so an
        // oversized list is rejected with the artifact code first.
        if (result.ArtifactSummaries is null)
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Artifact summaries are required.");
        }
        if (result.ArtifactSummaries.Count > SignedResultProtocolV1.MaximumArtifactSummaries)
        {
            Fail("RESULT_ARTIFACT_NOT_ALLOWED", "Artifact summary limit exceeded.");
        }
        if (result.ResultPolicy != "MetadataOnly")
        {
            Fail(
                "RESULT_ARTIFACT_NOT_ALLOWED",
                "Signed result protocol v1 permits MetadataOnly results only."
            );
        }
        RequireText(result.ResultId, nameof(result.ResultId));
        RequireText(result.DeviceId, nameof(result.DeviceId));
        RequireText(result.TaskRunId, nameof(result.TaskRunId));
        RequireText(result.TaskDefinitionId, nameof(result.TaskDefinitionId));
        RequireText(result.TaskVersion, nameof(result.TaskVersion));
        RequireSha256(result.TaskDefinitionHash, nameof(result.TaskDefinitionHash));
        RequireText(result.AuthorizationId, nameof(result.AuthorizationId));
        RequireSha256(result.BindingProfileHash, nameof(result.BindingProfileHash));
        RequireText(result.AttemptId, nameof(result.AttemptId));
        RequireSha256(result.FenceTokenHash, nameof(result.FenceTokenHash));
        RequireTimestamp(result.StartedAt, nameof(result.StartedAt));
        RequireTimestamp(result.FinishedAt, nameof(result.FinishedAt));
        // A run may start and finish at the same instant; only a start after the finish fails.
        if (ParseTimestamp(result.StartedAt) > ParseTimestamp(result.FinishedAt))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed result time range is invalid.");
        }
        if (!ResultStatuses.Contains(result.FinalStatus))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Signed result terminal status is invalid.");
        }
        // RequireText runs before the regex so a null code never reaches IsMatch; the pattern then
        // requires an uppercase first letter, as in "OK_DONE".
        RequireText(result.StableResultCode, nameof(result.StableResultCode));
        if (!StableCodePattern().IsMatch(result.StableResultCode))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", "Stable result code is invalid.");
        }
        RequireSha256(result.ArtifactManifestHash, nameof(result.ArtifactManifestHash));
        RequireSha256(result.EvidenceBundleHash, nameof(result.EvidenceBundleHash));
        RequireSha256(result.PackageHash, nameof(result.PackageHash));
        // The external action receipt digest is optional, but when present it must be a
        // well-formed digest.
        if (result.ExternalActionReceiptHash is not null)
        {
            RequireSha256(result.ExternalActionReceiptHash, nameof(result.ExternalActionReceiptHash));
        }
        RequireText(result.DeviceSignerKeyId, nameof(result.DeviceSignerKeyId));
        // Each optional reference may be absent, but when present it must be non-blank and at most
        // 512 characters; a failure reports one shared field name for all four.
        foreach (var optionalReference in new[]
        {
            result.JobId,
            result.CommandId,
            result.IssuerId,
            result.ControllerId
        })
        {
            if (optionalReference is not null)
            {
                RequireText(optionalReference, "optionalResultReference");
            }
        }
        // A result naming a remote command must also name the signed job; a JobId alone is
        // allowed.
        if (result.CommandId is not null && result.JobId is null)
        {
            Fail("RESULT_JOB_MISMATCH", "A remote command result must identify its signed job.");
        }
        // Artifact names are compared case-insensitively, so "Out.csv" and "out.csv" collide.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var artifact in result.ArtifactSummaries)
        {
            // Null entries, unsafe or repeated names, sizes outside 0 to 2^53 − 1 and any artifact
            // marked for upload all fail with the same artifact code.
            if (
                artifact is null
                || !IsSafeRelativePath(artifact.RelativeName)
                || !names.Add(artifact.RelativeName)
                || artifact.Size is < 0 or > 9_007_199_254_740_991
                || artifact.UploadAllowed
            )
            {
                Fail("RESULT_ARTIFACT_NOT_ALLOWED", "MetadataOnly results cannot upload artifact content.");
            }
            RequireSha256(artifact.Sha256, nameof(artifact.Sha256));
            RequireText(artifact.MimeType, nameof(artifact.MimeType));
            RequireText(artifact.TaskRunId, nameof(artifact.TaskRunId));
            RequireText(artifact.AttemptId, nameof(artifact.AttemptId));
            RequireText(artifact.DataClassification, nameof(artifact.DataClassification));
            // The MIME type must be in the allowlist held by SignedResultProtocolV1, and the
            // classification must be one of the five listed values, compared ordinally.
            if (
                !SignedResultProtocolV1.AllowedArtifactMimeTypes.Contains(artifact.MimeType)
                || !ArtifactDataClassifications.Contains(artifact.DataClassification)
            )
            {
                Fail(
                    "SIGNED_PROTOCOL_CONTRACT_INVALID",
                    "Artifact metadata allowlist validation failed."
                );
            }
            RequireSha256(
                artifact.ArtifactCommitRecordHash,
                nameof(artifact.ArtifactCommitRecordHash)
            );
            // Each summary must carry exactly the result's TaskRunId and AttemptId, compared
            // ordinally, so summaries from another attempt cannot be mixed in.
            if (
                artifact.TaskRunId != result.TaskRunId
                || artifact.AttemptId != result.AttemptId
            )
            {
                Fail(
                    "RESULT_JOB_MISMATCH",
                    "Artifact summary does not belong to the signed run attempt."
                );
            }
        }
    }

    /// <summary>
    /// The failure code can be overridden so each record type reports its own schema code; the
    /// default is the generic contract code.
    /// </summary>
    public static void RequireSchemaV1(
        int schemaVersion,
        string code = "SIGNED_PROTOCOL_CONTRACT_INVALID"
    )
    {
        if (schemaVersion != 1)
        {
            Fail(code, "Only signed protocol schema version 1 is supported.");
        }
    }

    /// <summary>
    /// Wraps the key in a one-element array and delegates to the trust validator's role separation
    /// check.
    /// </summary>
    public static void Validate(SignedProtocolKeyReferenceV1 key)
    {
        ArgumentNullException.ThrowIfNull(key);
        SignedProtocolTrustValidator.ValidateSeparatedRoles([key]);
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only text and anything longer than 512 characters; the
    /// message carries the field name passed in.
    /// </summary>
    public static void RequireText(string? value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512)
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", $"{fieldName} is invalid.");
        }
    }

    /// <summary>
    /// Returns whether a logical reference is acceptable with respect to the declared slots. Only
    /// references with a binding or credential scheme are looked up; every other scheme is accepted
    /// here and left to the pattern checks.
    /// </summary>
    private static bool ReferencesDeclaredSlot(
        string reference,
        IReadOnlySet<string> resourceSlotKeys
    )
    {
        var separator = reference.IndexOf("://", StringComparison.Ordinal);
        // A reference without "://" gets an empty scheme and therefore returns true.
        var scheme = separator < 0 ? "" : reference[..separator];
        if (scheme is not ("binding" or "credential"))
        {
            // The signed task slot determines Binding/CredentialReference
            // eligibility. Runtime asset/plugin references do not require a
            // Binding-bearing ResourceSlot.
            return true;
        }
        return resourceSlotKeys.Contains(reference[(separator + 3)..]);
    }

    /// <summary>
    /// Decides whether a property name looks sensitive, in three tiers: an exact name match
    /// ignoring case, a fragment match on the name reduced to lowercase letters and digits, and a
    /// whole-word match after splitting camel case.
    /// </summary>
    private static bool IsSensitiveDefinitionKey(string propertyName)
    {
        if (SensitiveDefinitionKeys.Contains(propertyName))
        {
            return true;
        }
        // Dropping separators lets "db_Password" and "DbPassword" both become "dbpassword", which
        // contains the fragment "password".
        var normalized = new string(propertyName
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
        if (SensitiveDefinitionKeyFragments.Any(fragment => normalized.Contains(
                fragment,
                StringComparison.Ordinal
            )))
        {
            return true;
        }

        // Inserts a space at each lower-to-upper boundary, so "authToken" becomes "auth Token",
        // splits as "auth" and "token", and matches the word "token" even though "token" is not a
        // fragment.
        var camelSplit = CamelCaseBoundaryPattern().Replace(propertyName, "$1 $2");
        return NonAlphaNumericPattern().Split(camelSplit.ToLowerInvariant())
            .Any(SensitiveDefinitionKeyWords.Contains);
    }

    /// <summary>
    /// Matches bearer tokens, private key headers, password- or token-style assignments such as
    /// "secret=" and connection-string pieces such as "Server=host;", ignoring case.
    /// </summary>
    private static bool LooksLikeSecretValue(string value) =>
        SecretValuePattern().IsMatch(value);

    /// <summary>
    /// Treats any text with "://" that is not a valid logical reference as a local path, so a file
    /// URL or web URL returns true. Otherwise drive-letter paths, UNC and backslash-rooted paths
    /// and slash-rooted paths return true, and "data\x" returns false.
    /// </summary>
    private static bool LooksLikeLocalAbsolutePath(string value)
    {
        if (value.Contains("://", StringComparison.Ordinal))
        {
            return !LogicalReferencePattern().IsMatch(value);
        }
        return WindowsAbsolutePathPattern().IsMatch(value)
            || value.StartsWith(@"\\", StringComparison.Ordinal)
            || value.StartsWith(@"\", StringComparison.Ordinal)
            || value.StartsWith("/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only forward-slash relative paths such as "macros/Module1.bas"; backslashes and
    /// colons are rejected outright, which rules out drive letters and alternate stream names.
    /// </summary>
    private static bool IsSafeRelativePath(string? value)
    {
        if (
            string.IsNullOrWhiteSpace(value)
            || value.Length > 512
            || value.StartsWith("/", StringComparison.Ordinal)
            || value.Contains('\\')
            || value.Contains(':')
        )
        {
            return false;
        }
        // Every segment must be non-empty, so "a//b" and a trailing "/" fail; it must not be "."
        // or "..", end in a space or dot, or be a reserved device name.
        return value.Split('/').All(segment =>
            segment.Length > 0
            && segment is not "." and not ".."
            && !segment.EndsWith(' ')
            && !segment.EndsWith('.')
            && !IsReservedWindowsName(segment)
        );
    }

    /// <summary>
    /// Only the text before the first dot is tested, so "nul.tar.gz" and "Com1.txt" are reserved
    /// while "console.txt" is not.
    /// </summary>
    private static bool IsReservedWindowsName(string segment)
    {
        var baseName = segment.Split('.')[0];
        return ReservedWindowsNamePattern().IsMatch(baseName);
    }

    /// <summary>
    /// A digest must be written as "sha256:" followed by exactly 64 lowercase hex digits; uppercase
    /// hex fails.
    /// </summary>
    private static void RequireSha256(string? value, string fieldName)
    {
        if (value is null || !Sha256Pattern().IsMatch(value))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", $"{fieldName} is not a SHA-256 digest.");
        }
    }
    /// <summary>
    /// Gives callers outside this class the same digest rule and failure code.
    /// </summary>
    public static void RequireSha256Digest(string? value, string fieldName) =>
        RequireSha256(value, fieldName);
    /// <summary>
    /// The regex demands a full date and time with an explicit "Z" or offset, so local times
    /// without a zone are rejected. TryParse then rejects values the pattern allows but the
    /// calendar does not, such as a month of 13.
    /// </summary>
    public static bool IsIso8601Timestamp(string? value) =>
        value is not null
        && TimestampPattern().IsMatch(value)
        && DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out _
        );

    /// <summary>
    /// Allowed slot kinds, compared ordinally, so "file" does not match "File".
    /// </summary>
    private static readonly IReadOnlySet<string> ResourceKinds =
        new HashSet<string>(
            [
                "File", "Directory", "ManagedAsset", "CredentialReference",
                "PluginAction", "ExternalActionProfile", "OfficeEngine"
            ],
            StringComparer.Ordinal
        );

    /// <summary>
    /// Rejects lists over 256 entries, any entry that is blank or longer than 256 characters, and
    /// ordinal duplicates; an empty list passes, and "Read" and "read" count as distinct.
    /// </summary>
    private static void ValidateStringSet(IReadOnlyList<string> values, string fieldName)
    {
        if (
            values.Count > 256
            || values.Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 256)
            || values.Distinct(StringComparer.Ordinal).Count() != values.Count
        )
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", $"{fieldName} is invalid.");
        }
    }

    private static void RequireTimestamp(string? value, string fieldName)
    {
        if (!IsIso8601Timestamp(value))
        {
            Fail("SIGNED_PROTOCOL_CONTRACT_INVALID", $"{fieldName} is not an ISO-8601 timestamp.");
        }
    }

    /// <summary>
    /// The string sets below are ordinal and so case-sensitive, except the two package extension
    /// sets, which ignore case.
    /// </summary>
    private static readonly IReadOnlySet<string> ResourceAccess =
        new HashSet<string>(["Read", "Write", "ReadWrite", "Execute"], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> CreatePolicies =
        new HashSet<string>(["Never", "RequireApproval", "ManagedWorkspace"], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> ResultStatuses =
        new HashSet<string>(
            [
                "Succeeded", "Failed", "Cancelled", "Expired", "Rejected",
                "ManualReviewRequired", "ResultPendingConfirmation"
            ],
            StringComparer.Ordinal
        );
    private static readonly IReadOnlySet<string> RiskLevels =
        new HashSet<string>(["Low", "Medium", "High", "Critical"], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> PortableTaskKinds =
        new HashSet<string>(["Macro", "PluginAction", "Workflow"], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> PortableStepActions =
        new HashSet<string>(
            ["ReadWorkbook", "RunMacro", "office_macro", "plugin_action"],
            StringComparer.Ordinal
        );
    private static readonly IReadOnlySet<string> JobPriorities =
        new HashSet<string>(["Low", "Normal", "High"], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> ArtifactDataClassifications =
        new HashSet<string>(
            ["Public", "Internal", "Confidential", "Restricted", "Business"],
            StringComparer.Ordinal
        );
    private static readonly IReadOnlySet<string> AllowedRequiredEngines =
        new HashSet<string>(["excel_vba", "plugin"], StringComparer.Ordinal);
    private static readonly IReadOnlyDictionary<string, IReadOnlySet<string>>
        AllowedExecutableAssetExtensions =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
        {
            ["VbaModuleLibrary"] = new HashSet<string>(
                [".bas", ".cls", ".frm"], StringComparer.Ordinal),
            ["MacroEnabledWorkbook"] = new HashSet<string>(
                [".xlsm", ".xlam", ".xlsb"], StringComparer.Ordinal)
        };
    private static readonly IReadOnlySet<string> ForbiddenPackageExtensions =
        new HashSet<string>(
            [".exe", ".dll", ".sys", ".com", ".bat", ".cmd", ".ps1", ".msi"],
            StringComparer.OrdinalIgnoreCase
        );
    /// <summary>
    /// Extensions that need an explicit executable declaration; ".js" is listed here but not in any
    /// allowed executable kind.
    /// </summary>
    private static readonly IReadOnlySet<string> ExecutableAssetExtensions =
        new HashSet<string>(
            [".bas", ".cls", ".frm", ".js", ".xlsm", ".xlam", ".xlsb"],
            StringComparer.OrdinalIgnoreCase
        );
    /// <summary>
    /// Exact property names treated as sensitive, matched ignoring case.
    /// </summary>
    private static readonly IReadOnlySet<string> SensitiveDefinitionKeys =
        new HashSet<string>(
            [
                "password", "token", "connectionstring", "credentialvalue", "secret",
                "workbookpath", "wpsjssaveaspath", "inputpaths", "outputpath",
                "machinename", "username", "pid", "hwnd"
            ],
            StringComparer.OrdinalIgnoreCase
        );
    /// <summary>
    /// Substrings searched for in the normalized lowercase property name.
    /// </summary>
    private static readonly string[] SensitiveDefinitionKeyFragments =
    [
        "password", "passwd", "secret", "connectionstring", "credentialvalue",
        "apikey", "accesskey", "privatekey"
    ];
    /// <summary>
    /// Whole lowercase words searched for after the camel-case split, so "token" matches
    /// "authToken" but not "tokenizer".
    /// </summary>
    private static readonly IReadOnlySet<string> SensitiveDefinitionKeyWords =
        new HashSet<string>(
            ["password", "passwd", "token", "secret", "authorization", "cookie", "dsn", "certificate"],
            StringComparer.Ordinal
        );

    /// <summary>
    /// A letter followed by up to 127 letters, digits, underscores, dots or hyphens, 128 characters
    /// at most.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_.-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierPattern();
    [GeneratedRegex(@"^\.[a-z0-9]{1,16}$", RegexOptions.CultureInvariant)]
    private static partial Regex ExtensionPattern();
    [GeneratedRegex(@"^(?:0|[1-9][0-9]*)(?:\.(?:0|[1-9][0-9]*)){1,3}$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();
    /// <summary>
    /// Up to seven fractional-second digits are allowed, and the zone must be "Z" or a signed hh:mm
    /// offset.
    /// </summary>
    [GeneratedRegex(
        @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|[+-][0-9]{2}:[0-9]{2})$",
        RegexOptions.CultureInvariant)]
    private static partial Regex TimestampPattern();
    [GeneratedRegex(@"^[A-Za-z]:[\\/]", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsAbsolutePathPattern();
    [GeneratedRegex(
        @"^(?:(?:binding|credential|workspace|results)://[A-Za-z][A-Za-z0-9_.-]{0,127}|(?:plugin|asset)://[A-Za-z][A-Za-z0-9_.-]{0,127}/[A-Za-z][A-Za-z0-9_.-]{0,127})$",
        RegexOptions.CultureInvariant)]
    private static partial Regex LogicalReferencePattern();
    [GeneratedRegex(
        @"^asset://[A-Za-z][A-Za-z0-9_.-]{0,127}/[A-Za-z][A-Za-z0-9_.-]{0,127}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex AssetReferencePattern();
    [GeneratedRegex(@"^sha256:[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();
    /// <summary>
    /// Stable result codes start with an uppercase letter and use only uppercase letters, digits,
    /// underscores, dots and hyphens.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][A-Z0-9_.-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex StableCodePattern();
    /// <summary>
    /// Captures a lowercase letter or digit followed by an uppercase letter, so the replacement can
    /// put a space between them.
    /// </summary>
    [GeneratedRegex(@"([a-z0-9])([A-Z])", RegexOptions.CultureInvariant)]
    private static partial Regex CamelCaseBoundaryPattern();
    [GeneratedRegex(@"[^a-zA-Z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex NonAlphaNumericPattern();
    [GeneratedRegex(
        @"(?:\bBearer\s+[A-Za-z0-9._~+/-]+=*|-----BEGIN [A-Z ]*PRIVATE KEY-----|(?:password|passwd|token|secret)\s*[:=]|(?:Server|Data Source)=[^;]+;)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SecretValuePattern();
    /// <summary>
    /// Matches the whole base name only, ignoring case, so "COM1" matches and "COM10" does not.
    /// </summary>
    [GeneratedRegex(@"^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ReservedWindowsNamePattern();

    /// <summary>
    /// The callers shown run RequireTimestamp on the value first, so the format has already been
    /// checked before this parse.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind
        );

    /// <summary>
    /// DoesNotReturn lets the compiler treat code after a Fail call as unreachable, which is what
    /// allows fields checked for null just before to be used without further checks.
    /// </summary>
    [DoesNotReturn]
    private static void Fail(string code, string message) =>
        throw new SignedProtocolException(code, message, null);
}
