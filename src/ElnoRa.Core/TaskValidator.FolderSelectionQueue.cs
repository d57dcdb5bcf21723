using System.IO;
using System.Linq;
namespace ElnoRa.Core;
public static partial class TaskValidator
{
    // The folder selection queue runs the task once and feeds the chosen folders to its folder dialog one by one.
    private static void ValidateFolderSelectionQueue(TaskDefinition task,ICollection<ValidationIssue> issues,bool requirePaths)
    {
        // These checks apply only in folder-selection-queue mode.
        if(task.InputPathHandlingMode!=InputPathHandlingMode.FolderSelectionQueue)return;
        var queue=task.FolderSelectionQueue;
        if(task.InputIterationMode!=InputIterationMode.RunOnce)issues.Add(new("inputIterationMode","OF-CONFIG-001","The folder selection queue feeds the folders to one run; please select Run once."));
        if(task.InputPaths.Count==0)issues.Add(new("inputPaths","OF-FILE-002","The folder selection queue requires at least one input folder."));
        // Queue entries must be existing folders, so files are rejected here; skipped when
        // requirePaths is false. The empty-list check above always runs.
        if(requirePaths)foreach(var item in task.InputPaths.Where(item=>!Directory.Exists(item)))issues.Add(new("inputPaths","OF-FILE-002","The queue folder does not exist: "+item));
        // Dialog, prompt and action timeouts are 1-3600 s, retries 0-20 and polling 50-60000 ms;
        // any breach adds this single issue.
        if(queue.FolderDialogTimeoutSeconds is<1 or>3600||queue.ContinuePromptTimeoutSeconds is<1 or>3600||queue.ActionTimeoutSeconds is<1 or>3600||queue.SelectionRetryCount is<0 or>20||queue.PollIntervalMilliseconds is<50 or>60000)
            issues.Add(new("folderSelectionQueue","OF-CONFIG-001","The folder selection queue timeouts or retry count are out of the allowed range."));
    }
}
