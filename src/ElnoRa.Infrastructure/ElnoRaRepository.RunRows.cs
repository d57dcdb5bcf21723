/*
 * Writes workflow runs, their step runs and task runs into SQL tables, and maps rows read back
 * from those tables into record objects. MaterializeWorkflowRun inserts one workflow run row and
 * then walks the definition's steps. For a child-workflow step it recurses with the next depth and
 * links the new child run back to the step run. For a task step it queues the task through
 * InsertTaskRun and then records a step run that points at it. InsertTaskRun freezes the task, its
 * VBA modules and any plugin into a snapshot and queues a plugin task that fails validation as
 * Blocked. It may also record a routing intent. The query helpers append a caller-supplied clause
 * to fixed column lists and map each row through the static mappers below.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Licensing;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// Returns workflowRunId unchanged. The recursive call's return value is ignored because the
    /// caller already knows the child id. Every child definition id referenced by a step, at any
    /// nesting level, must be a key in closure; a missing one throws.
    /// </summary>
    private Guid MaterializeWorkflowRun(WorkflowDefinition workflow,Guid workflowRunId,Guid rootWorkflowRunId,Guid? parentWorkflowRunId,Guid? parentStepRunId,int depth,Guid? scheduleId,string status,IReadOnlyDictionary<Guid,WorkflowDefinition> closure)
    {
        // Only depths 0 through 7 are allowed. For example, a root at 0 whose steps nest children
        // seven levels deep reaches 7; an eighth nested level would be called with 8 and throws
        // here, before its own row is written.
        if(depth<0||depth>=8)throw new InvalidOperationException("The child workflow run depth exceeds the safe limit.");
        var now=Now();
        // snapshot_json stores the definition as serialized at this moment, so the run row carries
        // its own copy of the steps. finished_at_utc starts NULL and row_version starts at 0.
        _database.Execute($"INSERT INTO workflow_runs(id,workflow_definition_id,schedule_id,status,snapshot_json,root_run_id,parent_workflow_run_id,parent_step_run_id,depth,row_version,created_at_utc,finished_at_utc)"+
            $" VALUES({Q(workflowRunId.ToString("D"))},{Q(workflow.Id.ToString("D"))},"+
            $"{QG(scheduleId)},{Q(status)},{Q(ElnoRaJson.Serialize(workflow))},"+
            $"{Q(rootWorkflowRunId.ToString("D"))},{QG(parentWorkflowRunId)},"+
            $"{QG(parentStepRunId)},{depth},0,{Q(now)},NULL);");
        // The event's Action text records the root id and depth, so a nested run can be placed in
        // its tree from the event log alone.
        AddEvent(new TaskEventRecord{ EventCode="WORKFLOW_RUN_CREATED", WorkflowRunId=workflowRunId, TaskName=workflow.Name, Action=$"root={rootWorkflowRunId:D}; depth={depth}"});
        // Steps are materialized in ascending Order, which also fixes the order in which their
        // rows and nested runs are inserted.
        foreach(var step in workflow.Steps.OrderBy(item=>item.Order))
        {
            // A per-step override wins over the workflow default. The chosen policy is stored on
            // the step run row, not looked up later.
            var stepRunId=Guid.NewGuid(); var failurePolicy=step.FailurePolicyOverride ?? workflow.DefaultFailurePolicy;
            if(step.WorkflowDefinitionId is { } childWorkflowId)
            {
                if(!closure.TryGetValue(childWorkflowId,out var childWorkflow))throw new InvalidOperationException($"The child workflow does not exist: {childWorkflowId:D}");
                // The parent step run is inserted first with no child id. This lets the child
                // run's parent_step_run_id reference an existing row; the back link is filled in
                // by the update below.
                InsertWorkflowStepRun(stepRunId,rootWorkflowRunId,workflowRunId,step,WorkflowStepKind.Subworkflow,childWorkflowId,null,null,TaskRunStatus.Pending,failurePolicy,now);
                var childRunId=Guid.NewGuid();
                MaterializeWorkflowRun(childWorkflow,childRunId,rootWorkflowRunId,workflowRunId,stepRunId,depth+1,scheduleId,"PENDING",closure);
                // The IS NULL guard plus the exact-one-row check ensures the step run exists and
                // was not already linked. If 0 rows change, the step row is missing or already
                // points at another child, and this throws. row_version is bumped because the row
                // changed after insert.
                if(ExecuteAndCountChanges($"UPDATE workflow_step_runs SET child_workflow_run_id={Q(childRunId.ToString("D"))}, row_version=row_version+1 WHERE id={Q(stepRunId.ToString("D"))} AND child_workflow_run_id IS NULL;")!=1)throw new InvalidOperationException("The child workflow run could not be uniquely correlated with a parent step.");
            }
            else
            {
                // Only task steps look up their task definition here; an unknown id throws before
                // any task run row is written for this step.
                var task=GetTask(step.TaskDefinitionId) ?? throw new InvalidOperationException($"The workflow task does not exist: {step.TaskDefinitionId:D}");
                // The task run is inserted before the step run so its id can be stored in
                // task_run_id. The definition step id (step.Id), not the step run id, is what the
                // task run records.
                var taskRunId=InsertTaskRun(task,workflowRunId,step.Id,scheduleId, TaskRunStatus.Pending);
                InsertWorkflowStepRun(stepRunId,rootWorkflowRunId,workflowRunId,step,WorkflowStepKind.Task,step.TaskDefinitionId,taskRunId,null,TaskRunStatus.Pending,failurePolicy,now);
            }
        }
        return workflowRunId;
    }
    /// <summary>
    /// Enum arguments are stored as their integer values. summary_json starts as an empty JSON
    /// object (the doubled braces inside the interpolated string yield {}) and row_version as 0.
    /// </summary>
    private void InsertWorkflowStepRun(Guid stepRunId,Guid rootWorkflowRunId,Guid workflowRunId,WorkflowStep step,WorkflowStepKind kind,Guid targetDefinitionId,Guid? taskRunId,Guid? childWorkflowRunId,TaskRunStatus status,FailurePolicy failurePolicy,string createdAtUtc)
    {
        _database.Execute("INSERT INTO workflow_step_runs(id,root_workflow_run_id,workflow_run_id,workflow_step_id,step_order,step_kind,target_definition_id,task_run_id,child_workflow_run_id,status,failure_policy,snapshot_json,summary_json,created_at_utc,row_version)"+
            $" VALUES({Q(stepRunId.ToString("D"))},{Q(rootWorkflowRunId.ToString("D"))},"+
            $"{Q(workflowRunId.ToString("D"))},{Q(step.Id.ToString("D"))},{step.Order},"+
            $"{(int)kind},{Q(targetDefinitionId.ToString("D"))},{QG(taskRunId)},"+
            $"{QG(childWorkflowRunId)},{(int)status},{(int)failurePolicy},"+
            $"{Q(ElnoRaJson.Serialize(step))},'{{}}',{Q(createdAtUtc)},0);");
    }
    /// <summary>
    /// The status argument is the requested initial state, but it is overridden to Blocked when
    /// plugin checks fail. Returns the new task run id whether or not the run was blocked.
    /// </summary>
    private Guid InsertTaskRun(TaskDefinition task,Guid? workflowRunId,Guid? workflowStepId,Guid? scheduleId,TaskRunStatus status,OflIntentDocument? oflDocument=null)
    {
        // Runs before anything is resolved or written, so a task rejected by the edition policy
        // leaves no rows behind from this call.
        EnglishEditionPolicy.EnsureSupported(task);
        // The rest of the method works on this rewritten copy: the resolved engine goes into both
        // the snapshot and the engine column, and no fallback engine is ever carried into a run.
        task= task with{Engine=EnglishEditionPolicy.ResolveEngine(task.Engine),FallbackEngine=FallbackEngineKind.None};
        var id=Guid.NewGuid();
        // VBA modules are resolved now and embedded in the snapshot, so the run keeps the module
        // versions that existed when it was queued.
        var vbaSnapshots=ResolveVbaModules(task);
        // Plugin resolution happens only for executable-plugin tasks; for every other kind, plugin
        // stays null and the snapshot has no ResolvedPlugin.
        var plugin=task.TaskKind==AutomationTaskKind.ExecutablePlugin ? ResolvePluginForTask(task) : null;
        // An invalid plugin task must be queued in a terminal state instead of being retried indefinitely.
        string? pluginBlockCode=null; string? pluginBlockMessage=null;
        // The checks run in a fixed order and the first failure sets the code. A missing plugin
        // gives OF-PLUGIN-002 and a disabled one OF-PLUGIN-003. Non-valid status, parameter or
        // automation issues, or an admin requirement give OF-PLUGIN-001.
        if(task.TaskKind==AutomationTaskKind.ExecutablePlugin)
        {
            if(plugin is null) { pluginBlockCode="OF-PLUGIN-002"; pluginBlockMessage="Plugin is not installed: "+task.PluginId; }
            else if(!plugin.IsEnabled) { pluginBlockCode="OF-PLUGIN-003"; pluginBlockMessage="Plugin is disabled: "+plugin.Name+" "+plugin.Version; }
            else if(plugin.ValidationStatus!=PluginValidationStatus.Valid) { pluginBlockCode="OF-PLUGIN-001"; pluginBlockMessage=string.IsNullOrWhiteSpace(plugin.ValidationMessage)?"Plugin status is invalid: "+plugin.Name+" "+plugin.Version:plugin.ValidationMessage; }
            else
            {
                // Both rule sets run and their issues are concatenated. If any exist, all messages
                // are joined one per line into the stored error message.
                var initialIssues=PluginManifestRules.ValidateParameterValues(plugin.Manifest,task.PluginActionId,task.PluginParameters,task.PluginCredentialIds,true).Concat(PluginManifestRules.ValidateTaskAutomation(plugin.Manifest,task)).ToArray();
                if(initialIssues.Length>0) { pluginBlockCode="OF-PLUGIN-001"; pluginBlockMessage=string.Join(Environment.NewLine,initialIssues.Select(issue=>issue.Message)); }
                // Administrator elevation requires an interactive prompt, so the silent background
                // launch path rejects any plugin whose manifest requires administrator privileges.
                else if(plugin.Manifest.RequiresAdmin) { pluginBlockCode="OF-PLUGIN-001"; pluginBlockMessage="A plugin that requires administrator privileges cannot be run silently by the background scheduler."; }
            }
            // A blocked run still gets full rows, a snapshot and events; only its status and error
            // fields differ.
            if(pluginBlockCode is not null) status=TaskRunStatus.Blocked;
        }
        // When the plugin was found, its identity, hashes, install path and manifest are captured
        // even if the run is blocked, so the stored snapshot shows exactly which plugin was
        // rejected.
        var snapshot=new TaskRunSnapshot{ TaskRunId=id,WorkflowRunId=workflowRunId,WorkflowStepId=workflowStepId,TaskDefinitionId=task.Id,Task=task,ResolvedVbaModules=vbaSnapshots,ResolvedPlugin=plugin is null ? null : new PluginExecutionSnapshot{ Id=plugin.Id,Version=plugin.Version,InstallPath=plugin.InstallPath,ManifestHash=plugin.ManifestHash,ContentHash=plugin.ContentHash,SourceType=plugin.SourceType,Manifest=plugin.Manifest}};
        var settingsForIntent=GetSettings();
        // A supplied OFL document is compiled and validated before any insert, so a compile or
        // binding failure throws without queuing the run.
        var queuedOflIntent=oflDocument is null?null:CompileQueuedOflIntent(snapshot,scheduleId,oflDocument);
        var requestedEngineForAdmission=DrareriaRunBindingService.EngineId(snapshot.Task);
        // Queuing is refused when route admission is below Controlled and the OFL intent would
        // need routing. That is the case for Auto mode, or for Allowed mode whose normalized
        // preferred engine differs from the task's engine. Allowed mode with a matching preferred
        // engine passes.
        if(queuedOflIntent is not null && ((queuedOflIntent.EnginePolicy.Mode==DrareriaEnginePolicyMode.Auto) || (queuedOflIntent.EnginePolicy.Mode==DrareriaEnginePolicyMode.Allowed && DrareriaEngineIds.Normalize(queuedOflIntent.EnginePolicy.PreferredEngine)!=requestedEngineForAdmission)) && (int)settingsForIntent.DrareriaRouteDecisionMode<(int)DrareriaControlMode.Controlled) throw new InvalidDataException("DRARERIA_NO_ADMISSIBLE_ROUTE: OFL allowed/auto cannot be queued while route admission is disabled.");
        var snapshotJson=ElnoRaJson.Serialize(snapshot);
        // Both rows share one snapshot JSON. error_code and error_message are NULL unless a plugin
        // block was recorded. Only a Blocked run gets finished_at_utc at creation, so it is queued
        // already terminal rather than retried.
        _database.Execute("INSERT INTO task_runs(id,workflow_run_id,workflow_step_id,schedule_id,task_name,engine,status,created_at_utc,available_at_utc,snapshot_json,error_code,error_message,finished_at_utc)"+
            $" VALUES({Q(id.ToString("D"))},{QG(workflowRunId)},{QG(workflowStepId)},"+
            $"{QG(scheduleId)},{Q(task.Name)},{(int)task.Engine},{(int)status},"+
            $"{Q(Now())},{Q(Now())},{Q(snapshotJson)},{QN(pluginBlockCode)},{QN(pluginBlockMessage)},"+
            $"{(status==TaskRunStatus.Blocked ? Q(Now()) : "NULL")});"+
            $"INSERT INTO task_run_snapshots(task_run_id,snapshot_json,created_at_utc)"+
            $" VALUES({Q(id.ToString("D"))},{Q(snapshotJson)},{Q(Now())});");
        // An OFL intent is always recorded when present. Otherwise an intent is built from the
        // snapshot only if route decisions are not Off.
        if(queuedOflIntent is not null)
        {
            AddDrareriaRunIntent(queuedOflIntent);
            AddEvent(new TaskEventRecord{EventCode="DRARERIA_INTENT_RECORDED",WorkflowRunId=workflowRunId,TaskRunId=id,TaskName=task.Name,Engine=task.Engine.ToString(),Action="source=ofl; intent="+queuedOflIntent.SnapshotId+"; "+"hash="+queuedOflIntent.ContentHash});
        }
        else if(settingsForIntent.DrareriaRouteDecisionMode!=DrareriaControlMode.Off)
        {
            // Failures of the listed exception kinds while building or recording the fallback
            // intent are swallowed. The run stays queued, and the intent event is simply not
            // written.
            try{var intent=DrareriaRunBindingService.BuildIntent(snapshot,scheduleId,snapshot.CreatedAtUtc);AddDrareriaRunIntent(intent);AddEvent(new TaskEventRecord{EventCode="DRARERIA_INTENT_RECORDED",WorkflowRunId=workflowRunId,TaskRunId=id,TaskName=task.Name,Engine=task.Engine.ToString(),Action="intent="+intent.SnapshotId+"; "+"hash="+intent.ContentHash});}
            catch(Exception ex) when(ex is ArgumentException or InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException){}
        }
        // TASK_QUEUED is logged for every run, blocked or not. The error fields are empty strings
        // rather than null when there was no block.
        AddEvent(new TaskEventRecord{ EventCode="TASK_QUEUED", WorkflowRunId=workflowRunId,TaskRunId=id,TaskName=task.Name,Engine=task.Engine.ToString(),ErrorCode=pluginBlockCode??"",ErrorMessage=pluginBlockMessage??""});
        return id;
    }

    /// <summary>
    /// Compiles the document against this run's context and throws InvalidDataException on failure.
    /// The trigger source is "schedule" whenever a schedule id is present, otherwise "manual".
    /// </summary>
    private static RunIntentSnapshot CompileQueuedOflIntent(TaskRunSnapshot snapshot,Guid? scheduleId,OflIntentDocument document)
    {
        var result=OflRunIntentCompiler.Shared.Compile(new OflCompileRequest{Document=document,Context=new OflCompilationContext{RunId=snapshot.TaskRunId,TaskId=snapshot.TaskDefinitionId,WorkflowId=snapshot.WorkflowRunId,TriggerSource=scheduleId.HasValue?"schedule":"manual",CreatedAtUtc=snapshot.CreatedAtUtc,EnterprisePolicyVersion="local-enterprise-policy/1",DevicePolicyVersion="elnora-device-policy/1"}});
        // A failure lists every issue as code@path separated by commas. A success flag without an
        // intent is treated as a failure.
        if(!result.Succeeded || result.RunIntent is null)throw new InvalidDataException("OFL intent could not be queued: "+string.Join(", ",result.Issues.Select(item=>item.Code+"@"+item.Path)));
        var bindingStatus=OflRuntimeClosure.ValidateCompiledIntent(snapshot,result.RunIntent);
        // A compiled intent must also bind to the task in the snapshot; a mismatch throws with the
        // binding code.
        if(!bindingStatus.Succeeded)throw new InvalidDataException("OFL intent does not match the registered task template: "+bindingStatus.Code);
        return result.RunIntent;
    }
    /// <summary>
    /// The clause is appended verbatim after the table name, so callers pass a complete SQL tail
    /// such as a WHERE or ORDER BY.
    /// </summary>
    private IReadOnlyList<TaskRunRecord> QueryRuns(string clause)=>
        _database.Query("SELECT id,workflow_run_id,workflow_step_id,schedule_id,task_name,engine,status,created_at_utc,started_at_utc,finished_at_utc,attempt_number,available_at_utc,snapshot_json,error_code,error_message,row_version FROM task_runs "+clause+";").Select(MapRun).ToArray();
    private IReadOnlyList<WorkflowRunRecord> QueryWorkflowRuns(string clause)=>
        _database.Query("SELECT id,workflow_definition_id,schedule_id,status,snapshot_json,summary_json,result_path,root_run_id,parent_workflow_run_id,parent_step_run_id,depth,row_version,created_at_utc,finished_at_utc FROM workflow_runs "+clause+";")
        .Select(MapWorkflowRun).ToArray();
    private IReadOnlyList<WorkflowStepRunRecord> QueryWorkflowStepRuns(string clause)=>
        _database.Query("SELECT id,root_workflow_run_id,workflow_run_id,workflow_step_id,step_order,step_kind,target_definition_id,task_run_id,child_workflow_run_id,status,failure_policy,snapshot_json,summary_json,error_code,error_message,created_at_utc,started_at_utc,finished_at_utc,row_version FROM workflow_step_runs "+clause+";")
        .Select(MapWorkflowStepRun).ToArray();
    /// <summary>
    /// A row without root_run_id is treated as its own root.
    /// </summary>
    private static WorkflowRunRecord MapWorkflowRun(IReadOnlyDictionary<string,string> row)
    {
        var id=Guid.Parse(row["id"]);
        return new WorkflowRunRecord{ Id=id,RootRunId=ParseGuid(row["root_run_id"])??id,ParentWorkflowRunId=ParseGuid(row["parent_workflow_run_id"]),ParentStepRunId=ParseGuid(row["parent_step_run_id"]),Depth=I(row["depth"]),WorkflowDefinitionId=Guid.Parse(row["workflow_definition_id"]),ScheduleId=ParseGuid(row["schedule_id"]),Status=row["status"],SnapshotJson=row["snapshot_json"],SummaryJson=row["summary_json"],ResultPath=row["result_path"],CreatedAtUtc=ParseTime(row["created_at_utc"]),FinishedAtUtc=ParseNullableTime(row["finished_at_utc"]),RowVersion=L(row["row_version"])};
    }
    private static WorkflowStepRunRecord MapWorkflowStepRun(IReadOnlyDictionary<string,string> row)=>new WorkflowStepRunRecord{ Id=Guid.Parse(row["id"]),RootWorkflowRunId=Guid.Parse(row["root_workflow_run_id"]),WorkflowRunId=Guid.Parse(row["workflow_run_id"]),WorkflowStepId=Guid.Parse(row["workflow_step_id"]),Order=I(row["step_order"]),Kind=(WorkflowStepKind)I(row["step_kind"]),TargetDefinitionId=Guid.Parse(row["target_definition_id"]),TaskRunId=ParseGuid(row["task_run_id"]),ChildWorkflowRunId=ParseGuid(row["child_workflow_run_id"]),Status=(TaskRunStatus)I(row["status"]),FailurePolicy=(FailurePolicy)I(row["failure_policy"]),SnapshotJson=row["snapshot_json"],SummaryJson=row["summary_json"],ErrorCode=row["error_code"],ErrorMessage=row["error_message"],CreatedAtUtc=ParseTime(row["created_at_utc"]),StartedAtUtc=ParseNullableTime(row["started_at_utc"]),FinishedAtUtc=ParseNullableTime(row["finished_at_utc"]),RowVersion=L(row["row_version"])};
    /// <summary>
    /// The type label is derived from the stored snapshot. A snapshot that cannot be read leaves
    /// the label empty instead of failing the whole query.
    /// </summary>
    private static TaskRunRecord MapRun(IReadOnlyDictionary<string,string> row)
    {
        var snapshotJson=row["snapshot_json"]; var taskLabel="";
        try{taskLabel=TaskTypeLabels.Label(ElnoRaJson.Deserialize<TaskRunSnapshot>(snapshotJson).Task);}
        catch(Exception ex) when(ex is JsonException or InvalidOperationException or NotSupportedException){}
        return new TaskRunRecord{ Id=Guid.Parse(row["id"]),WorkflowRunId=ParseGuid(row["workflow_run_id"]),WorkflowStepId=ParseGuid(row["workflow_step_id"]),ScheduleId=ParseGuid(row["schedule_id"]),TaskName=row["task_name"],TaskTypeLabel=taskLabel,Engine=(SpreadsheetEngineKind)I(row["engine"]),Status=(TaskRunStatus)I(row["status"]),CreatedAtUtc=ParseTime(row["created_at_utc"]),StartedAtUtc=ParseNullableTime(row["started_at_utc"]),FinishedAtUtc=ParseNullableTime(row["finished_at_utc"]),AttemptNumber=I(row["attempt_number"]),AvailableAtUtc=ParseTime(row["available_at_utc"]),SnapshotJson=snapshotJson,ErrorCode=row["error_code"],ErrorMessage=row["error_message"],RowVersion=L(row["row_version"]) };
    }
    private static VbaModuleDefinition MapVbaModule(IReadOnlyDictionary<string,string> row)=>new VbaModuleDefinition{Id=Guid.Parse(row["id"]),Name=row["name"],CodeName=row["code_name"],Description=row["description"],CurrentVersion=I(row["current_version"]),IsArchived=I(row["is_archived"])!=0,CreatedAtUtc=ParseTime(row["created_at_utc"]),UpdatedAtUtc=ParseTime(row["updated_at_utc"])};
    /// <summary>
    /// A NULL minimum_host_version maps to an empty string rather than null.
    /// </summary>
    private static VbaModuleVersion MapVbaModuleVersion(IReadOnlyDictionary<string,string> row)=>new VbaModuleVersion{ModuleId=Guid.Parse(row["module_id"]),Version=I(row["version"]),SourceCode=row["source_code"],Sha256=row["sha256"],ChangeNote=row["change_note"],TargetPlatform=(MacroLibraryPlatform)I(row["target_platform"]),SupportedEngines=(MacroLibraryEngineSupport)I(row["supported_engines"]),MinimumHostVersion=row["minimum_host_version"]??"",CreatedAtUtc=ParseTime(row["created_at_utc"])};

    /// <summary>
    /// Staying in the same status is always accepted, even a terminal one. Otherwise the current
    /// status must be non-terminal. From Prepared any next status is accepted; Launching may move
    /// only to Executing, OutcomeUnknown or NotExecuted; Executing may move only to a terminal
    /// status. For example, Launching to Prepared returns false.
    /// </summary>
    private static bool CanAdvanceExternalAction(ExternalActionExecutionStatus current,ExternalActionExecutionStatus next)=>current==next || !ExternalActionExecutionStates.IsTerminal(current) && (current==ExternalActionExecutionStatus.Prepared || current==ExternalActionExecutionStatus.Launching && next is ExternalActionExecutionStatus.Executing or ExternalActionExecutionStatus.OutcomeUnknown or ExternalActionExecutionStatus.NotExecuted || current is ExternalActionExecutionStatus.Executing && ExternalActionExecutionStates.IsTerminal(next));
    private static ExternalActionRecord MapExternalAction(IReadOnlyDictionary<string,string> row)=>new ExternalActionRecord{ActionId=row["action_id"],TaskRunId=Guid.Parse(row["task_run_id"]),InvocationIndex=I(row["invocation_index"]),InvocationTotal=I(row["invocation_total"]),PluginId=row["plugin_id"],PluginVersion=row["plugin_version"],PluginActionId=row["plugin_action_id"],OperationType=(PluginOperationType)I(row["operation_type"]),IdempotencyKey=row["idempotency_key"],RequestHash=row["request_hash"],Status=(ExternalActionExecutionStatus)I(row["status"]),LatestAttemptId=ParseGuid(row["latest_attempt_id"]),CreatedAtUtc=ParseTime(row["created_at_utc"]),UpdatedAtUtc=ParseTime(row["updated_at_utc"])};
    /// <summary>
    /// A blank process id or start time maps to null, so an attempt can be recorded before its
    /// process exists.
    /// </summary>
    private static ExternalActionAttemptRecord MapExternalActionAttempt(IReadOnlyDictionary<string,string> row)=>new(){ActionId=row["action_id"],TaskRunId=Guid.Parse(row["task_run_id"]),AttemptId=Guid.Parse(row["attempt_id"]),FenceToken=Guid.Parse(row["fence_token"]),Status=(ExternalActionExecutionStatus)I(row["status"]),ProcessId=string.IsNullOrWhiteSpace(row["process_id"])?null:I(row["process_id"]),ProcessStartTimeUtcTicks=string.IsNullOrWhiteSpace(row["process_start_ticks"])?null:L(row["process_start_ticks"]),ResultCode=row["result_code"],ResultMessage=row["result_message"],ExternalReference=row["external_reference"],EvidenceDigest=row["evidence_digest"],PreparedAtUtc=ParseTime(row["prepared_at_utc"]),StartedAtUtc=ParseNullableTime(row["started_at_utc"]),CompletedAtUtc=ParseNullableTime(row["completed_at_utc"])};

    /// <summary>
    /// Office process fields are null when their columns are NULL, while the worker process fields
    /// are always parsed.
    /// </summary>
    private static TaskAttemptRecord MapAttempt(IReadOnlyDictionary<string,string> row)=>new(){ Id=Guid.Parse(row["id"]),FenceToken=Guid.Parse(row["fence_token"]),TaskRunId=Guid.Parse(row["task_run_id"]),AttemptNumber=I(row["attempt_number"]),WorkerPid=I(row["worker_pid"]),WorkerStartTimeUtcTicks=L(row["worker_start_ticks"]),OfficePid=row["office_pid"]==null?null:I(row["office_pid"]),OfficeStartTimeUtcTicks=row["office_start_ticks"]==null?null:L(row["office_start_ticks"]),StartedAtUtc=ParseTime(row["started_at_utc"]),LastHeartbeatAtUtc=ParseNullableTime(row["last_heartbeat_at_utc"]),RuntimeDirectory=row["runtime_directory"]};
}
