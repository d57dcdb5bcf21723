/*
 * Records task-run state changes, committed artifact rows and artifact receipts in the database,
 * and turns workflow artifact bindings into plugin parameter values. Each writing method takes the
 * `_transactionGate` lock and works inside a named savepoint. On success, or when it returns
 * false, it releases the savepoint. On an exception it rolls back to the savepoint, releases it
 * and rethrows. The methods call each other (fenced, then receipt, then artifacts, then
 * transition), so inner savepoints nest inside outer ones, and the re-entrant `lock` lets the same
 * thread enter the gate again. Reads parse the stored receipt JSON, check it against its row and
 * verify its digest. Binding resolution finds one committed artifact from a source step, rechecks
 * its receipt and file hash, and writes its path into a copy of the task's parameters.
 */
using Microsoft.Win32;
using ElnoRa.Core;
using ElnoRa.Contracts;
using ElnoRa.Licensing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoRa.Infrastructure;
public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// Changes a run's status only if the caller still owns the current attempt under the given
    /// fence, and then appends every supplied event to that run and attempt. Returns false with no
    /// database work when an id is empty, the list is empty or an entry is null.
    /// `TaskStateMachine.Ensure` vets the status pair before the lock is taken.
    /// </summary>
    public bool TransitionAttemptWithEvents(
        Guid taskRunId,
        Guid attemptId,
        Guid fenceToken,
        TaskRunStatus expected,
        TaskRunStatus target,
        IReadOnlyList<TaskEventRecord> taskEvents,
        string? errorCode = null,
        string? errorMessage = null,
        DateTimeOffset? availableAtUtc = null)
    {
        // A null list throws, while other bad inputs only return false.
        ArgumentNullException.ThrowIfNull(taskEvents);
        if (attemptId == Guid.Empty || fenceToken == Guid.Empty || taskEvents.Count == 0 || taskEvents.Any(item => item is null))
        {
            return false;
        }

        TaskStateMachine.Ensure(expected, target);
        lock (_transactionGate)
        {
            // Savepoints nest, so this runs correctly inside an outer transaction or savepoint
            // opened by a caller holding the same lock.
            _database.Execute("SAVEPOINT transition_attempt_with_events;");
            // Tracks whether the savepoint is still open, so the catch block only rolls back when
            // no release has already happened.
            var transactionOpen = true;
            try
            {
                // Because `||` short-circuits, `Transition` is never attempted by a caller whose
                // attempt or fence is no longer current.
                if (!OwnsCurrentAttempt(taskRunId, attemptId, fenceToken)
                    || !Transition(taskRunId, expected, target, errorCode, errorMessage, availableAtUtc))
                {
                    _database.Execute("RELEASE SAVEPOINT transition_attempt_with_events;");
                    transactionOpen = false;
                    return false;
                }
                foreach (var taskEvent in taskEvents)
                {
                    // The `with` copy overrides the run and attempt ids, so an event built for
                    // another run cannot be stored against this one.
                    AddEvent(taskEvent with { TaskRunId = taskRunId, AttemptId = attemptId });
                }

                _database.Execute("RELEASE SAVEPOINT transition_attempt_with_events;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    // `ROLLBACK TO` undoes the work but leaves the savepoint defined, so the
                    // following `RELEASE` is needed to remove it from the stack.
                    _database.Execute("ROLLBACK TO SAVEPOINT transition_attempt_with_events;");
                    _database.Execute("RELEASE SAVEPOINT transition_attempt_with_events;");
                }

                throw;
            }
        }
    }
    /// <summary>
    /// Marks the run Succeeded with `taskEvent`, stores one row per artifact, and adds a summary
    /// event. An empty artifact list is allowed and yields only the transition and its event.
    /// Validation runs before the lock, so invalid metadata throws without any database change.
    /// </summary>
    public bool CompleteSuccessfulRunWithArtifacts(
        Guid taskRunId,
        TaskRunStatus expected,
        IReadOnlyList<TaskArtifactRecord> artifacts,
        TaskEventRecord taskEvent)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        ArgumentNullException.ThrowIfNull(taskEvent);
        // Every artifact must belong to this run and have a non-empty attempt, a non-negative
        // size, a SHA-256 of exactly 64 hex digits in either case, a fully qualified committed
        // path and a defined status. `StagedPath` is not checked here.
        if (artifacts.Any(item => item.TaskRunId != taskRunId
            || item.AttemptId == Guid.Empty
            || item.SizeBytes < 0
            || string.IsNullOrWhiteSpace(item.RelativePath)
            || string.IsNullOrWhiteSpace(item.Sha256)
            || item.Sha256.Length != 64
            || item.Sha256.Any(character => !Uri.IsHexDigit(character))
            || string.IsNullOrWhiteSpace(item.CommittedPath)
            || !Path.IsPathFullyQualified(item.CommittedPath)
            || !Enum.IsDefined(item.Status)))
        {
            throw new ArgumentException("The artifact metadata is invalid.", nameof(artifacts));
        }

        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT complete_success_with_artifacts;");
            var transactionOpen = true;
            try
            {
                if (!TransitionWithEvent(taskRunId, expected, TaskRunStatus.Succeeded, taskEvent))
                {
                    _database.Execute("RELEASE SAVEPOINT complete_success_with_artifacts;");
                    transactionOpen = false;
                    return false;
                }

                foreach (var artifact in artifacts)
                {
                    // `task_run_id` is written from the parameter, which the validation above
                    // already requires to equal each artifact's own `TaskRunId`. Status is stored
                    // as its integer value.
                    _database.Execute(
                        "INSERT INTO task_artifacts(id,task_run_id,attempt_id,relative_path,staged_path,committed_path,size_bytes,sha256,status,created_at_utc,committed_at_utc)"
                        + $" VALUES({Q(artifact.Id.ToString("D"))},{Q(taskRunId.ToString("D"))},{Q(artifact.AttemptId.ToString("D"))},{Q(artifact.RelativePath)},{Q(artifact.StagedPath)},{Q(artifact.CommittedPath)},{artifact.SizeBytes},{Q(artifact.Sha256)},{(int)artifact.Status},{Q(Iso(artifact.CreatedAtUtc))},{Q(Iso(artifact.CommittedAtUtc))});");
                }

                // The summary event is only added when there is at least one artifact. For 3
                // artifacts it carries `ProcessedCount=3`, `TotalCount=3` and `Action`
                // "artifacts=3" under the `TASK_ARTIFACTS_COMMITTED` code.
                if (artifacts.Count > 0)
                {
                    AddEvent(taskEvent with
                    {
                        EventCode = "TASK_ARTIFACTS_COMMITTED",
                        WorkflowRunId = taskEvent.WorkflowRunId,
                        TaskRunId = taskRunId,
                        AttemptId = taskEvent.AttemptId,
                        TaskName = taskEvent.TaskName,
                        Engine = taskEvent.Engine,
                        ProcessedCount = artifacts.Count,
                        TotalCount = artifacts.Count,
                        Action = $"artifacts={artifacts.Count}"
                    });
                }

                _database.Execute("RELEASE SAVEPOINT complete_success_with_artifacts;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT complete_success_with_artifacts;");
                    _database.Execute("RELEASE SAVEPOINT complete_success_with_artifacts;");
                }

                throw;
            }
        }
    }
    /// <summary>
    /// Does the same work as `CompleteSuccessfulRunWithArtifacts` and then stores the receipt, all
    /// within one outer savepoint. `ValidateReceiptForArtifacts` runs before the lock, so if it
    /// throws nothing is written.
    /// </summary>
    public bool CompleteSuccessfulRunWithArtifactsAndReceipt(
        Guid taskRunId,
        TaskRunStatus expected,
        IReadOnlyList<TaskArtifactRecord> artifacts,
        TaskEventRecord taskEvent,
        DrareriaArtifactReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        ArgumentNullException.ThrowIfNull(taskEvent);
        ArgumentNullException.ThrowIfNull(receipt);
        ValidateReceiptForArtifacts(taskRunId, artifacts, taskEvent, receipt);
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT complete_success_with_receipt;");
            var transactionOpen = true;
            try
            {
                // The inner call releases its own savepoint into this one. If saving the receipt
                // later throws, the rollback below also undoes the status change and artifact
                // rows.
                if (!CompleteSuccessfulRunWithArtifacts(taskRunId, expected, artifacts, taskEvent))
                {
                    _database.Execute("RELEASE SAVEPOINT complete_success_with_receipt;");
                    transactionOpen = false;
                    return false;
                }

                SaveArtifactReceiptInternal(receipt);
                _database.Execute("RELEASE SAVEPOINT complete_success_with_receipt;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT complete_success_with_receipt;");
                    _database.Execute("RELEASE SAVEPOINT complete_success_with_receipt;");
                }

                throw;
            }
        }
    }
    /// <summary>
    /// Completes the run only when this attempt and fence still hold the required resources and the
    /// external actions are settled. Returns false up front for empty ids or any artifact recorded
    /// under a different attempt.
    /// </summary>
    public bool CompleteSuccessfulRunWithArtifactsAndReceiptFenced(
        Guid taskRunId,
        Guid attemptId,
        Guid fenceToken,
        IReadOnlyList<string> requiredResourceKeys,
        TaskRunStatus expected,
        IReadOnlyList<TaskArtifactRecord> artifacts,
        TaskEventRecord taskEvent,
        DrareriaArtifactReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(requiredResourceKeys);
        ArgumentNullException.ThrowIfNull(artifacts);
        ArgumentNullException.ThrowIfNull(taskEvent);
        ArgumentNullException.ThrowIfNull(receipt);
        if (attemptId == Guid.Empty || fenceToken == Guid.Empty || artifacts.Any(item => item.AttemptId != attemptId))
        {
            return false;
        }

        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT complete_success_with_attempt_fence;");
            var transactionOpen = true;
            try
            {
                // The clock is read once, so the resource check is evaluated against a single
                // moment.
                var now = DateTimeOffset.UtcNow;
                // Checks run in order and stop at the first failure. The event handed on is
                // stamped with this attempt id.
                if (!OwnsAttemptResources(taskRunId, attemptId, fenceToken, requiredResourceKeys, now)
                    || !ExternalActionsReadyForSuccess(taskRunId, attemptId, fenceToken)
                    || !CompleteSuccessfulRunWithArtifactsAndReceipt(
                        taskRunId,
                        expected,
                        artifacts,
                        taskEvent with { AttemptId = attemptId },
                        receipt))
                {
                    _database.Execute("RELEASE SAVEPOINT complete_success_with_attempt_fence;");
                    transactionOpen = false;
                    return false;
                }

                _database.Execute("RELEASE SAVEPOINT complete_success_with_attempt_fence;");
                transactionOpen = false;
                return true;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT complete_success_with_attempt_fence;");
                    _database.Execute("RELEASE SAVEPOINT complete_success_with_attempt_fence;");
                }

                throw;
            }
        }
    }
    /// <summary>
    /// Decides whether the run's external actions permit success. A non-plugin task passes only
    /// when it has no external actions. An executable-plugin task needs at least one action, and
    /// the count of matching executions must equal the action count. A matching execution succeeded
    /// under this attempt and fence, on an action whose latest attempt is this one.
    /// </summary>
    private bool ExternalActionsReadyForSuccess(Guid taskRunId, Guid attemptId, Guid fenceToken)
    {
        var snapshot = GetSnapshot(taskRunId);
        // Counts all external actions of the run, whatever their state.
        var unresolvedRows = _database.Query(
            "SELECT COUNT(*) AS count FROM external_actions WHERE task_run_id=" + Q(taskRunId.ToString("D")) + ";");
        var actionCount = I(unresolvedRows.Single()["count"]);
        if (snapshot.Task.TaskKind != AutomationTaskKind.ExecutablePlugin)
        {
            return actionCount == 0;
        }

        if (actionCount == 0)
        {
            return false;
        }

        var committedRows = _database.Query(
            "SELECT COUNT(*) AS count FROM external_action_attempts AS execution"
            + " JOIN external_actions AS action ON action.action_id=execution.action_id"
            + " WHERE action.task_run_id=" + Q(taskRunId.ToString("D"))
            + " AND execution.attempt_id=" + Q(attemptId.ToString("D"))
            + " AND execution.fence_token=" + Q(fenceToken.ToString("D"))
            + $" AND execution.status={(int)ExternalActionExecutionStatus.Succeeded}"
            + " AND action.latest_attempt_id=" + Q(attemptId.ToString("D")) + ";");
        // Example: with 2 actions where only one has a succeeded execution for this fence, 1
        // differs from 2 and the result is false.
        return I(committedRows.Single()["count"]) == actionCount;
    }
    /// <summary>
    /// Stores a receipt on its own, wrapped in a savepoint so a failed write leaves no partial
    /// rows.
    /// </summary>
    public void SaveArtifactReceipt(DrareriaArtifactReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT save_artifact_receipt;");
            var transactionOpen = true;
            try
            {
                SaveArtifactReceiptInternal(receipt);
                _database.Execute("RELEASE SAVEPOINT save_artifact_receipt;");
                transactionOpen = false;
            }
            catch
            {
                if (transactionOpen)
                {
                    _database.Execute("ROLLBACK TO SAVEPOINT save_artifact_receipt;");
                    _database.Execute("RELEASE SAVEPOINT save_artifact_receipt;");
                }

                throw;
            }
        }
    }
    /// <summary>
    /// Looks up a receipt by id, returning null for a blank id or a missing row. A row whose JSON
    /// disagrees with its columns or the requested id, or whose digest fails verification, throws
    /// instead of returning null.
    /// </summary>
    public DrareriaArtifactReceipt? GetArtifactReceipt(string receiptId)
    {
        if (string.IsNullOrWhiteSpace(receiptId))
        {
            return null;
        }

        // `SingleOrDefault` throws if more than one row shares the id.
        var row = _database.Query("SELECT receipt_id,task_run_id,attempt_id,receipt_digest,receipt_json FROM artifact_receipts WHERE receipt_id=" + Q(receiptId) + ";").SingleOrDefault();
        if (row is null)
        {
            return null;
        }

        var receipt = ReadArtifactReceipt(row["receipt_json"]);
        // The nulls mean the run and attempt are not known here, so only the receipt id is checked
        // against the request.
        EnsureArtifactReceiptRow(receipt, row, receiptId, null, null);
        var verification = DrareriaArtifactReceiptService.Verify(receipt);
        if (!verification.Succeeded)
        {
            throw new InvalidDataException("Stored artifact receipt digest is invalid.");
        }

        return receipt;
    }
    /// <summary>
    /// Looks up the receipt for one run and attempt, with the same parse, row check and digest
    /// verification as the id-based lookup. Binding resolution uses this to find an artifact's
    /// receipt.
    /// </summary>
    public DrareriaArtifactReceipt? GetArtifactReceipt(Guid taskRunId, Guid attemptId)
    {
        var row = _database.Query("SELECT receipt_id,task_run_id,attempt_id,receipt_digest,receipt_json FROM artifact_receipts WHERE task_run_id=" + Q(taskRunId.ToString("D")) + " AND attempt_id=" + Q(attemptId.ToString("D")) + ";").SingleOrDefault();
        if (row is null)
        {
            return null;
        }

        var receipt = ReadArtifactReceipt(row["receipt_json"]);
        EnsureArtifactReceiptRow(receipt, row, null, taskRunId, attemptId);
        var verification = DrareriaArtifactReceiptService.Verify(receipt);
        if (!verification.Succeeded)
        {
            throw new InvalidDataException("Stored artifact receipt digest is invalid.");
        }

        return receipt;
    }
    /// <summary>
    /// Returns all receipts of a run ordered by commit time and then id, which keeps ties in a
    /// stable order. `ToArray` reads everything at once, so one stored receipt that fails
    /// verification makes the whole call throw.
    /// </summary>
    public IReadOnlyList<DrareriaArtifactReceipt> ListArtifactReceipts(Guid taskRunId) => _database
        .Query("SELECT receipt_id,task_run_id,attempt_id,receipt_digest,receipt_json FROM artifact_receipts WHERE task_run_id=" + Q(taskRunId.ToString("D")) + " ORDER BY committed_at_utc,receipt_id;")
        .Select(row =>
        {
            var receipt = ReadArtifactReceipt(row["receipt_json"]);
            EnsureArtifactReceiptRow(receipt, row, null, taskRunId, null);
            var verification = DrareriaArtifactReceiptService.Verify(receipt);
            if (!verification.Succeeded)
            {
                throw new InvalidDataException("Stored artifact receipt digest is invalid.");
            }

            return receipt;
        })
        .ToArray();
    /// <summary>
    /// Rebuilds artifact records from their rows, ordered by committed path. Malformed ids in a row
    /// make `Guid.Parse` throw.
    /// </summary>
    public IReadOnlyList<TaskArtifactRecord> ListArtifacts(Guid taskRunId) => _database
        .Query("SELECT id,task_run_id,attempt_id,relative_path,staged_path,committed_path,size_bytes,sha256,status,created_at_utc,committed_at_utc FROM task_artifacts WHERE task_run_id=" + Q(taskRunId.ToString("D")) + " ORDER BY committed_path;")
        .Select(row => new TaskArtifactRecord
        {
            Id = Guid.Parse(row["id"]), TaskRunId = Guid.Parse(row["task_run_id"]), AttemptId = Guid.Parse(row["attempt_id"]),
            RelativePath = row["relative_path"], StagedPath = row["staged_path"], CommittedPath = row["committed_path"],
            SizeBytes = L(row["size_bytes"]), Sha256 = row["sha256"], Status = (TaskArtifactStatus)I(row["status"]),
            CreatedAtUtc = ParseTime(row["created_at_utc"]), CommittedAtUtc = ParseTime(row["committed_at_utc"])
        })
        .ToArray();
    /// <summary>
    /// Replaces plugin parameters named by the step's artifact bindings with paths of verified
    /// committed artifacts. The snapshot is returned unchanged outside a workflow or when the step
    /// has no bindings. Otherwise a new snapshot with a new parameter dictionary is returned, and
    /// any failed check throws `WorkflowArtifactBindingException`.
    /// </summary>
    public TaskRunSnapshot ResolveWorkflowArtifactBindings(TaskRunSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.WorkflowRunId is not { } workflowRunId || snapshot.WorkflowStepId is not { } workflowStepId)
        {
            return snapshot;
        }

        var steps = ListWorkflowStepRuns(workflowRunId).ToArray();
        // `Single` throws if the step does not appear exactly once in the run's step list.
        var step = ElnoRaJson.Deserialize<WorkflowStep>(steps.Single(step => step.WorkflowStepId == workflowStepId).SnapshotJson);
        if (step.ArtifactBindings.Count == 0)
        {
            return snapshot;
        }

        if (snapshot.Task.TaskKind != AutomationTaskKind.ExecutablePlugin)
        {
            throw new WorkflowArtifactBindingException("Workflow artifact bindings require an executable-plugin task.");
        }

        // Parameter names are matched ignoring case. Two configured keys that differ only in case
        // make `ToDictionary` throw.
        var parameters = snapshot.Task.PluginParameters.ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var binding in step.ArtifactBindings)
        {
            // A binding may only overwrite a parameter that the task already configures.
            if (!parameters.ContainsKey(binding.TargetParameter))
            {
                throw new WorkflowArtifactBindingException("Plugin parameter is not configured: " + binding.TargetParameter);
            }

            var source = steps.SingleOrDefault(step => step.WorkflowStepId == binding.SourceStepId)
                ?? throw new WorkflowArtifactBindingException($"Workflow source step does not exist: {binding.SourceStepId:D}");
            if (source.Status != TaskRunStatus.Succeeded)
            {
                throw new WorkflowArtifactBindingException($"Workflow source step is not successful: {binding.SourceStepId:D}");
            }

            // A direct task step yields one run id, and a child-workflow step yields the runs of
            // every workflow beneath it.
            var sourceTaskRunIds = SourceTaskRunIds(source).ToArray();
            // Example: "\\out\\a.txt" and "out/a.txt" both become "out/a.txt" and are then
            // compared ignoring case.
            var expectedRelative = NormalizeArtifactRelativePath(binding.ArtifactRelativePath);
            var matches = sourceTaskRunIds
                .SelectMany(ListArtifacts)
                .Where(item => item.Status == TaskArtifactStatus.Committed
                    && NormalizeArtifactRelativePath(item.RelativePath).Equals(expectedRelative, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Both zero and several matches fail. For example, two child runs that each committed
            // "out/a.txt" give 2.
            if (matches.Length != 1)
            {
                throw new WorkflowArtifactBindingException(
                    $"Workflow artifact binding expected one committed artifact but found {matches.Length}: {binding.ArtifactRelativePath}");
            }

            var artifact = matches[0];
            // The lookup by run and attempt also throws by itself if the stored receipt's digest
            // is invalid.
            var receipt = GetArtifactReceipt(artifact.TaskRunId, artifact.AttemptId)
                ?? throw new WorkflowArtifactBindingException("Committed artifact has no DRARERIA receipt: " + artifact.RelativePath);
            var verification = DrareriaArtifactReceiptService.VerifyCommittedArtifacts(receipt);
            // The receipt must verify and also list this artifact as committed, with the same
            // normalized path, size and hash (hash compared ignoring case).
            if (!verification.Succeeded || !receipt.Artifacts.Any(item =>
                item.Status == DrareriaArtifactCommitStatus.Committed
                && NormalizeArtifactRelativePath(item.RelativePath).Equals(NormalizeArtifactRelativePath(artifact.RelativePath), StringComparison.OrdinalIgnoreCase)
                && item.SizeBytes == artifact.SizeBytes
                && item.Sha256.Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase)))
            {
                throw new WorkflowArtifactBindingException("Committed artifact receipt is invalid: " + artifact.RelativePath + "; " + verification.Code);
            }

            // Rereads the file on disk, so changes made after commit are caught before its path is
            // handed to the plugin.
            VerifyCommittedArtifact(artifact);
            // `Path.GetDirectoryName` returns null for a root path, which is reported as an error
            // rather than passed on.
            var value = binding.PathKind != WorkflowArtifactPathKind.ParentDirectory
                ? artifact.CommittedPath
                : Path.GetDirectoryName(artifact.CommittedPath) ?? throw new WorkflowArtifactBindingException("Artifact parent directory is unavailable: " + artifact.RelativePath);
            // The path is stored as a JSON string element, matching the type of the other
            // parameter values.
            parameters[binding.TargetParameter] = JsonSerializer.SerializeToElement(value);
        }

        return snapshot with { Task = snapshot.Task with { PluginParameters = parameters } };
    }
    /// <summary>
    /// Yields the task run ids behind a source step. Because this is a lazy iterator, its exception
    /// for a step with neither a task nor a child run is only raised when the caller enumerates it.
    /// </summary>
    private IEnumerable<Guid> SourceTaskRunIds(WorkflowStepRunRecord source)
    {
        if (source.TaskRunId is { } taskRunId)
        {
            yield return taskRunId;
            yield break;
        }

        if (source.ChildWorkflowRunId is not { } childId)
        {
            throw new WorkflowArtifactBindingException($"Workflow source step has no task or child run: {source.WorkflowStepId:D}");
        }

        // Collects the child and all its descendants by repeated passes over the whole tree until
        // a pass adds nothing. This handles lists where a grandchild appears before its parent.
        var workflows = ListWorkflowTree(source.RootWorkflowRunId).ToArray();
        var descendants = new HashSet<Guid> { childId };
        bool changed;
        do
        {
            changed = false;
            foreach (var workflow in workflows)
            {
                if (workflow.ParentWorkflowRunId is { } parentId && descendants.Contains(parentId))
                {
                    // `HashSet.Add` returns true only for a new id, so the loop ends once the set
                    // stops growing.
                    changed |= descendants.Add(workflow.Id);
                }
            }
        } while (changed);

        // Steps without a task run, such as nested child-workflow steps, contribute no id.
        foreach (var item in ListWorkflowTreeStepRuns(source.RootWorkflowRunId).Where(step => descendants.Contains(step.WorkflowRunId)))
        {
            if (item.TaskRunId is { } stepTaskRunId)
            {
                yield return stepTaskRunId;
            }
        }
    }
    /// <summary>
    /// Turns backslashes into slashes and strips leading slashes. Case, "." and ".." segments are
    /// left as they are.
    /// </summary>
    private static string NormalizeArtifactRelativePath(string value) => value.Replace('\\', '/').TrimStart('/');
    /// <summary>
    /// Confirms the committed file still exists with the recorded size and SHA-256. The length
    /// check comes first, so a resized file is rejected without being hashed. `Convert.ToHexString`
    /// returns uppercase, which is why the comparison ignores case.
    /// </summary>
    private static void VerifyCommittedArtifact(TaskArtifactRecord artifact)
    {
        var file = new FileInfo(artifact.CommittedPath);
        if (!file.Exists || file.Length != artifact.SizeBytes)
        {
            throw new WorkflowArtifactBindingException("Committed artifact is missing or changed: " + artifact.RelativePath);
        }

        using var stream = file.OpenRead();
        var digest = Convert.ToHexString(SHA256.HashData(stream));
        if (!digest.Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new WorkflowArtifactBindingException("Committed artifact hash mismatch: " + artifact.RelativePath);
        }
    }
}
