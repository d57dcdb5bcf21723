/*
 * Collects every configuration problem in a task definition as a list of issues, each tagged with
 * a field name and a code, instead of stopping at the first one. Validate first rejects
 * unsupported editions outright. Plugin tasks then get their plugin, folder-queue and timeout
 * checks and return early. Macro tasks are checked by macro source, invocation mode and iteration
 * mode, and then pass through the shared folder-queue, indexed-batch, input-path existence and
 * timeout checks. The requirePaths flag turns off the file-system existence checks, so a task can
 * be checked without its files present.
 */
using System.IO;
using System.Linq;
namespace ElnoRa.Core;
public static partial class TaskValidator
{
    /// <summary>
    /// Compared case-insensitively against Path.GetExtension, so a workbook named Report.XLSM
    /// passes.
    /// </summary>
    private static readonly string[] MacroExtensions=[".xlsm",".xlam",".xltm"];
    /// <summary>
    /// Returns an empty list when the task is valid. With requirePaths false, the workbook and
    /// input-path existence checks are skipped and only format and range rules apply.
    /// </summary>
    public static IReadOnlyList<ValidationIssue> Validate(TaskDefinition task,bool requirePaths=true)
    {
        var issues=new List<ValidationIssue>();
        // An unsupported edition returns a one-item list at once, so no other field is reported
        // for such a task.
        if(!EnglishEditionPolicy.IsSupported(task)){issues.Add(new("engine","OF-EDITION-001","Legacy WPS capabilities are not supported by the ElnoRa English edition."));return issues;}
        if(string.IsNullOrWhiteSpace(task.Name))issues.Add(new("name","OF-CONFIG-001","The task name must not be empty."));
        // Plugin tasks return at the end of this block, so none of the macro, batch or input-path
        // checks below apply to them.
        if(task.TaskKind==AutomationTaskKind.ExecutablePlugin)
        {
            if(task.Engine!=SpreadsheetEngineKind.Executable)issues.Add(new("engine","OF-PLUGIN-001","A plugin task must use the Executable execution engine."));
            if(string.IsNullOrWhiteSpace(task.PluginId))issues.Add(new("pluginId","OF-PLUGIN-002","A plugin task must select an installed plugin."));
            // An empty action ID is allowed; only a non-empty one is format-checked.
            if(!string.IsNullOrWhiteSpace(task.PluginActionId)&&!PluginManifestRules.IsValidActionId(task.PluginActionId))issues.Add(new("pluginActionId","OF-PLUGIN-001","The plugin action ID format is invalid."));
            // The version is parsed only under the Exact policy; other policies accept any value,
            // including an empty one.
            if(task.PluginVersionPolicy==PluginVersionPolicy.Exact&&!PluginManifestRules.TryParseVersion(task.PluginVersion,out _))issues.Add(new("pluginVersion","OF-PLUGIN-001","A pinned plugin version must use a semantic version."));
            ValidateFolderSelectionQueue(task,issues,requirePaths);ValidateTimeouts(task,issues);return issues;
        }
        // Only the WpsJs runtime uses this pattern, which permits dots, so Module1.Main passes;
        // the VBA sources below use IsSimpleProcedureName, which rejects dots.
        if(task.MacroRuntime==MacroRuntimeType.WpsJs&&!MacroEntryPattern().IsMatch(task.MacroEntry))issues.Add(new("macroEntry","OF-CONFIG-001","The macro entry format is invalid."));
        if(task.MacroSource==MacroSourceKind.Workbook)
        {
            if(string.IsNullOrWhiteSpace(task.WorkbookPath))issues.Add(new("workbookPath","OF-FILE-001","The macro workbook must not be empty."));
            else
            {
                // Path.GetExtension includes the leading dot and returns an empty string for a
                // name without one, which then fails the list check.
                var extension=Path.GetExtension(task.WorkbookPath);
                if(!MacroExtensions.Contains(extension,StringComparer.OrdinalIgnoreCase))issues.Add(new("workbookPath","OF-CONFIG-001","The workbook must be .xlsm, .xlam or .xltm."));
                // The extension check still runs when requirePaths is false, so a wrong extension
                // is reported without touching the disk.
                if(requirePaths&&!File.Exists(task.WorkbookPath))issues.Add(new("workbookPath","OF-FILE-001","The macro workbook does not exist."));
            }
        }
        if(task.MacroSource==MacroSourceKind.InlineVba)
        {
            if(string.IsNullOrWhiteSpace(task.InlineVbaCode))issues.Add(new("inlineVbaCode","OF-VBA-002","The inline VBA code must not be empty."));
            else if(System.Text.Encoding.UTF8.GetByteCount(task.InlineVbaCode)>InlineVbaRules.MaxUtf8Bytes)issues.Add(new("inlineVbaCode","OF-VBA-002","The inline VBA code must not exceed 1 MiB."));
            // Not tied to the else branch, so a too-long line is reported alongside an empty or
            // size issue for the same field.
            if(InlineVbaRules.LongestPhysicalLine(task.InlineVbaCode)>InlineVbaRules.MaxPhysicalLineCharacters)issues.Add(new("inlineVbaCode","OF-VBA-002","A single VBA physical line must not exceed 1023 characters."));
            if(!InlineVbaRules.IsSimpleProcedureName(task.MacroEntry))issues.Add(new("macroEntry","OF-VBA-002","The macro entry for inline VBA may only contain a procedure name, and must not contain a workbook name or module name."));
            if(InlineVbaRules.ContainsExportMetadata(task.InlineVbaCode))issues.Add(new("inlineVbaCode","OF-VBA-002","The code box only accepts the module body, and must not contain the Attribute VB_* metadata of an exported .bas file."));
            // The preflight needs non-empty code and a valid entry name. Each of its findings
            // becomes a separate issue that carries its line number.
            if(!string.IsNullOrWhiteSpace(task.InlineVbaCode)&&InlineVbaRules.IsSimpleProcedureName(task.MacroEntry))
                foreach(var issue in VbaSourcePreflight.Analyze(task.InlineVbaCode,task.MacroEntry))
                    issues.Add(new("inlineVbaCode","OF-VBA-002",$"VBA pre-check line {issue.LineNumber}: {issue.Message}"));
            // Acceptance is required on every inline VBA task, whatever other errors are present.
            if(!task.InlineVbaRiskAccepted)issues.Add(new("inlineVbaRiskAccepted","OF-CONFIG-001","You must confirm that inline VBA runs with the current user permissions and is not a security sandbox."));
        }
        if(task.MacroSource==MacroSourceKind.ModuleLibrary)
        {
            // The count must be between 1 and 32 inclusive.
            if(task.VbaModules.Count is<1 or>InlineVbaRules.MaxModulesPerTask)issues.Add(new("vbaModules","OF-VBA-002",$"A module library task must select 1-{InlineVbaRules.MaxModulesPerTask} modules."));
            // Duplicates are found by comparing the number of distinct ModuleIds with the total;
            // modules A, B, A give 2 distinct against 3 selected.
            if(task.VbaModules.Select(item=>item.ModuleId).Distinct().Count()!=task.VbaModules.Count)issues.Add(new("vbaModules","OF-VBA-002","The same VBA module must not be selected more than once."));
            // The entry module must be one of the selected modules, matched by ModuleId.
            if(task.VbaEntryModuleId is null||!task.VbaModules.Any(item=>item.ModuleId==task.VbaEntryModuleId))issues.Add(new("vbaEntryModuleId","OF-VBA-002","An entry module must be specified from the selected modules."));
            if(!InlineVbaRules.IsSimpleProcedureName(task.MacroEntry))issues.Add(new("macroEntry","OF-VBA-002","The macro entry of a module library task may only contain a Public procedure name."));
            if(!task.InlineVbaRiskAccepted)issues.Add(new("inlineVbaRiskAccepted","OF-CONFIG-001","You must confirm that module library VBA runs with the current user permissions and is not a security sandbox."));
        }
        // A configured open credential is rejected for any source that
        // MacroSourceRules.UsesWorkbookHost reports as not workbook-hosted.
        if(!MacroSourceRules.UsesWorkbookHost(task.MacroSource)&&!string.IsNullOrWhiteSpace(task.OpenCredentialId))
            issues.Add(new("openCredentialId","OF-CONFIG-001","Dynamic VBA does not currently read the workbook open password; please use a password-free workspace input copy."));
        // Catches a zero-argument dynamic VBA macro that is run once with input paths outside the
        // folder queue. The message steers the user to per-file iteration or to the folder queue
        // instead.
        if(task.MacroRuntime==MacroRuntimeType.Vba&&task.MacroSource is MacroSourceKind.InlineVba or MacroSourceKind.ModuleLibrary
           &&task.MacroInvocationMode==MacroInvocationMode.DirectNoArguments
           &&task.InputIterationMode==InputIterationMode.RunOnce
           &&task.InputPathHandlingMode!=InputPathHandlingMode.FolderSelectionQueue
           &&task.InputPaths.Count>0)
            issues.Add(new("inputIterationMode","OF-CONFIG-001","If a zero-argument dynamic VBA macro should process input workbooks one by one, please select Run for each file; when the macro manages folder batches itself, please select Folder selection queue + RunOnce."));
        if(task.InputIterationMode==InputIterationMode.ForEachMatchedFile)
        {
            // An empty pattern list and a malformed entry both produce the same single issue.
            if(BatchInputRules.ParsePatterns(task.InputFilePatterns).Count==0||BatchInputRules.HasInvalidPatterns(task.InputFilePatterns))issues.Add(new("inputFilePatterns","OF-CONFIG-001","The file matching rules must not be empty, and each entry may only be a file name wildcard, for example *.xlsx;*.csv."));
            if(task.InputPaths.Count==0)issues.Add(new("inputPaths","OF-FILE-002","Run for each file requires at least one input file or folder."));
            // When UsesActiveWorkbookBatch is true, the path-passing invocation requirement below
            // is waived and Copy to workspace is required instead.
            var currentWorkbookBatch=DynamicVbaExecutionRules.UsesActiveWorkbookBatch(task);
            if(!currentWorkbookBatch&&task.MacroInvocationMode is not(MacroInvocationMode.DirectWithInputPath or MacroInvocationMode.DirectWithInputAndOutputPath))
                issues.Add(new("macroInvocationMode","OF-CONFIG-001","Run for each file must select a direct invocation mode that passes in the current file path."));
            if(currentWorkbookBatch&&task.BackupPolicy!=BackupPolicy.CopyToWorkspace)
                issues.Add(new("backupPolicy","OF-CONFIG-001","The zero-argument per-file mode of dynamic VBA must select Copy to workspace; ElnoRa injects, runs and cleans up the module in the copy, and does not rewrite the source file directly."));
        }
        // Applies to every iteration mode. With ForEachMatchedFile, a path-passing invocation and
        // no inputs, two inputPaths issues are reported.
        if(task.MacroInvocationMode is MacroInvocationMode.DirectWithInputPath or MacroInvocationMode.DirectWithInputAndOutputPath&&task.InputPaths.Count==0)issues.Add(new("inputPaths","OF-FILE-002","The current invocation mode requires at least one input path."));
        if(task.MacroInvocationMode==MacroInvocationMode.DirectWithInputAndOutputPath&&string.IsNullOrWhiteSpace(task.OutputPath))issues.Add(new("outputPath","OF-FILE-003","The current invocation mode must configure an output directory."));
        // Shared with the plugin branch, and given requirePaths as well.
        ValidateFolderSelectionQueue(task,issues,requirePaths);
        ValidateIndexedWorkbookBatch(task,issues);
        // Input paths in folder-queue mode are not checked here. Path.Exists accepts both files
        // and folders, and each missing path gets its own issue.
        if(requirePaths)foreach(var item in task.InputPaths.Where(item=>task.InputPathHandlingMode!=InputPathHandlingMode.FolderSelectionQueue&&!Path.Exists(item)))issues.Add(new("inputPaths","OF-FILE-002","The input path does not exist: "+item));
        // Timeout issues are added last, so they follow all others in the list.
        ValidateTimeouts(task,issues);return issues;
    }
    /// <summary>
    /// Ranges are inclusive: the inactivity timeout may be at most 10080 minutes (7 days) and the
    /// maximum runtime at most 43200 minutes (30 days).
    /// </summary>
    private static void ValidateTimeouts(TaskDefinition task,ICollection<ValidationIssue> issues)
    {
        if(task.InactivityTimeoutMinutes is<1 or>10080)issues.Add(new("inactivityTimeoutMinutes","OF-CONFIG-001","The inactivity timeout must be 1-10080 minutes."));
        if(task.MaxRuntimeMinutes is<1 or>43200)issues.Add(new("maxRuntimeMinutes","OF-CONFIG-001","The maximum runtime must be 1-43200 minutes."));
        // Four values share one issue, so one bad value such as RetryCount 21 gives the same
        // message as several. The heartbeat must be at least 5 seconds, while the retry values may
        // be 0.
        if(task.GracefulCancelSeconds is<1 or>3600||task.HeartbeatExpectedSeconds is<5 or>3600||task.RetryCount is<0 or>20||task.RetryDelaySeconds is<0 or>86400)issues.Add(new("timeouts","OF-CONFIG-001","The timeout or retry parameters are out of the allowed range."));
    }
    /// <summary>
    /// Does nothing unless the batch is enabled. Once enabled, every rule runs and each failing
    /// rule adds its own issue.
    /// </summary>
    private static void ValidateIndexedWorkbookBatch(TaskDefinition task,ICollection<ValidationIssue> issues)
    {
        var batch=task.IndexedWorkbookBatch;
        if(!batch.Enabled)return;
        if(task.InputPathHandlingMode==InputPathHandlingMode.FolderSelectionQueue)
            issues.Add(new("indexedWorkbookBatch","OF-CONFIG-001","Indexed workbook batching and the folder selection queue cannot be enabled at the same time."));
        // A wrong setting for any one of the three fields gives this single issue.
        if(task.MacroSource!=MacroSourceKind.Workbook||task.MacroInvocationMode!=MacroInvocationMode.DirectNoArguments||task.InputIterationMode!=InputIterationMode.RunOnce)
            issues.Add(new("indexedWorkbookBatch","OF-CONFIG-001","Indexed batching only supports workbook macros, zero-argument direct invocation and the run once mode."));
        if(task.BackupPolicy!=BackupPolicy.CopyToWorkspace)
            issues.Add(new("backupPolicy","OF-CONFIG-001","Indexed batching must use the Copy to workspace policy to ensure the original workbook is not modified."));
        if(string.IsNullOrWhiteSpace(task.OutputPath))
            issues.Add(new("outputPath","OF-FILE-003","Indexed batching must configure a final output directory."));
        if(!IsValidWorksheetName(batch.WorksheetName))
            issues.Add(new("indexedWorkbookBatch.worksheetName","OF-CONFIG-001","The parameter worksheet name for indexed batching is invalid."));
        // A failure of either cell gives one shared issue.
        if(!CellAddressPattern().IsMatch(batch.StartCell)||!CellAddressPattern().IsMatch(batch.EndCell))
            issues.Add(new("indexedWorkbookBatch.cells","OF-CONFIG-001","The start and end cells for indexed batching must be a single A1 address, for example A4, A1."));
        // First index 5 with last index 3 fails the ordering rule; 1 to 1000000 is the widest
        // range accepted.
        if(batch.FirstIndex is<1 or>1000000||batch.LastIndex is<1 or>1000000||batch.FirstIndex>batch.LastIndex)
            issues.Add(new("indexedWorkbookBatch.range","OF-CONFIG-001","The indexed batching range must satisfy 1 <= first index <= last index <= 1000000."));
        if(batch.BatchSize is<1 or>1000)
            issues.Add(new("indexedWorkbookBatch.batchSize","OF-CONFIG-001","The indexed batch size must be 1-1000."));
        if(batch.ExpectedOutputsPerIndex is<1 or>100)
            issues.Add(new("indexedWorkbookBatch.expectedOutputsPerIndex","OF-CONFIG-001","The expected number of output files per index must be 1-100."));
        // Uses the same pattern rules as input file matching.
        if(BatchInputRules.ParsePatterns(batch.OutputFilePatterns).Count==0||BatchInputRules.HasInvalidPatterns(batch.OutputFilePatterns))
            issues.Add(new("indexedWorkbookBatch.outputFilePatterns","OF-CONFIG-001","The output file rules for indexed batching are invalid, for example *.xls should be entered."));
    }
    /// <summary>
    /// Follows Excel sheet-name limits: at most 31 characters and none of [ ] : * ? / \. Null or
    /// whitespace is rejected before Length is read.
    /// </summary>
    private static bool IsValidWorksheetName(string? value)
        =>!string.IsNullOrWhiteSpace(value)&&value.Length<=31&&value.IndexOfAny(['[',']',':','*','?','/','\\'])<0;
    /// <summary>
    /// The name starts with a letter or underscore and continues with letters, digits, underscores
    /// or dots; \p{L} admits non-ASCII letters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z_\p{L}][A-Za-z0-9_.\p{L}]*$",System.Text.RegularExpressions.RegexOptions.CultureInvariant)]private static partial System.Text.RegularExpressions.Regex MacroEntryPattern();
    /// <summary>
    /// Accepts one A1 reference with optional $ anchors: 1 to 3 column letters and a row of 1 to 7
    /// digits that does not start with 0. $A$4 and XFD10 pass; A0 and A1:B2 fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\$?[A-Za-z]{1,3}\$?[1-9][0-9]{0,6}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant)]private static partial System.Text.RegularExpressions.Regex CellAddressPattern();
}
