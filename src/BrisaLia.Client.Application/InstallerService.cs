/*
 * Manages the per-user lifecycle of one product: status inspection, install, repair, uninstall,
 * update check and desktop launch, all through injected file-system, registry, host-probe,
 * dependency, license, update and logging abstractions. Install, Repair and Uninstall each take a
 * non-blocking single-entry lock, work inside a new folder under the transactions directory, and
 * capture the prior registry and state text before changing anything so that a failure can be
 * undone. Install stages files, moves them into the version and package-cache directories,
 * registers the add-in for both registry views, and writes the state and current-version files
 * that the other operations read back. Leftover transaction folders mark an interrupted operation
 * and are recovered or deleted by the next mutating call.
 */
using System.Diagnostics;
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Application;

public sealed class InstallerService
{
    /// <summary>
    /// All file-system reads and writes and all registry changes in this class go through _files
    /// and _registry.
    /// </summary>
    private readonly IFileSystem _files;
    private readonly IRegistryManager _registry;
    private readonly IHostEnvironmentProbe _hosts;
    private readonly IDependencyProbe _dependencies;
    private readonly ILicenseService _licenses;
    private readonly IUpdateService _updates;
    private readonly IOperationLogger _log;
    /// <summary>
    /// Supplies every location used here: root, state file, current pointer, versions, package
    /// cache, transactions, client and logs directories for the selected product.
    /// </summary>
    private readonly ClientPaths _paths;
    private readonly ReleaseManifestService _manifests;
    /// <summary>
    /// Single-permit semaphore that Install, Repair and Uninstall take with Wait(0), so a
    /// concurrent second call gets OPERATION_IN_PROGRESS at once instead of waiting. GetStatus,
    /// CheckForUpdates and the launch methods do not take it.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Kept as an absolute path so Uninstall can test whether it lies inside the client directory
    /// before moving that directory away.
    /// </summary>
    private readonly string _clientExecutablePath;

    /// <summary>
    /// No argument is validated here; the client executable path is resolved against the current
    /// working directory once, at construction.
    /// </summary>
    public InstallerService(IFileSystem files, IRegistryManager registry, IHostEnvironmentProbe hosts,
        IDependencyProbe dependencies, ILicenseService licenses, IUpdateService updates, IOperationLogger log, ClientPaths paths,
        string clientExecutablePath, PackageTrustPolicy? packageTrust = null)
    {
        _files = files;
        _registry = registry;
        _hosts = hosts;
        _dependencies = dependencies;
        _licenses = licenses;
        _updates = updates;
        _log = log;
        _paths = paths;
        // The manifest service shares the same file abstraction; a null packageTrust is passed
        // through unchanged.
        _manifests = new ReleaseManifestService(files, packageTrust);
        _clientExecutablePath = Path.GetFullPath(clientExecutablePath);
    }

    /// <summary>
    /// Builds a status snapshot without taking the operation lock. Health starts as NotInstalled,
    /// becomes Healthy when a state file exists, and drops to Damaged for any missing or
    /// hash-mismatched component, incomplete registration, or any leftover transaction folder. A
    /// running host or an unavailable required dependency adds an issue text but leaves health as
    /// it is. The transaction check also runs without state, so a stray transaction folder reports
    /// Damaged even when nothing is installed.
    /// </summary>
    public ProductStatus GetStatus(string? packageRoot = null)
    {
        var host = _hosts.Inspect();
        var state = ReadState();
        // Uses the package manifest when packageRoot holds one that loads, otherwise the cached
        // manifest of the installed version; null when neither loads, which yields an empty
        // dependency list and EmptyRegistration.
        var manifest = TryLoadManifest(packageRoot, state);
        var dependencies = _dependencies.Inspect(manifest?.Dependencies ?? Array.Empty<DependencySpec>());
        // Paths are looked up only when both state and manifest exist; FindInstalledPath uses
        // Single, so a state lacking the runtime component ID, or holding it twice, throws here
        // instead of giving null.
        var x86 = state is null || manifest is null ? null : FindInstalledPath(state, manifest.Runtime.X86ComponentId);
        var x64 = state is null || manifest is null ? null : FindInstalledPath(state, manifest.Runtime.X64ComponentId);
        var registration = manifest is null ? EmptyRegistration() : _registry.Inspect(manifest, x86, x64);
        var issues = new List<string>();
        var health = InstallationHealth.NotInstalled;
        if (state is not null)
        {
            health = InstallationHealth.Healthy;
            foreach (var component in state.Components)
            {
                // Existence is tested first so a missing file is reported as missing and never
                // hashed; each component adds at most one issue.
                if (!_files.FileExists(component.InstalledPath))
                {
                    issues.Add($"Component missing: {Path.GetFileName(component.InstalledPath)}");
                    health = InstallationHealth.Damaged;
                }
                else if (!_files.ComputeSha256(component.InstalledPath).Equals(component.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add($"Component modified: {Path.GetFileName(component.InstalledPath)}");
                    health = InstallationHealth.Damaged;
                }
            }
            if (!registration.Complete)
            {
                issues.Add("x86/x64 COM or Microsoft Excel registration is incomplete.");
                health = InstallationHealth.Damaged;
            }
        }
        foreach (var dependency in dependencies.Where(item => item.Required && !item.Available))
            issues.Add($"Required dependency unavailable: {dependency.DisplayName} ({dependency.Detail})");
        if (host.AnyRunning) issues.Add("Host is running: " + host.RunningSummary);
        if (HasIncompleteTransactions())
        {
            issues.Add("An incomplete transaction was detected; the next install, repair, or uninstall will perform a safe recovery first.");
            health = InstallationHealth.Damaged;
        }

        // Product ID and display name fall back from manifest to state to the configured product
        // ID, so a status can be reported with neither manifest nor state.
        return new ProductStatus(
            ClientIdentity.ClientVersion,
            manifest?.Product.Id ?? state?.ProductId ?? _paths.ProductId,
            manifest?.Product.DisplayName ?? state?.DisplayName ?? _paths.ProductId,
            state?.InstalledVersion, health, host, dependencies, registration, issues,
            _licenses.GetStatus(manifest), _updates.GetStatus(manifest), _log.LogDirectory);
    }

    /// <summary>
    /// Installs the release at packageRoot as a transaction: verify the package and product ID,
    /// require the host closed and the root writable, recover uninstall leftovers, compare
    /// versions, stage into a new transaction folder, move into the version and cache directories,
    /// copy the client executable, register, write state and re-verify. Before the move a failure
    /// only deletes the transaction folder; after it TryRollbackInstall restores registry, state
    /// files and client executable and deletes the new directories. operationName is recorded as
    /// LastSuccessfulOperation.
    /// </summary>
    public OperationResult Install(string packageRoot, bool allowDowngrade = false, string operationName = "install")
    {
        var correlationId = NewCorrelationId();
        if (!_operationLock.Wait(0)) return BusyResult(correlationId);
        var steps = new List<OperationStep>();
        // Rollback inputs; all of them are read before committed becomes true, and a null
        // previousState or previousCurrent then means that file did not exist, so rollback deletes
        // it.
        string? transactionRoot = null, committedVersion = null, committedCache = null, clientBackup = null, previousState = null, previousCurrent = null;
        ProductManifest? manifestForRollback = null;
        IRegistrySnapshot? registrySnapshot = null;
        var committed = false;
        var clientCreated = false;
        // Cleared only when the same-version path hands off to Repair, so the finally block does
        // not release a permit that was already released.
        var releaseLock = true;
        try
        {
            _log.Prune();
            _log.Write(correlationId, "INFO", operationName + " started");
            // Any failure from here until the transaction folder is created leaves nothing to
            // undo.
            var release = _manifests.LoadAndVerify(packageRoot);
            var manifest = release.Manifest;
            manifestForRollback = manifest;
            steps.Add(new OperationStep("Verify release manifest and hashes", true, manifest.Product.Version));
            // Ordinal comparison, so product IDs must match exactly, including letter case.
            if (!manifest.Product.Id.Equals(_paths.ProductId, StringComparison.Ordinal))
            {
                throw new ClientException("PACKAGE_MANIFEST_INVALID",
                    "The release package product does not match the current selection.",
                    "selected=" + _paths.ProductId + "; package=" + manifest.Product.Id,
                    "Please reselect the correct release package or product ID.");
            }

            EnsureHostsClosed(_hosts.Inspect());
            steps.Add(new OperationStep("Check Microsoft Excel process", true, "Microsoft Excel is not running"));
            if (!_files.IsDirectoryWritable(_paths.Root))
                throw new ClientException("INSTALL_DIRECTORY_NOT_WRITABLE", "The current user's install directory is not writable.",
                    _paths.Root, "Please check the current user's permissions on LOCALAPPDATA.");
            // Moves back any product or client directory left in a transaction folder by an
            // interrupted Uninstall, so the ReadState call below sees the real prior installation.
            RecoverInterruptedUninstall(steps);

            var current = ReadState();
            var target = SemVersion.Parse(manifest.Product.Version);
            if (current is not null)
            {
                var installed = SemVersion.Parse(current.InstalledVersion);
                // For one hard-coded product ID the downgrade check ignores allowDowngrade.
                // Example: installed 2.1.0, target 2.0.0; with allowDowngrade false it is rejected
                // for every product, with allowDowngrade true it proceeds for all products except
                // that one.
                var enforceAntiDowngrade = manifest.Product.Id.Equals("elnora-desktop", StringComparison.Ordinal);
                if (target < installed && (enforceAntiDowngrade || !allowDowngrade))
                {
                    throw new ClientException("DOWNGRADE_REJECTED",
                        "Overwriting a newer version with an older one is not allowed by default.",
                        $"installed={installed}; target={target}",
                        enforceAntiDowngrade
                            ? "This product enforces anti-downgrade; install a newer trusted release."
                            : "If a downgrade is truly required, explicitly pass --allow-downgrade in the CLI.");
                }
                // Same version: a healthy install is either a no-op or a content conflict, and an
                // unhealthy one is handed to Repair with this package as the source.
                if (target == installed)
                {
                    // GetStatus is given the verified package root, so its manifest comes from
                    // this package; Healthy requires matching component hashes, complete
                    // registration and no transaction folders.
                    if (GetStatus(release.Root).Health == InstallationHealth.Healthy)
                    {
                        // Stops a package that reuses the installed version number with different
                        // components, hashes or paths; only identical content counts as already
                        // installed.
                        if (!SameReleaseContent(current, manifest, out var difference))
                            throw new ClientException("SAME_VERSION_PACKAGE_MISMATCH",
                                "A package with this version has different content from the installed release.",
                                difference,
                                "Use a new version number for changed content; the installer will not silently skip this conflict.");
                        CleanupOrphanTransactions();
                        return Result(true, "ALREADY_INSTALLED", "The current version is already fully installed.",
                            manifest.Product.Version, "No reinstall is needed.", correlationId, false, steps);
                    }
                    // The permit is released before calling Repair because Repair takes it with
                    // Wait(0) and would otherwise return OPERATION_IN_PROGRESS.
                    _operationLock.Release();
                    releaseLock = false;
                    return Repair(release.Root);
                }
            }
            else
            {
                // Runs only when no state exists: clears version or cache directories left by an
                // install interrupted before state was written, which the existence check further
                // down would otherwise reject.
                RecoverIncompleteTarget(manifest, steps);
            }

            // Conflict detection uses the final DLL paths predicted by VersionDllPath, matching
            // the layout StageRelease creates, because nothing is staged yet; a non-empty result
            // describes the conflicting registration.
            var conflict = _registry.FindConflict(CreateRegistrationRequest(manifest,
                VersionDllPath(manifest, manifest.Runtime.X86ComponentId, "x86"),
                VersionDllPath(manifest, manifest.Runtime.X64ComponentId, "x64")));
            if (!string.IsNullOrEmpty(conflict))
                throw new ClientException("COM_REGISTRY_CONFLICT", "A conflicting COM registration with the same name was detected.", conflict,
                    "Please contact technical support to confirm the publisher of the existing add-in.");

            // Each attempt gets its own folder named by a 32-hex-digit GUID; its version and
            // package subfolders are the staging areas that become the committed directories by a
            // move.
            var transactionId = Guid.NewGuid().ToString("N");
            transactionRoot = Path.Combine(_paths.TransactionsDirectory, transactionId);
            var stageVersion = Path.Combine(transactionRoot, "version");
            var stageCache = Path.Combine(transactionRoot, "package");
            _files.CreateDirectory(stageVersion);
            _files.CreateDirectory(stageCache);
            var components = StageRelease(release, stageVersion, stageCache);
            // Re-hashes the staged copies against the manifest hashes, catching a file that
            // changed between package verification and copying.
            VerifyComponents(components);
            steps.Add(new OperationStep("Stage and re-verify runtime components", true, transactionId));

            // Captured before any committed change so rollback can rewrite the exact previous
            // text, or delete the file when this returns null.
            previousState = ReadTextIfExists(_paths.StatePath);
            previousCurrent = ReadTextIfExists(_paths.CurrentPath);
            registrySnapshot = _registry.Capture(manifest);
            committedVersion = _paths.VersionDirectory(manifest.Product.Version);
            committedCache = _paths.PackageCacheDirectory(manifest.Product.Version);
            // A directory already present for the target version here was not produced by a
            // complete install of it, so the install stops instead of overwriting it.
            if (_files.DirectoryExists(committedVersion) || _files.DirectoryExists(committedCache))
                throw new ClientException("INSTALL_DIRECTORY_NOT_WRITABLE",
                    "The target version directory already exists but does not belong to the current complete installation.",
                    committedVersion, "Please export a diagnostic report and contact technical support.");

            _files.CreateDirectory(_paths.VersionsDirectory);
            _files.CreateDirectory(_paths.PackagesDirectory);
            // Commit point: committed is set right after the version folder moves, so a failure
            // while moving the cache or at any later step leads to full rollback, which deletes
            // both directories.
            _files.MoveDirectory(stageVersion, committedVersion);
            committed = true;
            _files.MoveDirectory(stageCache, committedCache);
            // Staged paths still point into the transaction folder; rebasing maps e.g.
            // <transaction>/version/x64/a.dll to <versionDir>/x64/a.dll.
            components = RebaseComponents(components, stageVersion, committedVersion);
            steps.Add(new OperationStep("Activate version directory", true, committedVersion));

            // The client executable is optional in a package, but when present it must appear in
            // the verified file inventory, and the installed copy is checked against that entry's
            // size and SHA-256.
            var clientSource = Path.Combine(release.Root, "BrisaLiaClient.exe");
            if (_files.FileExists(clientSource))
            {
                if (!release.VerifiedFiles.TryGetValue("BrisaLiaClient.exe", out var expected))
                    throw new ClientException("PACKAGE_MANIFEST_INVALID", "BrisaLiaClient.exe is not protected by the signed package inventory.",
                        "BrisaLiaClient.exe", "Stop installation and obtain the original publisher package.");
                _files.CreateDirectory(_paths.ClientDirectory);
                var clientTarget = Path.Combine(_paths.ClientDirectory, "BrisaLiaClient.exe");
                // When the package copy already is the installed client path, no copy, backup or
                // check takes place.
                if (!PathsEqual(clientSource, clientTarget))
                {
                    // An existing client is copied into the transaction folder so rollback can
                    // restore it; otherwise clientCreated tells rollback to delete the new file.
                    if (_files.FileExists(clientTarget))
                    {
                        clientBackup = Path.Combine(transactionRoot, "BrisaLiaClient.exe.bak");
                        _files.CopyFile(clientTarget, clientBackup, true);
                    }
                    else
                    {
                        clientCreated = true;
                    }
                    _files.CopyFile(clientSource, clientTarget, true);
                    if (_files.GetFileLength(clientTarget) != expected.Size
                        || !_files.ComputeSha256(clientTarget).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new ClientException("PACKAGE_HASH_MISMATCH", "BrisaLiaClient.exe changed while it was being installed.",
                            "BrisaLiaClient.exe", "Stop installation and obtain the original publisher package.");
                }
            }

            // Registration uses the rebased paths of the two runtime DLLs, now inside the
            // committed version directory.
            var registrationRequest = CreateRegistrationRequest(manifest,
                FindInstalledPath(components, manifest.Runtime.X86ComponentId),
                FindInstalledPath(components, manifest.Runtime.X64ComponentId));
            _registry.Register(registrationRequest);
            steps.Add(new OperationStep("Register x86/x64 COM and Microsoft Excel", true, manifest.ComAddin.ProgId));

            // Records every staged component, including the per-architecture backend and config
            // copies, and the version it replaces.
            var state = new InstallState
            {
                ProductId = manifest.Product.Id,
                DisplayName = manifest.Product.DisplayName,
                InstalledVersion = manifest.Product.Version,
                InstalledAt = DateTimeOffset.UtcNow,
                ActiveVersionPath = committedVersion,
                Components = components,
                RegisteredProgId = manifest.ComAddin.ProgId,
                RegisteredClassId = manifest.ComAddin.ClassId,
                ExcelAddinsRegistered = true,
                LastSuccessfulOperation = operationName,
                PreviousVersion = current?.InstalledVersion,
                TransactionId = transactionId
            };
            // State is written only after Register returns; the checks that follow can still
            // throw, and rollback then restores the previous state and current-pointer text.
            WriteState(state);
            // Second verification against the final committed paths; it and the registry Inspect
            // both fail the install through rollback.
            VerifyComponents(components);
            var registration = _registry.Inspect(manifest,
                FindInstalledPath(components, manifest.Runtime.X86ComponentId),
                FindInstalledPath(components, manifest.Runtime.X64ComponentId));
            if (!registration.Complete)
                throw new ClientException("COM_X64_REGISTRATION_FAILED", "Post-registration verification failed.",
                    JsonSupport.Serialize(registration), "Please run a repair or export a diagnostic report.");
            steps.Add(new OperationStep("Verify installation state", true, "Files and both registry views are correct"));

            // The transaction folder is deleted only after every check passes.
            CleanupTransaction(transactionRoot);
            // Unavailable required dependencies do not fail the install; they only change the
            // message and next step.
            var missingRequired = _dependencies.Inspect(manifest.Dependencies).Where(item => item.Required && !item.Available).ToArray();
            var message = missingRequired.Length == 0
                ? "Installation complete. Please reopen Microsoft Excel."
                : $"Installation complete, but {missingRequired.Length} required runtime dependency(ies) are unavailable.";
            var nextStep = missingRequired.Length == 0
                ? "Reopen Microsoft Excel and confirm the add-in is enabled under COM Add-ins."
                : "Resolve the runtime dependencies per the environment diagnostics page, then recheck the status.";
            _log.Write(correlationId, "INFO", message);
            return Result(true, "SUCCESS", message, manifest.Product.Version, nextStep, correlationId, false, steps);
        }
        catch (ClientException ex)
        {
            if (!committed) CleanupTransaction(transactionRoot);
            // rolledBack is true when nothing was committed, since nothing needed undoing; the
            // result's RolledBack flag is set only when a committed install was actually rolled
            // back.
            var rolledBack = !committed || TryRollbackInstall(manifestForRollback, registrySnapshot, previousState,
                previousCurrent, committedVersion, committedCache, clientBackup, clientCreated, transactionRoot, correlationId);
            var code = committed ? (rolledBack ? "INSTALL_ROLLBACK_COMPLETED" : "INSTALL_ROLLBACK_FAILED") : ex.Code;
            _log.Write(correlationId, "ERROR", ex.Code + ": " + ex.Details);
            return Result(false, code, ex.Message, ex.Code + ": " + ex.Details, ex.SuggestedAction, correlationId, committed && rolledBack, steps);
        }
        catch (Exception ex)
        {
            if (!committed) CleanupTransaction(transactionRoot);
            var rolledBack = !committed || TryRollbackInstall(manifestForRollback, registrySnapshot, previousState,
                previousCurrent, committedVersion, committedCache, clientBackup, clientCreated, transactionRoot, correlationId);
            _log.Write(correlationId, "ERROR", ex.ToString());
            return Result(false, committed && !rolledBack ? "INSTALL_ROLLBACK_FAILED" : "UNEXPECTED_ERROR",
                "An unexpected error occurred during installation.", ex.Message,
                "Please export a diagnostic report and contact technical support.", correlationId, committed && rolledBack, steps);
        }
        finally
        {
            // Skipped only after the hand-off to Repair, which releases its own permit.
            if (releaseLock) _operationLock.Release();
        }
    }

    /// <summary>
    /// Restores damaged components and re-registers the installed version, from packageRoot if
    /// given or else the package cache. Each component whose file is missing or whose hash differs
    /// from state is backed up into a new transaction folder and overwritten from the source,
    /// provided the source hash equals the hash in state. Registration is redone even when no file
    /// changed. After any change, a failure triggers TryRollbackRepair, which restores backed-up
    /// files, the registry snapshot and the original state text.
    /// </summary>
    public OperationResult Repair(string? packageRoot = null)
    {
        var correlationId = NewCorrelationId();
        if (!_operationLock.Wait(0)) return BusyResult(correlationId);
        var steps = new List<OperationStep>();
        string? transactionRoot = null;
        IRegistrySnapshot? registrySnapshot = null;
        ProductManifest? manifest = null;
        InstallState? state = null;
        string? previousState = null;
        var backups = new List<(string Original, string Backup, bool Existed)>();
        var changed = false;
        try
        {
            RecoverInterruptedUninstall(steps);
            // Uninstall recovery runs first because it may move the product directory, and the
            // state file with it, back into place.
            state = ReadState() ?? throw new ClientException("NOT_INSTALLED",
                "The product is not installed and cannot be repaired.", _paths.StatePath, "Please install from the customer release package.");
            EnsureHostsClosed(_hosts.Inspect());
            var release = ResolveRepairSource(packageRoot, state);
            manifest = release.Manifest;
            steps.Add(new OperationStep("Read installation state and repair source", true, release.Root));

            var transactionId = Guid.NewGuid().ToString("N");
            transactionRoot = Path.Combine(_paths.TransactionsDirectory, transactionId);
            _files.CreateDirectory(transactionRoot);
            // Read without an existence check because ReadState has just found the state file.
            previousState = _files.ReadAllText(_paths.StatePath);
            registrySnapshot = _registry.Capture(manifest);
            foreach (var component in state.Components)
            {
                var needsRepair = !_files.FileExists(component.InstalledPath)
                    || !_files.ComputeSha256(component.InstalledPath).Equals(component.Sha256, StringComparison.OrdinalIgnoreCase);
                if (!needsRepair) continue;
                // Backups are numbered by position: backup-000.bin, backup-001.bin and so on;
                // Existed=false records a missing file so rollback deletes the copy this repair
                // puts there.
                var backup = Path.Combine(transactionRoot, $"backup-{backups.Count:D3}.bin");
                var existed = _files.FileExists(component.InstalledPath);
                if (existed) _files.CopyFile(component.InstalledPath, backup, true);
                backups.Add((component.InstalledPath, backup, existed));
                var source = ReleaseManifestService.ResolveInside(release.Root, component.SourceRelativePath);
                // The source is compared with the hash in state, not the package manifest, so a
                // package whose component differs from what was installed cannot repair it.
                if (!_files.FileExists(source) || !_files.ComputeSha256(source).Equals(component.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new ClientException("PACKAGE_HASH_MISMATCH", "The repair source file is missing or its hash does not match.",
                        component.SourceRelativePath, "Please repair again using the original customer release package.");
                _files.CopyFile(source, component.InstalledPath, true);
                // Marks that rollback is now needed; set after the first copy and again after
                // Register.
                changed = true;
            }
            steps.Add(new OperationStep("Restore missing or damaged components", true, $"{backups.Count} file(s)"));

            var registrationRequest = CreateRegistrationRequest(manifest,
                FindInstalledPath(state, manifest.Runtime.X86ComponentId),
                FindInstalledPath(state, manifest.Runtime.X64ComponentId));
            _registry.Register(registrationRequest);
            changed = true;
            steps.Add(new OperationStep("Repair registration", true, "Registry32/Registry64"));
            VerifyComponents(state.Components);
            var registration = _registry.Inspect(manifest,
                FindInstalledPath(state, manifest.Runtime.X86ComponentId),
                FindInstalledPath(state, manifest.Runtime.X64ComponentId));
            if (!registration.Complete)
                throw new ClientException("REPAIR_FAILED", "Registration verification after repair failed.",
                    JsonSupport.Serialize(registration), "Please export a diagnostic report and contact technical support.");
            // Copies the record changing only the last operation and transaction ID; version,
            // paths and components stay as installed.
            var repairedState = state with { LastSuccessfulOperation = "repair", TransactionId = transactionId };
            WriteState(repairedState);
            CleanupTransaction(transactionRoot);
            // Older transaction folders are removed once the repair succeeds, which clears the
            // Damaged flag GetStatus derives from them.
            CleanupOrphanTransactions();
            _log.Write(correlationId, "INFO", "repair succeeded");
            return Result(true, "SUCCESS", "Repair complete. Please reopen Microsoft Excel.", $"{backups.Count} file(s) restored; registration verified.", "Recheck the status and run the add-in.", correlationId, false, steps);
        }
        catch (Exception ex)
        {
            // With no change made only the transaction folder is removed; the code is
            // INSTALL_ROLLBACK_FAILED only when a needed rollback failed, otherwise the
            // exception's own code or REPAIR_FAILED.
            if (!changed) CleanupTransaction(transactionRoot);
            var rolledBack = !changed || TryRollbackRepair(manifest, registrySnapshot, previousState, backups, transactionRoot, correlationId);
            var ce = ex as ClientException;
            _log.Write(correlationId, "ERROR", ex.ToString());
            return Result(false, changed && !rolledBack ? "INSTALL_ROLLBACK_FAILED" : ce?.Code ?? "REPAIR_FAILED",
                ce?.Message ?? "Repair failed.", ce?.Details ?? ex.Message,
                ce?.SuggestedAction ?? "Please export a diagnostic report and contact technical support.",
                correlationId, changed && rolledBack, steps);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Removes this product's registration, then moves the product directory, and possibly the
    /// client directory, into a transaction folder instead of deleting them, so rollback or a later
    /// RecoverInterruptedUninstall can move them back. Deleting the transaction folder at the end
    /// makes the removal final. keepLogs=false also deletes the logs directory.
    /// </summary>
    public OperationResult Uninstall(bool keepLogs = true)
    {
        var correlationId = NewCorrelationId();
        if (!_operationLock.Wait(0)) return BusyResult(correlationId);
        var steps = new List<OperationStep>();
        string? transactionRoot = null;
        string? backupProduct = null;
        string? backupClient = null;
        IRegistrySnapshot? registrySnapshot = null;
        ProductManifest? manifestForRecovery = null;
        var namedKeysRemoved = false;
        try
        {
            RecoverInterruptedUninstall(steps);
            var state = ReadState() ?? throw new ClientException("NOT_INSTALLED", "The product is not installed.", _paths.StatePath, "No uninstall is needed.");
            EnsureHostsClosed(_hosts.Inspect());
            // The cached manifest is required; when it is missing or invalid the uninstall fails
            // here, before any registry or file change.
            var manifest = LoadCachedManifest(state);
            manifestForRecovery = manifest;
            var registration = CreateRegistrationRequest(manifest,
                FindInstalledPath(state, manifest.Runtime.X86ComponentId),
                FindInstalledPath(state, manifest.Runtime.X64ComponentId));
            // The snapshot is taken before unregistering, and namedKeysRemoved is set right after,
            // marking the point from which a failure needs TryRollbackUninstall.
            registrySnapshot = _registry.Capture(manifest);
            _registry.UnregisterOwned(registration);
            namedKeysRemoved = true;
            steps.Add(new OperationStep("Remove this product's registration", true, "Shared Addins keys were not modified"));

            var transactionId = Guid.NewGuid().ToString("N");
            transactionRoot = Path.Combine(_paths.TransactionsDirectory, transactionId);
            _files.CreateDirectory(transactionRoot);
            backupProduct = Path.Combine(transactionRoot, "product-backup");
            // Moving the whole product directory takes the state file with it, so the product
            // reads as not installed once this succeeds.
            _files.MoveDirectory(_paths.ProductDirectory, backupProduct);
            steps.Add(new OperationStep("Remove product version and state", true, state.InstalledVersion));

            // The shared client directory goes only when no other product directory holds a
            // state.json, the configured client executable is not inside it, and it exists.
            if (!HasOtherInstalledProducts() && !IsPathInsideDirectory(_clientExecutablePath, _paths.ClientDirectory) && _files.DirectoryExists(_paths.ClientDirectory))
            {
                backupClient = Path.Combine(transactionRoot, "client-backup");
                _files.MoveDirectory(_paths.ClientDirectory, backupClient);
                steps.Add(new OperationStep("Remove client copy", true, _paths.ClientDirectory));
            }

            // Log deletion is outside the rollback: logs removed here are not restored if a later
            // step fails.
            if (!keepLogs && _files.DirectoryExists(_paths.LogsDirectory)) _files.DeleteDirectory(_paths.LogsDirectory, true);
            // Deleting the transaction folder discards the moved product and client directories;
            // after this the uninstall cannot be undone.
            CleanupTransaction(transactionRoot);
            CleanupOrphanTransactions();
            _log.Write(correlationId, "INFO", "uninstall succeeded");
            return Result(true, "SUCCESS", "Uninstall complete.", keepLogs ? "Product components removed; diagnostic logs retained." : "Product components and logs removed.", "You can close BrisaLia Client.", correlationId, false, steps);
        }
        catch (Exception ex)
        {
            // rolledBack is true when nothing was removed yet. The code is UNINSTALL_PARTIAL when
            // rollback failed, otherwise the exception's own code, and UNINSTALL_PARTIAL for
            // non-ClientException errors.
            var rolledBack = !namedKeysRemoved
                || TryRollbackUninstall(manifestForRecovery, registrySnapshot, backupProduct, backupClient,
                    transactionRoot, correlationId);
            var ce = ex as ClientException;
            _log.Write(correlationId, "ERROR", ex.ToString());
            return Result(false,
                namedKeysRemoved && !rolledBack ? "UNINSTALL_PARTIAL" : ce?.Code ?? "UNINSTALL_PARTIAL",
                ce?.Message ?? "Uninstall did not complete fully.", ce?.Details ?? ex.Message,
                ce?.SuggestedAction ?? "Please export a diagnostic report and contact technical support.", correlationId,
                namedKeysRemoved && rolledBack, steps);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Not locked; the manifest comes only from the installed cache and is null when nothing is
    /// installed or the cache does not load, leaving that case to the update service.
    /// </summary>
    public OperationResult CheckForUpdates()
    {
        var state = ReadState();
        var manifest = TryLoadManifest(null, state);
        return _updates.CheckForUpdates(manifest, NewCorrelationId());
    }

    /// <summary>
    /// Exceptions from loading the cached manifest reach the caller; false comes only from no
    /// state, no application entry, or a missing entry component file.
    /// </summary>
    public bool HasLaunchableApplication()
    {
        var state = ReadState();
        if (state is null) return false;
        var manifest = LoadCachedManifest(state);
        var application = manifest.Application;
        return application is not null
            && state.Components.Any(component => component.Id.Equals(application.EntryComponentId, StringComparison.OrdinalIgnoreCase)
                && _files.FileExists(component.InstalledPath));
    }

    /// <summary>
    /// Launches the desktop entry component declared by the cached manifest without taking the
    /// operation lock. Every exception inside the try becomes a failed result: ClientException
    /// codes pass through, anything else becomes APPLICATION_LAUNCH_FAILED.
    /// </summary>
    public OperationResult LaunchApplication()
    {
        var correlationId = NewCorrelationId();
        try
        {
            var state = ReadState() ?? throw new ClientException("NOT_INSTALLED", "The product is not installed and cannot be launched.", _paths.StatePath, "Please install the product first.");
            var manifest = LoadCachedManifest(state);
            var application = manifest.Application ?? throw new ClientException("APPLICATION_LAUNCH_NOT_CONFIGURED", "This product does not declare a desktop launch entry point.", manifest.Product.Id, "Please launch from the Microsoft Excel add-in entry point, or contact the product publisher.");
            // FindInstalledPath throws InvalidOperationException unless state holds exactly one
            // matching component; that lands in the general catch.
            var executable = FindInstalledPath(state, application.EntryComponentId);
            if (!_files.FileExists(executable)) throw new ClientException("PACKAGE_FILE_MISSING", "The desktop launch component is missing.", executable, "Please run a repair first.");
            var start = new System.Diagnostics.ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? _paths.ProductDirectory
            };
            // Each manifest argument is added as a separate ArgumentList entry, so none is joined
            // or quoted by hand.
            foreach (var argument in application.Arguments) start.ArgumentList.Add(argument);
            // Process.Start returns null when no new process was started, which is treated as a
            // failure.
            if (System.Diagnostics.Process.Start(start) is null)
                throw new ClientException("APPLICATION_LAUNCH_FAILED", "Windows failed to start the product.", executable, "Please run a repair or review the diagnostic logs.");
            return Result(true, "SUCCESS", "Launched " + application.DisplayName + ".", executable, "You can close BrisaLia Client.", correlationId, false, Array.Empty<OperationStep>());
        }
        catch (ClientException ex)
        {
            return Result(false, ex.Code, ex.Message, ex.Details, ex.SuggestedAction, correlationId, false, Array.Empty<OperationStep>());
        }
        catch (Exception ex)
        {
            return Result(false, "APPLICATION_LAUNCH_FAILED", "Failed to launch the product.", ex.Message, "Please run a repair or export a diagnostic report.", correlationId, false, Array.Empty<OperationStep>());
        }
    }

    /// <summary>
    /// Copies the release into the staging folders and returns the components with their staged
    /// paths. The version folder gets x86 and x64 subfolders, each with its add-in DLL plus a copy
    /// of the backend and config files, and a backend subfolder with one more copy of both. The
    /// cache folder gets the manifest, checksums.json, the signature file when the manifest
    /// declares security, and every component at its package-relative path, which Repair later uses
    /// as its default source.
    /// </summary>
    private List<InstalledComponent> StageRelease(ResolvedRelease release, string stageVersion, string stageCache)
    {
        var x86Dir = Path.Combine(stageVersion, "x86");
        var x64Dir = Path.Combine(stageVersion, "x64");
        var backendDir = Path.Combine(stageVersion, "backend");
        _files.CreateDirectory(x86Dir);
        _files.CreateDirectory(x64Dir);
        _files.CreateDirectory(backendDir);

        var runtime = release.Manifest.Runtime;
        // The indexers throw KeyNotFoundException if the release lacks any of the four runtime
        // component IDs.
        var x86 = release.Components[runtime.X86ComponentId];
        var x64 = release.Components[runtime.X64ComponentId];
        var backend = release.Components[runtime.BackendComponentId];
        var config = release.Components[runtime.ConfigComponentId];
        var x86Dll = Path.Combine(x86Dir, Path.GetFileName(x86.Spec.Path));
        var x64Dll = Path.Combine(x64Dir, Path.GetFileName(x64.Spec.Path));
        var backendName = Path.GetFileName(backend.Spec.Path);
        var backendPath = Path.Combine(backendDir, backendName);
        var backendX86 = Path.Combine(x86Dir, backendName);
        var backendX64 = Path.Combine(x64Dir, backendName);
        var configName = Path.GetFileName(config.Spec.Path);
        var configPath = Path.Combine(backendDir, configName);
        var configX86 = Path.Combine(x86Dir, configName);
        var configX64 = Path.Combine(x64Dir, configName);
        _files.CopyFile(x86.FullPath, x86Dll, true);
        _files.CopyFile(x64.FullPath, x64Dll, true);
        _files.CopyFile(backend.FullPath, backendPath, true);
        _files.CopyFile(backend.FullPath, backendX86, true);
        _files.CopyFile(backend.FullPath, backendX64, true);
        _files.CopyFile(config.FullPath, configPath, true);
        _files.CopyFile(config.FullPath, configX86, true);
        _files.CopyFile(config.FullPath, configX64, true);
        _files.CopyFile(release.ManifestPath, Path.Combine(stageCache, "product-manifest.json"), true);
        var checksums = Path.Combine(release.Root, "checksums.json");
        _files.CopyFile(checksums, Path.Combine(stageCache, "checksums.json"), true);
        if (release.Manifest.Security is { } security)
        {
            var signature = ReleaseManifestService.ResolveInside(release.Root, security.SignatureFile);
            _files.CopyFile(signature, ReleaseManifestService.ResolveInside(stageCache, security.SignatureFile), true);
        }
        foreach (var verified in release.Components.Values)
        {
            var destination = ReleaseManifestService.ResolveInside(stageCache, verified.Spec.Path);
            _files.CopyFile(verified.FullPath, destination, true);
        }

        // Per-architecture copies get IDs suffixed "@x86" and "@x64"; SameReleaseContent relies on
        // the '@' to exclude them when comparing with a manifest.
        var installed = new List<InstalledComponent>
        {
            Installed(runtime.X86ComponentId, x86Dll, x86.Spec),
            Installed(runtime.X64ComponentId, x64Dll, x64.Spec),
            Installed(runtime.BackendComponentId, backendPath, backend.Spec),
            Installed(runtime.BackendComponentId + "@x86", backendX86, backend.Spec),
            Installed(runtime.BackendComponentId + "@x64", backendX64, backend.Spec),
            Installed(runtime.ConfigComponentId, configPath, config.Spec),
            Installed(runtime.ConfigComponentId + "@x86", configX86, config.Spec),
            Installed(runtime.ConfigComponentId + "@x64", configX64, config.Spec)
        };
        // Case-insensitive set of the four runtime IDs; every other component is installed as an
        // additional payload file.
        var runtimeIds = new HashSet<string>([runtime.X86ComponentId, runtime.X64ComponentId, runtime.BackendComponentId, runtime.ConfigComponentId], StringComparer.OrdinalIgnoreCase);
        // Seeded with the eight runtime paths so an additional component cannot land on one of
        // them.
        var installedPaths = new HashSet<string>(installed.Select(item => Path.GetFullPath(item.InstalledPath)), StringComparer.OrdinalIgnoreCase);
        foreach (var additional in release.Components.Values.Where(item => !runtimeIds.Contains(item.Spec.Id)))
        {
            // Normalizes separators and drops a leading payload folder: "payload/tools/run.exe"
            // installs at <stage>/tools/run.exe, while "extras/a.dat" installs at
            // <stage>/extras/a.dat.
            var relative = additional.Spec.Path.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            var payloadPrefix = "payload" + Path.DirectorySeparatorChar;
            if (relative.StartsWith(payloadPrefix, StringComparison.OrdinalIgnoreCase)) relative = relative[payloadPrefix.Length..];
            var target = ReleaseManifestService.ResolveInside(stageVersion, relative);
            // Add returns false for a path already taken, compared case-insensitively, so two
            // components resolving to one target fail the install.
            if (!installedPaths.Add(target))
                throw new ClientException("PACKAGE_MANIFEST_INVALID", "Additional component install path conflict.", additional.Spec.Path,
                    "Please use a unique payload-relative path for each additional component.");
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(parent)) _files.CreateDirectory(parent);
            _files.CopyFile(additional.FullPath, target, true);
            installed.Add(Installed(additional.Spec.Id, target, additional.Spec));
        }
        return installed;
    }

    /// <summary>
    /// Keeps the installed path with the package-relative source path and expected hash;
    /// verification and Repair read these back.
    /// </summary>
    private static InstalledComponent Installed(string id, string installedPath, ComponentSpec source) => new()
    {
        Id = id,
        InstalledPath = installedPath,
        SourceRelativePath = source.Path,
        Sha256 = source.Sha256
    };

    /// <summary>
    /// Compares installed components with the package manifest by ID, hash and normalized path
    /// after dropping entries whose ID contains '@'. Example: a manifest of 6 components gives 10
    /// state entries, 4 of them '@' copies, so 6 are compared. difference describes the first
    /// mismatch and is empty when all match.
    /// </summary>
    private static bool SameReleaseContent(InstallState installed, ProductManifest target, out string difference)
    {
        var installedComponents = installed.Components.Where(item => !item.Id.Contains('@', StringComparison.Ordinal)).ToArray();
        if (installedComponents.Length != target.Components.Count)
        {
            difference = $"installedComponents={installedComponents.Length}; packageComponents={target.Components.Count}";
            return false;
        }
        foreach (var component in target.Components)
        {
            var found = installedComponents.FirstOrDefault(item => item.Id.Equals(component.Id, StringComparison.OrdinalIgnoreCase));
            if (found is null)
            {
                difference = "componentMissing=" + component.Id;
                return false;
            }
            // Backslashes become forward slashes and comparison ignores case, so payload\a.dll and
            // payload/A.dll match.
            var installedRelative = found.SourceRelativePath.Replace('\\', '/');
            var packageRelative = component.Path.Replace('\\', '/');
            if (!found.Sha256.Equals(component.Sha256, StringComparison.OrdinalIgnoreCase)
                || !installedRelative.Equals(packageRelative, StringComparison.OrdinalIgnoreCase))
            {
                difference = $"component={component.Id}; installedPath={installedRelative}; " +
                             $"packagePath={packageRelative}; installedSha256={found.Sha256}; " +
                             $"packageSha256={component.Sha256}";
                return false;
            }
        }
        difference = "";
        return true;
    }

    /// <summary>
    /// Throws on the first missing or hash-mismatched component; used right after staging and again
    /// after install or repair with the final paths.
    /// </summary>
    private void VerifyComponents(IReadOnlyList<InstalledComponent> components)
    {
        foreach (var component in components)
        {
            if (!_files.FileExists(component.InstalledPath))
                throw new ClientException("PACKAGE_FILE_MISSING", "An installed component is missing.", component.InstalledPath, "Please run a repair.");
            if (!_files.ComputeSha256(component.InstalledPath).Equals(component.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new ClientException("PACKAGE_HASH_MISMATCH", "An installed component's hash does not match.", component.InstalledPath, "Please run a repair.");
        }
    }

    /// <summary>
    /// Writes the state file first and then the current-version pointer, each through
    /// WriteAllTextAtomic; the product directory is created first because it may not exist on a
    /// first install.
    /// </summary>
    private void WriteState(InstallState state)
    {
        _files.CreateDirectory(_paths.ProductDirectory);
        _files.WriteAllTextAtomic(_paths.StatePath, JsonSupport.Serialize(state));
        var current = new CurrentVersion
        {
            ProductId = state.ProductId,
            Version = state.InstalledVersion,
            ActiveVersionPath = state.ActiveVersionPath,
            TransactionId = state.TransactionId
        };
        _files.WriteAllTextAtomic(_paths.CurrentPath, JsonSupport.Serialize(current));
    }

    /// <summary>
    /// Returns null when the state file is absent; a read or parse failure becomes a
    /// ClientException, so a corrupt file is not mistaken for no install.
    /// </summary>
    private InstallState? ReadState()
    {
        if (!_files.FileExists(_paths.StatePath)) return null;
        try { return JsonSupport.Deserialize<InstallState>(_files.ReadAllText(_paths.StatePath)); }
        catch (Exception ex)
        {
            throw new ClientException("PACKAGE_MANIFEST_INVALID", "The installation state file is corrupted.", ex.Message, "Please repair using the original release package.", ex);
        }
    }

    /// <summary>
    /// Tries the package only if packageRoot contains product-manifest.json, then the installed
    /// cache; a ClientException from either path retries the cache and finally yields null. Other
    /// exception types are not caught.
    /// </summary>
    private ProductManifest? TryLoadManifest(string? packageRoot, InstallState? state)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(packageRoot) && _files.FileExists(Path.Combine(packageRoot, "product-manifest.json")))
                return _manifests.LoadAndVerify(packageRoot).Manifest;
            return state is null ? null : LoadCachedManifest(state);
        }
        catch (ClientException)
        {
            try { return state is null ? null : LoadCachedManifest(state); }
            catch (ClientException) { return null; }
        }
    }

    /// <summary>
    /// Reads the manifest copy StageRelease put in the package cache for the installed version.
    /// </summary>
    private ProductManifest LoadCachedManifest(InstallState state)
    {
        var manifestPath = Path.Combine(_paths.PackageCacheDirectory(state.InstalledVersion), "product-manifest.json");
        return _manifests.LoadInstalledManifest(manifestPath, true);
    }

    /// <summary>
    /// With packageRoot the full package verification applies. Without it the cached manifest is
    /// loaded and every listed component is hashed against it, any mismatch aborting the repair;
    /// the cached release has an empty verified-file inventory.
    /// </summary>
    private ResolvedRelease ResolveRepairSource(string? packageRoot, InstallState state)
    {
        if (!string.IsNullOrWhiteSpace(packageRoot))
            return _manifests.LoadAndVerify(packageRoot);
        var root = _paths.PackageCacheDirectory(state.InstalledVersion);
        var manifestPath = Path.Combine(root, "product-manifest.json");
        var manifest = _manifests.LoadInstalledManifest(manifestPath, true);
        var components = manifest.Components.ToDictionary(item => item.Id, item =>
        {
            var path = ReleaseManifestService.ResolveInside(root, item.Path);
            if (!_files.FileExists(path) || !_files.ComputeSha256(path).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new ClientException("PACKAGE_HASH_MISMATCH", "The local repair cache is corrupted.", item.Path,
                    "Please repair from the original customer release package.");
            return new ResolvedComponent(item, path);
        }, StringComparer.OrdinalIgnoreCase);
        return new ResolvedRelease(root, manifestPath, manifest, components,
            new Dictionary<string, VerifiedPackageFile>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both DLL paths are made absolute before they reach the registry layer, together with the
    /// product directory.
    /// </summary>
    private RegistrationRequest CreateRegistrationRequest(ProductManifest manifest, string x86Dll, string x64Dll)
        => new(manifest, Path.GetFullPath(x86Dll), Path.GetFullPath(x64Dll), _paths.ProductDirectory);

    private string VersionDllPath(ProductManifest manifest, string componentId, string architecture)
    {
        var component = manifest.Components.Single(item => item.Id.Equals(componentId, StringComparison.OrdinalIgnoreCase));
        return Path.Combine(_paths.VersionDirectory(manifest.Product.Version), architecture, Path.GetFileName(component.Path));
    }

    private static string FindInstalledPath(InstallState state, string id)
        => FindInstalledPath(state.Components, id);

    /// <summary>
    /// Throws InvalidOperationException when zero or several components share the ID, compared
    /// case-insensitively.
    /// </summary>
    private static string FindInstalledPath(IReadOnlyList<InstalledComponent> components, string id)
        => components.Single(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).InstalledPath;

    /// <summary>
    /// with creates new records, so the input list is left unchanged.
    /// </summary>
    private static List<InstalledComponent> RebaseComponents(
        IReadOnlyList<InstalledComponent> components,
        string oldRoot,
        string newRoot)
        => components.Select(component => component with
        {
            InstalledPath = RebasePath(component.InstalledPath, oldRoot, newRoot)
        }).ToList();

    /// <summary>
    /// Example: oldRoot C:\t\version and path C:\t\version\x86\a.dll give relative x86\a.dll,
    /// returned as the full path &lt;newRoot&gt;\x86\a.dll.
    /// </summary>
    private static string RebasePath(string path, string oldRoot, string newRoot)
    {
        var relative = Path.GetRelativePath(oldRoot, path);
        return Path.GetFullPath(Path.Combine(newRoot, relative));
    }

    /// <summary>
    /// Install, Repair and Uninstall call this before their main changes; it raises
    /// HOST_PROCESS_RUNNING whenever the probe reports a host running.
    /// </summary>
    private void EnsureHostsClosed(HostEnvironment environment)
    {
        if (environment.AnyRunning)
            throw new ClientException("HOST_PROCESS_RUNNING", "Microsoft Excel is running; the operation was stopped.", environment.RunningSummary, "Please save your files and manually close Microsoft Excel, then recheck.");
    }

    /// <summary>
    /// Undo order: registry snapshot, new version and cache directories, state and current pointer,
    /// then the client executable. The first exception stops the remaining steps, is logged as
    /// CRITICAL and returns false, leaving the transaction folder for the next run.
    /// </summary>
    private bool TryRollbackInstall(ProductManifest? manifest, IRegistrySnapshot? registrySnapshot,
        string? previousState, string? previousCurrent, string? committedVersion,
        string? committedCache, string? clientBackup, bool clientCreated, string? transactionRoot, string correlationId)
    {
        try
        {
            if (manifest is not null && registrySnapshot is not null)
                _registry.Restore(manifest, registrySnapshot);
            DeleteDirectoryIfExists(committedVersion);
            DeleteDirectoryIfExists(committedCache);
            RestoreText(_paths.StatePath, previousState);
            RestoreText(_paths.CurrentPath, previousCurrent);
            if (clientBackup is not null && _files.FileExists(clientBackup))
            {
                _files.CopyFile(clientBackup, Path.Combine(_paths.ClientDirectory, "BrisaLiaClient.exe"), true);
            }
            else if (clientCreated)
            {
                var createdClient = Path.Combine(_paths.ClientDirectory, "BrisaLiaClient.exe");
                if (_files.FileExists(createdClient)) _files.DeleteFile(createdClient);
            }
            CleanupTransaction(transactionRoot);
            _log.Write(correlationId, "WARN", "install rollback completed");
            return true;
        }
        catch (Exception ex)
        {
            _log.Write(correlationId, "CRITICAL", $"rollback failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Files are restored before registry and state; a backup with Existed=false means the repair
    /// created the file, so it is deleted instead.
    /// </summary>
    private bool TryRollbackRepair(ProductManifest? manifest, IRegistrySnapshot? registrySnapshot,
        string? originalStateJson, IReadOnlyList<(string Original, string Backup, bool Existed)> backups,
        string? transactionRoot, string correlationId)
    {
        try
        {
            foreach (var backup in backups)
            {
                if (backup.Existed) _files.CopyFile(backup.Backup, backup.Original, true);
                else if (_files.FileExists(backup.Original)) _files.DeleteFile(backup.Original);
            }
            if (manifest is not null && registrySnapshot is not null)
                _registry.Restore(manifest, registrySnapshot);
            RestoreText(_paths.StatePath, originalStateJson);
            CleanupTransaction(transactionRoot);
            _log.Write(correlationId, "WARN", "repair rollback completed");
            return true;
        }
        catch (Exception ex)
        {
            _log.Write(correlationId, "CRITICAL", $"repair rollback failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Moves the product and client directories back before restoring registry keys; each move
    /// happens only if its backup folder is still there.
    /// </summary>
    private bool TryRollbackUninstall(ProductManifest? manifest, IRegistrySnapshot? registrySnapshot,
        string? backupProduct, string? backupClient, string? transactionRoot, string correlationId)
    {
        try
        {
            if (backupProduct is not null && _files.DirectoryExists(backupProduct)) _files.MoveDirectory(backupProduct, _paths.ProductDirectory);
            if (backupClient is not null && _files.DirectoryExists(backupClient)) _files.MoveDirectory(backupClient, _paths.ClientDirectory);
            if (manifest is not null && registrySnapshot is not null) _registry.Restore(manifest, registrySnapshot);
            CleanupTransaction(transactionRoot);
            _log.Write(correlationId, "WARN", "uninstall rollback completed");
            return true;
        }
        catch (Exception ex)
        {
            _log.Write(correlationId, "CRITICAL", $"uninstall rollback failed: {ex}");
            return false;
        }
    }

    private string? ReadTextIfExists(string path) => _files.FileExists(path) ? _files.ReadAllText(path) : null;

    /// <summary>
    /// Null content means the file did not exist originally, so restoring means deleting it.
    /// </summary>
    private void RestoreText(string path, string? content)
    {
        if (content is null)
        {
            if (_files.FileExists(path)) _files.DeleteFile(path);
            return;
        }
        _files.WriteAllTextAtomic(path, content);
    }

    private void DeleteDirectoryIfExists(string? path)
    {
        if (path is not null && _files.DirectoryExists(path)) _files.DeleteDirectory(path, true);
    }

    private void CleanupTransaction(string? transactionRoot)
    {
        if (transactionRoot is not null && _files.DirectoryExists(transactionRoot)) _files.DeleteDirectory(transactionRoot, true);
    }

    /// <summary>
    /// Any subdirectory counts, whatever it contains.
    /// </summary>
    private bool HasIncompleteTransactions()
        => _files.DirectoryExists(_paths.TransactionsDirectory)
           && _files.EnumerateDirectories(_paths.TransactionsDirectory).Any();

    /// <summary>
    /// Runs before each mutating operation. A backup is moved back only when the live directory is
    /// absent, so an existing product or client directory is not overwritten. The transaction
    /// folder itself is left in place.
    /// </summary>
    private void RecoverInterruptedUninstall(ICollection<OperationStep> steps)
    {
        if (!_files.DirectoryExists(_paths.TransactionsDirectory)) return;
        foreach (var directory in _files.EnumerateDirectories(_paths.TransactionsDirectory).ToArray())
        {
            var productBackup = Path.Combine(directory, "product-backup");
            if (_files.DirectoryExists(productBackup) && !_files.DirectoryExists(_paths.ProductDirectory))
            {
                _files.MoveDirectory(productBackup, _paths.ProductDirectory);
                steps.Add(new OperationStep("Recover the interrupted uninstall", true, Path.GetFileName(directory)));
            }
            var clientBackup = Path.Combine(directory, "client-backup");
            if (_files.DirectoryExists(clientBackup) && !_files.DirectoryExists(_paths.ClientDirectory))
                _files.MoveDirectory(clientBackup, _paths.ClientDirectory);
        }
    }

    /// <summary>
    /// Called only when no state file exists. Existing version or cache directories for the target
    /// version are treated as leftovers: owned keys at the predicted DLL paths are unregistered,
    /// and both directories and all transaction folders are deleted.
    /// </summary>
    private void RecoverIncompleteTarget(ProductManifest manifest, ICollection<OperationStep> steps)
    {
        var versionDirectory = _paths.VersionDirectory(manifest.Product.Version);
        var cacheDirectory = _paths.PackageCacheDirectory(manifest.Product.Version);
        if (!_files.DirectoryExists(versionDirectory) && !_files.DirectoryExists(cacheDirectory)) return;

        _registry.UnregisterOwned(CreateRegistrationRequest(manifest,
            VersionDllPath(manifest, manifest.Runtime.X86ComponentId, "x86"),
            VersionDllPath(manifest, manifest.Runtime.X64ComponentId, "x64")));
        DeleteDirectoryIfExists(versionDirectory);
        DeleteDirectoryIfExists(cacheDirectory);
        CleanupOrphanTransactions();
        steps.Add(new OperationStep("Clean up the interrupted installation", true, manifest.Product.Version));
    }

    /// <summary>
    /// Deletes every subdirectory of the transactions folder, including any uninstall backups still
    /// inside.
    /// </summary>
    private void CleanupOrphanTransactions()
    {
        if (!_files.DirectoryExists(_paths.TransactionsDirectory)) return;
        foreach (var directory in _files.EnumerateDirectories(_paths.TransactionsDirectory).ToArray())
            _files.DeleteDirectory(directory, true);
    }

    /// <summary>
    /// True if any product directory under the products folder contains state.json, this product's
    /// included.
    /// </summary>
    public bool HasAnyInstalledProducts()
    {
        if (!_files.DirectoryExists(_paths.ProductsDirectory)) return false;
        return _files.EnumerateDirectories(_paths.ProductsDirectory)
            .Any(directory => _files.FileExists(Path.Combine(directory, "state.json")));
    }

    /// <summary>
    /// Same test skipping this product's own directory; Uninstall uses it to decide whether the
    /// shared client directory may go.
    /// </summary>
    private bool HasOtherInstalledProducts()
    {
        if (!_files.DirectoryExists(_paths.ProductsDirectory)) return false;
        return _files.EnumerateDirectories(_paths.ProductsDirectory)
            .Where(directory => !PathsEqual(directory, _paths.ProductDirectory))
            .Any(directory => _files.FileExists(Path.Combine(directory, "state.json")));
    }

    /// <summary>
    /// Case-insensitive comparison of full paths; relative paths resolve against the current
    /// working directory.
    /// </summary>
    private static bool PathsEqual(string left, string right)
        => Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The appended separator stops prefix matches on sibling names: C:\Apps\Client2\x.exe is not
    /// inside C:\Apps\Client. A path equal to the directory itself also returns false.
    /// </summary>
    private static bool IsPathInsideDirectory(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static RegistrationStatus EmptyRegistration() => new(
        new RegistrationViewStatus("Registry32", false, false, false, null, false),
        new RegistrationViewStatus("Registry64", false, false, false, null, false));
    /// <summary>
    /// UTC start time to the second as yyyyMMddHHmmss, a hyphen, then 32 hex digits, so IDs sort by
    /// start second and stay unique within one.
    /// </summary>
    private static string NewCorrelationId() => $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}";

    private static OperationResult BusyResult(string correlationId) => Result(false, "OPERATION_IN_PROGRESS",
        "Another installation transaction is in progress.", "single-operation lock is held", "Please wait for the current operation to finish.",
        correlationId, false, Array.Empty<OperationStep>());

    /// <summary>
    /// Only details passes through LogRedactor.Redact; message and action are returned as given.
    /// </summary>
    private static OperationResult Result(bool succeeded, string code, string message, string details,
        string action, string correlationId, bool rolledBack, IReadOnlyList<OperationStep> steps) => new()
    {
        Succeeded = succeeded,
        Code = code,
        Message = message,
        Details = LogRedactor.Redact(details),
        SuggestedAction = action,
        CorrelationId = correlationId,
        RolledBack = rolledBack,
        Steps = steps
    };
}
