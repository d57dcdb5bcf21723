/*
 * Turns a stored TaskDefinition into an unsigned export draft for the signed task protocol. The
 * draft holds a portable task definition, a package manifest, extra package files and a privacy
 * audit. CreateDraft first rejects anything the protocol cannot represent. It then replaces
 * concrete paths and credentials with named resource slots for the receiver to bind. Finally it
 * builds a single "execute" step, either for a plugin action or for an Excel macro. VBA module
 * sources are read from the repository and packaged together with a per-component manifest whose
 * hash is recorded in the package file list.
 */
using ElnoRa.Contracts;
using ElnoRa.Core;
using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Infrastructure;

public sealed class PortableTaskProjectionService
{
    /// <summary>
    /// Used only to look up plugins and VBA module versions while a draft is built.
    /// </summary>
    private readonly ElnoRaRepository _repository;
    public PortableTaskProjectionService(ElnoRaRepository repository) => _repository = repository;

    public PortableTaskExportDraftV1 CreateDraft(
        TaskDefinition task,
        string publisherId,
        string publisherKeyId,
        DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(task);
        EnglishEditionPolicy.EnsureSupported(task);
        RequireIdentity(publisherId, nameof(publisherId));
        RequireIdentity(publisherKeyId, nameof(publisherKeyId));
        RejectUnsupportedLegacyState(task);

        var slots = new List<ResourceSlotV1>();
        var references = new List<string>();
        AddPathSlots(task, slots, references);
        AddCredentialSlots(task, slots, references);
        // Keys are package-relative paths compared case-insensitively, so two assets differing
        // only in letter case collide on Add.
        var packagedFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var templates = new List<TaskPackageFileV1>();
        var assetReferences = new List<string>();
        string engine;
        PortableTaskStepV1 step;
        List<string> plugins = [], pluginActions = [];
        if (task.TaskKind == AutomationTaskKind.ExecutablePlugin)
        {
            var plugin = ResolvePlugin(task);
            var action = string.IsNullOrWhiteSpace(task.PluginActionId) ? "default" : task.PluginActionId;
            engine = "plugin";
            plugins.Add($"{plugin.Id}@{plugin.Version}");
            pluginActions.Add($"{plugin.Id}/{action}");
            // Added to the shared references list before the step is built, so the plugin
            // reference is sorted in with the slot references.
            references.Add($"plugin://{plugin.Id}/{action}");
            step = CreateExecutionPolicy(task) with
            {
                StepId = "execute",
                Action = PortableTaskActionIdentifiers.PluginAction,
                ResourceReferences = [.. references.Order(StringComparer.Ordinal)],
                AssetReferences = [],
                DependsOnStepIds = [],
                PluginId = plugin.Id,
                PluginVersion = plugin.Version,
                PluginManifestHash = NormalizeSha256(plugin.ManifestHash!),
                PluginActionId = action
            };
        }
        else
        {
            // Throws unless the engine resolves to Excel; this runs before assets are added.
            engine = RequiredEngine(task);
            AddManagedMacroAssets(task, packagedFiles, templates, assetReferences);
            step = CreateExecutionPolicy(task) with
            {
                StepId = "execute",
                Action = PortableTaskActionIdentifiers.OfficeMacro,
                ResourceReferences = [.. references.Order(StringComparer.Ordinal)],
                AssetReferences = [.. assetReferences.Order(StringComparer.Ordinal)],
                DependsOnStepIds = [],
                EntryPoint = task.MacroEntry,
                InvocationMode = task.MacroInvocationMode.ToString(),
                InputIterationMode = task.InputIterationMode.ToString(),
                InputPathHandlingMode = task.InputPathHandlingMode.ToString(),
                InputFilePatterns = task.InputFilePatterns,
                RecurseInputDirectories = task.RecurseInputDirectories
            };
        }
        var taskDefinition = new PortableTaskDefinitionV1
        {
            TaskDefinitionId = $"task-{task.Id:N}",
            TaskVersion = $"{task.Version}.0",
            DisplayName = task.Name,
            TaskKind = task.TaskKind == AutomationTaskKind.ExecutablePlugin
                ? PortableTaskActionIdentifiers.PluginTaskKind
                : PortableTaskActionIdentifiers.MacroTaskKind,
            RequiredEngine = engine,
            RequiredCapabilities = task.TaskKind == AutomationTaskKind.ExecutablePlugin
                ? [PortableTaskActionIdentifiers.PluginActionCapability, PortableTaskActionIdentifiers.TaskExecuteCapability]
                : [PortableTaskActionIdentifiers.OfficeMacroCapability, PortableTaskActionIdentifiers.TaskExecuteCapability],
            RequiredPluginActions = pluginActions,
            RequiredExternalActionScopes = [],
            RiskLevel = task.TaskKind == AutomationTaskKind.ExecutablePlugin || assetReferences.Count > 0 ? "High" : "Medium",
            ResourceSlots = [.. slots.OrderBy(slot => slot.Key, StringComparer.Ordinal)],
            AssetReferences = [.. assetReferences.Order(StringComparer.Ordinal)],
            Definition = new PortableTaskBodyV1
            {
                Steps = [step]
            }
        };
        // Validation runs before the manifest is built, so the hash below is computed only for a
        // definition that passed.
        SignedProtocolValidator.Validate(taskDefinition);
        var manifest = new TaskPackageManifestV1
        {
            PackageId = $"package-{task.Id:N}-v{task.Version}",
            PublisherId = publisherId,
            PublisherKeyId = publisherKeyId,
            CreatedAt = createdAtUtc.ToUniversalTime().ToString(ElnoRaProtocolRuntimeGuard.TimestampFormat),
            TaskDefinitionId = taskDefinition.TaskDefinitionId,
            TaskVersion = taskDefinition.TaskVersion,
            TaskDefinitionHash = SignedProtocolDigests.ComputeTaskDefinitionHash(taskDefinition),
            PackageHash = $"sha256:{new string('0', 64)}",
            RequiredElnoRaVersion = ElnoRaVersion.Current.ToString(3),
            RequiredEngine = engine,
            RequiredCapabilities = taskDefinition.RequiredCapabilities,
            RequiredPlugins = plugins,
            RequiredPluginActions = pluginActions,
            RequiredExternalActionScopes = [],
            RiskLevel = taskDefinition.RiskLevel,
            ContainsExecutableAssets = templates.Any(file => file.ExecutableAsset),
            ContainsBusinessData = false,
            Files = templates
        };
        return new()
        {
            Request = new()
            {
                Manifest = manifest,
                TaskDefinition = taskDefinition,
                AdditionalFiles = packagedFiles,
                SignedAtUtc = createdAtUtc
            },
            PrivacyAudit = new()
            {
                TaskDefinitionId = taskDefinition.TaskDefinitionId,
                TaskVersion = taskDefinition.TaskVersion,
                ResourceSlotCount = slots.Count,
                ExecutableAssetCount = templates.Count(file => file.ExecutableAsset),
                PackagedFileCount = packagedFiles.Count + 2,
                ContainsSenderPaths = false,
                ContainsCredentialValues = false,
                ContainsBusinessData = false,
                ResourceSlotKeys = slots.Select(slot => slot.Key).Order(StringComparer.Ordinal).ToArray(),
                AssetReferences = assetReferences.Order(StringComparer.Ordinal).ToArray()
            }
        };
    }

    /// <summary>
    /// Copies only the timing, retry and policy settings; the with-expressions in CreateDraft add
    /// the identity and action fields on top.
    /// </summary>
    private static PortableTaskStepV1 CreateExecutionPolicy(TaskDefinition task) => new()
    {
        InactivityTimeoutMinutes = task.InactivityTimeoutMinutes,
        MaxRuntimeMinutes = task.MaxRuntimeMinutes,
        GracefulCancelSeconds = task.GracefulCancelSeconds,
        HeartbeatExpectedSeconds = task.HeartbeatExpectedSeconds,
        RetryCount = task.RetryCount,
        RetryDelaySeconds = task.RetryDelaySeconds,
        FailurePolicy = task.FailurePolicy.ToString(),
        BackupPolicy = task.BackupPolicy.ToString()
    };

    /// <summary>
    /// Any one of these conditions rejects the whole export; an empty Parameters or
    /// PluginParameters collection with no inline source passes the first check.
    /// </summary>
    private static void RejectUnsupportedLegacyState(TaskDefinition task)
    {
        if (task.Parameters.Count > 0 || task.PluginParameters.Count > 0 ||
            !string.IsNullOrWhiteSpace(task.InlineVbaCode) ||
            task.MacroSource == MacroSourceKind.InlineVba ||
            task.IndexedWorkbookBatch.Enabled ||
            task.InputPathHandlingMode == InputPathHandlingMode.FolderSelectionQueue)
        {
            Fail("The legacy task contains parameters, inline source, Save As, or advanced runtime state that signed-protocol v1 cannot represent safely.");
        }
        // Plugin tasks must pin an exact version so that ResolvePlugin can look up one specific
        // installed record.
        if (task.TaskKind == AutomationTaskKind.ExecutablePlugin &&
            (string.IsNullOrWhiteSpace(task.PluginId) ||
             task.PluginVersionPolicy != PluginVersionPolicy.Exact ||
             string.IsNullOrWhiteSpace(task.PluginVersion)))
        {
            Fail("Plugin task export requires an exact installed plugin version.");
        }
        // The entry point must start with a letter and use only letters, digits, '_', '.' or '-',
        // up to 128 characters; e.g. "Module1.Run" passes and "1Run" or "Run Me" fail.
        if (task.TaskKind == AutomationTaskKind.SpreadsheetAutomation &&
            (string.IsNullOrWhiteSpace(task.MacroEntry) || task.MacroEntry.Length > 128 ||
             !char.IsLetter(task.MacroEntry[0]) || task.MacroEntry.Any(character =>
                 !char.IsLetterOrDigit(character) && character is not ('_' or '.' or '-'))))
        {
            Fail("Macro entry point cannot be projected to the portable identifier grammar.");
        }
    }

    /// <summary>
    /// Only kind, access, create policy and lowercased extensions are recorded for each path; the
    /// path text itself is not put into the slot.
    /// </summary>
    private static void AddPathSlots(
        TaskDefinition task,
        ICollection<ResourceSlotV1> slots,
        ICollection<string> references)
    {
        if (!string.IsNullOrWhiteSpace(task.WorkbookPath))
            AddSlot(slots, references, "Workbook", "File", "ReadWrite", "Never", Extensions(task.WorkbookPath));
        // Numbering starts at 1 and counts only non-blank paths, e.g. ["a.xlsx", "", "C:\\data"]
        // gives Input1 and Input2.
        var inputIndex = 0;
        foreach (var path in task.InputPaths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            inputIndex++;
            string full; try { full = Path.GetFullPath(path); }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                throw NonPortable("An input path cannot be classified safely.", exception);
            }
            // A file is checked before a directory, and the path must exist on the exporting
            // machine, otherwise export fails.
            var kind = File.Exists(full) ? "File" : Directory.Exists(full) ? "Directory" : throw NonPortable("An input path is missing or inaccessible during export.");
            // Extensions come from the path's text, so a directory whose name contains a dot, such
            // as "reports.v2", gets ".v2" as its allowed extension.
            AddSlot(slots, references, $"Input{inputIndex}", kind, "Read", "Never", Extensions(path));
        }
        if (!string.IsNullOrWhiteSpace(task.OutputPath))
            AddSlot(slots, references, "Output", "Directory", "Write", "RequireApproval", []);
    }

    private static void AddCredentialSlots(
        TaskDefinition task,
        ICollection<ResourceSlotV1> slots,
        ICollection<string> references)
    {
        if (!string.IsNullOrWhiteSpace(task.MacroCredentialId))
            AddSlot(slots, references, "MacroCredential", "CredentialReference", "Execute", "Never", [], "credential");
        if (!string.IsNullOrWhiteSpace(task.OpenCredentialId))
            AddSlot(slots, references, "OpenCredential", "CredentialReference", "Execute", "Never", [], "credential");
        // Plugin slot names are sorted ordinally and must start with a letter, use only letters,
        // digits, '_' or '-' (no '.'), and be at most 64 characters long.
        foreach (var pluginSlot in task.PluginCredentialIds.Keys.Order(StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(pluginSlot) || pluginSlot.Length > 64 ||
                !char.IsLetter(pluginSlot[0]) || pluginSlot.Any(character =>
                    !char.IsLetterOrDigit(character) && character is not ('_' or '-')))
            {
                Fail("A plugin credential slot name is not portable.");
            }
            AddSlot(slots, references, "Credential-" + pluginSlot, "CredentialReference", "Execute", "Never", [], "credential");
        }
    }

    /// <summary>
    /// Every slot is required and disallows UNC and removable locations; only File and Directory
    /// kinds are marked as carrying business data.
    /// </summary>
    private static void AddSlot(
        ICollection<ResourceSlotV1> slots,
        ICollection<string> references,
        string key,
        string kind,
        string access,
        string createPolicy,
        IReadOnlyList<string> extensions,
        string scheme = "binding")
    {
        slots.Add(new()
        {
            Key = key,
            Kind = kind,
            Required = true,
            Access = access,
            CreatePolicy = createPolicy,
            AllowedExtensions = extensions,
            AllowUnc = false,
            AllowRemovable = false,
            ContainsBusinessData = kind is "File" or "Directory",
            Description = $"Receiver-provided {key} resource."
        });
        references.Add($"{scheme}://{key}");
    }

    /// <summary>
    /// Workbook-sourced macros add nothing and return normally, ModuleLibrary adds one packaged
    /// asset per referenced module, and any other source fails.
    /// </summary>
    private void AddManagedMacroAssets(
        TaskDefinition task,
        IDictionary<string, byte[]> files,
        ICollection<TaskPackageFileV1> templates,
        ICollection<string> references)
    {
        if (task.MacroSource == MacroSourceKind.ModuleLibrary)
        {
            if (task.VbaModules.Count == 0)
                Fail("VBA ModuleLibrary export requires at least one immutable module version.");
            foreach (var reference in task.VbaModules)
            {
                var module = _repository.GetVbaModule(reference.ModuleId) ??
                    throw NonPortable("A referenced VBA module is unavailable.");
                // A reference without a pinned version takes the module's current version at
                // export time, and the package records that number.
                var version = reference.Version ?? module.CurrentVersion;
                var value = _repository.GetVbaModuleVersion(module.Id, version) ??
                    throw NonPortable("A referenced VBA module version is unavailable.");
                var assetId = $"vba-module-{module.Id:N}";
                var referenceText = $"asset://vba-module/module-{module.Id:N}-v{version}";
                // E.g. module version 4 is packaged under assets/vba/<32-hex id>/v4/module.bas
                // with component.json beside it; referencing the same module and version twice
                // makes the dictionary Add throw.
                var root = $"assets/vba/{module.Id:N}/v{version}";
                AddManagedExecutable(
                    files,
                    templates,
                    root,
                    "module.bas",
                    Encoding.UTF8.GetBytes(value.SourceCode),
                    "text/plain",
                    "VbaModuleLibrary",
                    assetId,
                    $"{version}.0",
                    module.Name);
                references.Add(referenceText);
            }
            return;
        }
        if (task.MacroSource != MacroSourceKind.Workbook)
            Fail("The macro source cannot be converted into a supported immutable asset reference.");
    }

    /// <summary>
    /// Builds a two-level hash chain: component.json records the content hash, and the manifest's
    /// file entry records component.json's hash. The component manifest is added to files but not
    /// to templates, so only the executable itself is listed as a package file.
    /// </summary>
    private static void AddManagedExecutable(
        IDictionary<string, byte[]> files,
        ICollection<TaskPackageFileV1> templates,
        string root,
        string fileName,
        byte[] content,
        string contentType,
        string executableKind,
        string managedAssetId,
        string componentVersion,
        string displayName)
    {
        var relativePath = root + "/" + fileName;
        var componentManifestPath = root + "/component.json";
        var contentHash = Sha256(content);
        var componentManifest =
            SignedProtocolCanonicalJson.Canonicalize(new
            {
                schemaVersion = 1,
                managedAssetId,
                componentVersion,
                displayName,
                executableKind,
                relativePath,
                contentHash
            });
        var componentManifestBytes = Encoding.UTF8.GetBytes(componentManifest);
        var componentManifestHash = Sha256(componentManifestBytes);
        files.Add(componentManifestPath, componentManifestBytes);
        files.Add(relativePath, content);
        templates.Add(new()
        {
            RelativePath = relativePath,
            ContentType = contentType,
            ExecutableAsset = true,
            ExecutableAssetKind = executableKind,
            ManagedAssetId = managedAssetId,
            ComponentVersion = componentVersion,
            ComponentManifestHash = componentManifestHash
        });
    }

    /// <summary>
    /// The plugin must be installed at exactly the pinned version, enabled, marked Valid and carry
    /// a manifest hash.
    /// </summary>
    private PluginRecord ResolvePlugin(TaskDefinition task)
    {
        var plugin = _repository.GetPlugin(task.PluginId!, task.PluginVersion!) ??
            throw NonPortable("The exact plugin version is not installed.");
        if (!plugin.IsEnabled || plugin.ValidationStatus != PluginValidationStatus.Valid || string.IsNullOrWhiteSpace(plugin.ManifestHash))
            Fail("The exact plugin is disabled or invalid.");
        return plugin;
    }

    private static string RequiredEngine(TaskDefinition task) =>
        EnglishEditionPolicy.ResolveEngine(task.Engine) == SpreadsheetEngineKind.Excel
            ? "excel_vba"
            : throw NonPortable("Executable engine selection cannot be exported as a macro task.");

    private static IReadOnlyList<string> Extensions(string path)
    {
        // Lowercased and keeping the leading dot, e.g. "Book.XLSM" gives ".xlsm"; a path with no
        // extension gives an empty list.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension.Length == 0 ? [] : [extension];
    }

    /// <summary>
    /// Rejects blank values, values over 128 characters, and any value not starting with a letter
    /// or containing characters other than letters, digits, '_', '.' or '-'. char.IsLetter accepts
    /// non-ASCII letters too.
    /// </summary>
    private static void RequireIdentity(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || !char.IsLetter(value[0]) ||
            value.Any(character => !char.IsLetterOrDigit(character) && character is not ('_' or '.' or '-')))
        {
            throw NonPortable(name + " is not a portable identifier.");
        }
    }

    /// <summary>
    /// A bare digest is prefixed and lowercased, but a value that already has the prefix is kept as
    /// is. For example, 64 uppercase hex digits without the prefix pass, while "sha256:" followed
    /// by uppercase hex fails the lowercase check. The 71 is the 7-character "sha256:" prefix plus
    /// 64 hex digits.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        var normalized = value.StartsWith("sha256:", StringComparison.Ordinal)
            ? value
            : "sha256:" + value.ToLowerInvariant();
        if (normalized.Length != 71 || normalized[7..].Any(character => !Uri.IsHexDigit(character)) || normalized[7..] != normalized[7..].ToLowerInvariant())
            Fail("The referenced component digest is invalid.");
        return normalized;
    }

    private static string Sha256(byte[] bytes) => $"sha256:{Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()}";

    /// <summary>
    /// Declared void, so the compiler does not treat it as throwing; expression positions such as
    /// ?? use throw NonPortable(...) directly instead.
    /// </summary>
    private static void Fail(string message) => throw NonPortable(message);

    /// <summary>
    /// Every rejection in this class uses this single error code, with the optional inner exception
    /// keeping the path-parsing cause.
    /// </summary>
    private static SignedProtocolException NonPortable(string message, Exception? inner = null) =>
        new("TASK_PACKAGE_NON_PORTABLE_RESOURCE", message, inner);
}
