using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

// Catalogue of task, workflow, schedule, plugin and VBA-module definitions.
public sealed partial class ElnoRaRepository
{
    private readonly Dictionary<string, string> _capabilityCatalogCache = new(StringComparer.Ordinal);

    public TaskDefinition? GetTask(Guid id) =>
        _database.Query("SELECT json FROM task_definitions WHERE id=" + Q(id.ToString("D")) + ";").SingleOrDefault() is { } row
            ? ElnoRaJson.Deserialize<TaskDefinition>(row["json"]!) : null;

    public IReadOnlyList<TaskDefinition> ListTasks() =>
        _database.Query("SELECT json FROM task_definitions ORDER BY name COLLATE NOCASE;")
            .Select(row => ElnoRaJson.Deserialize<TaskDefinition>(row["json"]!)).ToArray();

    public void SaveTask(TaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);
        var issues = TaskValidator.Validate(task, false);
        if (issues.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, issues.Select(issue => issue.Message)));
        string id = Q(task.Id.ToString("D")), json = Q(ElnoRaJson.Serialize(task)), now = Q(Now());
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT save_task;");
            try
            {
                _database.Execute("INSERT OR IGNORE INTO task_definitions(id,name,engine,enabled,version,json,updated_at_utc)" +
                    $" VALUES({id},{Q(task.Name)},{(int)task.Engine},{B(task.Enabled)},{task.Version},{json},{now});" +
                    $"UPDATE task_definitions SET name={Q(task.Name)},engine={(int)task.Engine},enabled={B(task.Enabled)}," +
                    $"version={task.Version},json={json},updated_at_utc={now} WHERE id={id};" +
                    $"DELETE FROM task_inputs WHERE task_definition_id={id};" +
                    string.Concat(task.InputPaths.Select((path, ordinal) =>
                        $"INSERT INTO task_inputs(task_definition_id,ordinal,path) VALUES({id},{ordinal},{Q(path)});")));
                _database.Execute("RELEASE SAVEPOINT save_task;");
            }
            catch
            {
                _database.Execute("ROLLBACK TO SAVEPOINT save_task;");
                _database.Execute("RELEASE SAVEPOINT save_task;");
                throw;
            }
        }
    }

    public WorkflowDefinition? GetWorkflow(Guid id) =>
        _database.Query("SELECT json FROM workflows WHERE id=" + Q(id.ToString("D")) + ";").SingleOrDefault() is { } row
            ? ElnoRaJson.Deserialize<WorkflowDefinition>(row["json"]!) : null;

    public IReadOnlyList<WorkflowDefinition> ListWorkflows() =>
        _database.Query("SELECT json FROM workflows ORDER BY name COLLATE NOCASE;")
            .Select(row => ElnoRaJson.Deserialize<WorkflowDefinition>(row["json"]!)).ToArray();

    public void SaveWorkflow(WorkflowDefinition workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        if (string.IsNullOrWhiteSpace(workflow.Name)) throw new InvalidOperationException("The workflow name must not be empty.");
        var scope = new WorkflowReferenceScope { repository = this, workflow = workflow };
        string id = Q(workflow.Id.ToString("D")), json = Q(ElnoRaJson.Serialize(workflow)), now = Q(Now());
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT save_workflow;");
            try
            {
                // Checked inside the savepoint: a referenced task or child workflow deleted meanwhile fails the save.
                WorkflowPlanner.ValidateHierarchy(workflow, scope.TaskExists, scope.ResolveWorkflow);
                _database.Execute("INSERT OR IGNORE INTO workflows(id,name,enabled,json,updated_at_utc)" +
                    $" VALUES({id},{Q(workflow.Name)},{B(workflow.Enabled)},{json},{now});" +
                    $"UPDATE workflows SET name={Q(workflow.Name)},enabled={B(workflow.Enabled)},json={json},updated_at_utc={now} WHERE id={id};" +
                    $"DELETE FROM workflow_steps WHERE workflow_id={id};" +
                    string.Concat(workflow.Steps.OrderBy(step => step.Order).Select(step =>
                        "INSERT INTO workflow_steps(id,workflow_id,task_definition_id,step_kind,subworkflow_definition_id,step_order,json)" +
                        $" VALUES({Q(step.Id.ToString("D"))},{id},{Q(step.TaskDefinitionId.ToString("D"))},{(int)step.Kind}," +
                        $"{QG(step.WorkflowDefinitionId)},{step.Order},{Q(ElnoRaJson.Serialize(step))});")));
                _database.Execute("RELEASE SAVEPOINT save_workflow;");
            }
            catch
            {
                _database.Execute("ROLLBACK TO SAVEPOINT save_workflow;");
                _database.Execute("RELEASE SAVEPOINT save_workflow;");
                throw;
            }
        }
    }

    public void DeleteWorkflow(Guid id)
    {
        var key = Q(id.ToString("D"));
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT delete_workflow;");
            try
            {
                // Run history keeps its own snapshots, but a current definition or schedule that
                // references this workflow must be changed first.
                var references = I(_database.Query("SELECT COUNT(*) AS total FROM workflow_steps" +
                    $" WHERE subworkflow_definition_id={key} AND workflow_id<>{key};").Single()["total"]!);
                if (references > 0)
                    throw new InvalidOperationException($"The workflow is used by {references} step(s) of other workflows; change or delete those workflows first.");
                if (ListSchedules().Any(schedule => schedule.WorkflowDefinitionId == id))
                    throw new InvalidOperationException("The workflow is used by a schedule; change or delete that schedule first.");
                _database.Execute($"DELETE FROM workflows WHERE id={key};");
                _database.Execute("RELEASE SAVEPOINT delete_workflow;");
            }
            catch
            {
                _database.Execute("ROLLBACK TO SAVEPOINT delete_workflow;");
                _database.Execute("RELEASE SAVEPOINT delete_workflow;");
                throw;
            }
        }
    }

    public IReadOnlyList<TaskDefinition> ListWorkflowLeafTasks(Guid workflowId)
    {
        var root = GetWorkflow(workflowId) ?? throw new InvalidOperationException("The workflow does not exist.");
        var collector = new WorkflowTaskCollector { repository = this, root = root, path = new(), tasks = new() };
        collector.Collect(root);
        return collector.tasks.Values.ToArray();
    }

    public void SaveSchedule(ScheduleDefinition schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        if (schedule.TaskDefinitionId.HasValue == schedule.WorkflowDefinitionId.HasValue)
            throw new InvalidOperationException("A schedule must run exactly one task or one workflow.");
        var saved = schedule with { NextFireUtc = ScheduleCalculator.NextFire(schedule with { NextFireUtc = null }, DateTimeOffset.UtcNow) };
        string id = Q(saved.Id.ToString("D")), json = Q(ElnoRaJson.Serialize(saved)), now = Q(Now());
        _database.Execute("INSERT OR IGNORE INTO schedules(id,name,enabled,next_fire_utc,json,updated_at_utc)" +
            $" VALUES({id},{Q(saved.Name)},{B(saved.Enabled)},{QN(saved.NextFireUtc)},{json},{now});" +
            $"UPDATE schedules SET name={Q(saved.Name)},enabled={B(saved.Enabled)},next_fire_utc={QN(saved.NextFireUtc)}," +
            $"json={json},updated_at_utc={now} WHERE id={id};");
    }

    public PluginRecord? GetPlugin(string id) =>
        QueryPlugins("WHERE id=" + Q(id))
            .OrderByDescending(item => item.Version, Comparer<string>.Create(PluginManifestRules.CompareVersions))
            .FirstOrDefault();

    public PluginRecord? GetPlugin(string id, string version) =>
        QueryPlugins("WHERE id=" + Q(id) + " AND version=" + Q(version)).SingleOrDefault();

    public IReadOnlyList<PluginRecord> ListPlugins() => QueryPlugins("ORDER BY name COLLATE NOCASE,id,version");

    public VbaModuleDefinition? GetVbaModule(Guid id) =>
        _database.Query("SELECT id,name,code_name,description,current_version,is_archived,created_at_utc,updated_at_utc" +
            " FROM vba_modules WHERE id=" + Q(id.ToString("D")) + ";").Select(MapVbaModule).SingleOrDefault();

    public VbaModuleVersion? GetVbaModuleVersion(Guid moduleId, int version) =>
        _database.Query("SELECT module_id,version,source_code,sha256,change_note,target_platform,supported_engines,minimum_host_version,created_at_utc" +
            " FROM vba_module_versions WHERE module_id=" + Q(moduleId.ToString("D")) + " AND version=" + version + ";")
            .Select(MapVbaModuleVersion).SingleOrDefault();

    /// <summary>Runs that hold a live Worker: running, stalled, or being cancelled.</summary>
    public IReadOnlyList<TaskRunRecord> ListActiveRuns() =>
        QueryRuns($"WHERE status IN ({(int)TaskRunStatus.Running},{(int)TaskRunStatus.Stalled},{(int)TaskRunStatus.Cancelling}) ORDER BY created_at_utc");

    /// <summary>
    /// "Available" when every VBA module version the task references is present and usable,
    /// otherwise "Missing capability: " and the reason. Cached per task shape and module state.
    /// </summary>
    public string DescribeMacroLibraryCapability(TaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task.MacroSource != MacroSourceKind.ModuleLibrary) return "Available";
        var moduleIds = task.VbaModules.Select(item => Q(item.ModuleId.ToString("D"))).Distinct().ToArray();
        var moduleState = moduleIds.Length == 0 ? "" : string.Join(";", _database.Query(
                "SELECT id,current_version,is_archived,updated_at_utc FROM vba_modules WHERE id IN (" + string.Join(",", moduleIds) + ") ORDER BY id;")
            .Select(row => row["id"] + ":" + row["current_version"] + ":" + row["is_archived"] + ":" + row["updated_at_utc"]));
        var key = task.Engine + "|" + task.MacroEntry + "|" + task.VbaEntryModuleId + "|" +
            string.Join(",", task.VbaModules.Select(item => item.ModuleId.ToString("N") + "@" + item.Version)) + "|" + moduleState;
        lock (_capabilityCatalogCacheGate)
        {
            if (_capabilityCatalogCache.TryGetValue(key, out var cached)) return cached;
        }
        string description;
        try
        {
            description = InspectVbaModuleCapability(task) ? "Available (references an archived VBA module)" : "Available";
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            description = "Missing capability: " + exception.Message;
        }
        lock (_capabilityCatalogCacheGate)
        {
            if (_capabilityCatalogCache.Count >= CapabilityCatalogCacheLimit) _capabilityCatalogCache.Clear();
            _capabilityCatalogCache[key] = description;
        }
        return description;
    }

    /// <summary>Resolves the task's VBA modules as queuing would, throwing on the first problem.</summary>
    public void ValidateMacroLibraryForTask(TaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);
        _ = ResolveVbaModules(task);
    }

    private IReadOnlyList<PluginRecord> QueryPlugins(string clause) =>
        _database.Query("SELECT enabled,validation_status,install_path,manifest_hash,json,installed_at_utc,updated_at_utc FROM plugins " + clause + ";")
            .Select(row => ElnoRaJson.Deserialize<PluginRecord>(row["json"]!) with
            {
                IsEnabled = I(row["enabled"]!) != 0,
                ValidationStatus = (PluginValidationStatus)I(row["validation_status"]!),
                InstallPath = row["install_path"]!,
                ManifestHash = row["manifest_hash"]!,
                InstalledAtUtc = ParseTime(row["installed_at_utc"]!),
                UpdatedAtUtc = ParseTime(row["updated_at_utc"]!)
            }).ToArray();
}
