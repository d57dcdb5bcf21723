using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

// What the desktop's Tasks, VBA modules and Plugins pages write: task deletion, the VBA module library
// (immutable versions) and the installed-plugin rows kept by PluginPackageService.
public sealed partial class ElnoRaRepository
{
    /// <summary>Deletes a task definition; refused while a workflow step or a schedule still references it.</summary>
    public void DeleteTask(Guid id)
    {
        // The quoted id is built once and reused by the reference count and both DELETEs.
        var key = Q(id.ToString("D"));
        // The gate serializes savepoints on the shared connection, so the reference checks and the
        // delete are not interleaved with other writers in this process.
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT delete_task;");
            try
            {
                var references = I(_database.Query($"SELECT COUNT(*) AS total FROM workflow_steps WHERE task_definition_id={key};").Single()["total"]!);
                if (references > 0)
                    throw new InvalidOperationException($"The task is used by {references} workflow step(s); change or delete those workflows first.");
                if (ListSchedules().Any(schedule => schedule.TaskDefinitionId == id))
                    throw new InvalidOperationException("The task is used by a schedule; change or delete that schedule first.");
                // Input rows go first so no task_inputs row is left pointing at a removed
                // definition.
                _database.Execute($"DELETE FROM task_inputs WHERE task_definition_id={key};DELETE FROM task_definitions WHERE id={key};");
                _database.Execute("RELEASE SAVEPOINT delete_task;");
            }
            catch
            {
                // In SQLite, ROLLBACK TO leaves the savepoint open, so the RELEASE that follows is
                // still needed to close it.
                _database.Execute("ROLLBACK TO SAVEPOINT delete_task;");
                _database.Execute("RELEASE SAVEPOINT delete_task;");
                throw;
            }
        }
    }

    public IReadOnlyList<VbaModuleDefinition> ListVbaModules(bool includeArchived = false) =>
        _database.Query("SELECT id,name,code_name,description,current_version,is_archived,created_at_utc,updated_at_utc FROM vba_modules" +
            (includeArchived ? "" : " WHERE is_archived=0") + " ORDER BY name COLLATE NOCASE;").Select(MapVbaModule).ToArray();

    public IReadOnlyList<VbaModuleVersion> ListVbaModuleVersions(Guid moduleId) =>
        _database.Query("SELECT module_id,version,source_code,sha256,change_note,target_platform,supported_engines,minimum_host_version,created_at_utc" +
            " FROM vba_module_versions WHERE module_id=" + Q(moduleId.ToString("D")) + " ORDER BY version DESC;")
            .Select(MapVbaModuleVersion).ToArray();

    /// <summary>
    /// Creates a VBA module (<paramref name="moduleId"/> null) or appends its next immutable version; earlier
    /// versions are never changed. The code name of an existing module is fixed.
    /// </summary>
    public VbaModuleDefinition SaveVbaModuleVersion(Guid? moduleId, string name, string codeName, string description,
        string sourceCode, string changeNote, MacroLibraryPlatform targetPlatform, MacroLibraryEngineSupport supportedEngines,
        string minimumHostVersion)
    {
        // An unknown id throws rather than silently creating a new module.
        var existing = moduleId is { } id ? GetVbaModule(id) ?? throw new InvalidOperationException("The VBA module does not exist.") : null;
        // For an existing module the codeName argument is ignored and the stored code name is
        // kept; the version moves up by one, e.g. 3 becomes 4.
        var module = existing is null
            ? new VbaModuleDefinition { Name = name.Trim(), CodeName = codeName.Trim(), Description = description.Trim(), CurrentVersion = 1 }
            : existing with { Name = name.Trim(), Description = description.Trim(), CurrentVersion = existing.CurrentVersion + 1, UpdatedAtUtc = DateTimeOffset.UtcNow };
        // Validation runs on the trimmed values and before any write, so a rejected save leaves
        // both tables untouched.
        ValidateVbaModule(module.Name, module.CodeName, sourceCode);
        MacroLibraryCompatibility.ValidateMetadata(targetPlatform, supportedEngines, minimumHostVersion.Trim());
        string key = Q(module.Id.ToString("D")), now = Q(Now());
        // The hash covers the untrimmed source, which is also the text stored, so the stored hash
        // matches the stored source.
        var sha256 = InlineVbaRules.Sha256(sourceCode);
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT save_vba_module;");
            try
            {
                // The UPDATE matches only while current_version still equals the value read above;
                // a save that already advanced it leaves this UPDATE changing no row.
                if (existing is null)
                    _database.Execute("INSERT INTO vba_modules(id,name,code_name,description,current_version,is_archived,created_at_utc,updated_at_utc)" +
                        $" VALUES({key},{Q(module.Name)},{Q(module.CodeName)},{Q(module.Description)},1,0,{now},{now});");
                else
                    _database.Execute($"UPDATE vba_modules SET name={Q(module.Name)},description={Q(module.Description)}," +
                        $"current_version={module.CurrentVersion},updated_at_utc={now} WHERE id={key} AND current_version={existing.CurrentVersion};");
                _database.Execute("INSERT INTO vba_module_versions(module_id,version,source_code,sha256,change_note,target_platform,supported_engines,minimum_host_version,created_at_utc)" +
                    $" VALUES({key},{module.CurrentVersion},{Q(sourceCode)},{Q(sha256)},{Q(changeNote.Trim())},{(int)targetPlatform},{(int)supportedEngines},{Q(minimumHostVersion.Trim())},{now});");
                _database.Execute("RELEASE SAVEPOINT save_vba_module;");
            }
            catch
            {
                _database.Execute("ROLLBACK TO SAVEPOINT save_vba_module;");
                _database.Execute("RELEASE SAVEPOINT save_vba_module;");
                throw;
            }
        }
        // The module is read back so the caller gets the stored values, including the timestamps
        // written here.
        return GetVbaModule(module.Id)!;
    }

    /// <summary>
    /// Archiving only flags the module; its versions stay, and ListVbaModules hides it unless
    /// includeArchived is set.
    /// </summary>
    public void SetVbaModuleArchived(Guid moduleId, bool archived) =>
        _database.Execute($"UPDATE vba_modules SET is_archived={B(archived)},updated_at_utc={Q(Now())} WHERE id={Q(moduleId.ToString("D"))};");

    /// <summary>Inserts or replaces the row of one installed plugin version.</summary>
    public void SavePlugin(PluginRecord plugin)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        string id = Q(plugin.Id), version = Q(plugin.Version);
        // One row per id and version, the same pair DeletePlugin uses; REPLACE overwrites every
        // column, including installed_at_utc, with the record's values.
        _database.Execute("INSERT OR REPLACE INTO plugins(id,version,name,enabled,validation_status,install_path,manifest_hash,json,installed_at_utc,updated_at_utc)" +
            $" VALUES({id},{version},{Q(plugin.Name)},{B(plugin.IsEnabled)},{(int)plugin.ValidationStatus},{Q(plugin.InstallPath)}," +
            $"{Q(plugin.ManifestHash)},{Q(ElnoRaJson.Serialize(plugin))},{Q(Iso(plugin.InstalledAtUtc))},{Q(Iso(plugin.UpdatedAtUtc))});");
    }

    public void DeletePlugin(string id, string version) =>
        _database.Execute($"DELETE FROM plugins WHERE id={Q(id)} AND version={Q(version)};");
}
