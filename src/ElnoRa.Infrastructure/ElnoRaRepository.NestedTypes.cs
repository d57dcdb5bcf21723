/*
 * Nested helpers for the repository: projection methods pull single fields from domain objects,
 * two scopes resolve workflow and task references through the repository, and a collector gathers
 * every task reachable from a workflow. The collector needs its repository, root, path and tasks
 * fields set before Collect is called. Collect goes depth first through child workflows and fills
 * the shared tasks dictionary as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    private sealed partial class Projections
    {
        internal int ToStatusCode(ElnoRa.Core.TaskRunStatus value)
        {
            // The cast yields the enum's underlying number, so renumbering TaskRunStatus members
            // changes every code produced here.
            return (int)value;
        }
        internal int GetStepOrder(ElnoRa.Core.WorkflowStep item)
        {
            return item.Order;
        }
        internal string GetIssueMessage(ElnoRa.Core.ValidationIssue issue)
        {
            return issue.Message;
        }
        internal bool IsEntryModule(ElnoRa.Core.VbaModuleSnapshot item)
        {
            return item.IsEntry;
        }
        internal bool IsEntryModuleSnapshot(ElnoRa.Core.VbaModuleSnapshot item)
        {
            return item.IsEntry;
        }
        internal int GetTotal(System.Collections.Generic.IReadOnlyDictionary<string, string> row)
        {
            return ElnoRaRepository.I(row["total"]);
        }
    }
    private sealed class WorkflowReferenceScope
    {
        public ElnoRaRepository repository;
        public ElnoRa.Core.WorkflowDefinition workflow;
        internal bool TaskExists(System.Guid taskId)
        {
            return this.repository.GetTask(taskId) != null;
        }

        internal ElnoRa.Core.WorkflowDefinition ResolveWorkflow(System.Guid referencedId)
        {
            // A reference to the scope's own workflow returns the held instance instead of a
            // repository lookup.
            return referencedId == this.workflow.Id ? this.workflow : this.repository.GetWorkflow(referencedId);
        }
    }
    private sealed class WorkflowTaskCollector
    {
        public ElnoRaRepository repository;
        public ElnoRa.Core.WorkflowDefinition root;
        /// <summary>
        /// Holds only the ids on the current recursion chain, so a workflow used in two sibling
        /// branches is allowed, but one that reenters its own chain is not.
        /// </summary>
        public System.Collections.Generic.HashSet<System.Guid> path;
        public System.Collections.Generic.Dictionary<System.Guid, ElnoRa.Core.TaskDefinition> tasks;
        internal bool TaskExists(System.Guid taskId)
        {
            return this.repository.GetTask(taskId) != null;
        }

        internal ElnoRa.Core.WorkflowDefinition ResolveWorkflow(System.Guid childId)
        {
            return childId == this.root.Id ? this.root : this.repository.GetWorkflow(childId);
        }

        internal void Collect(ElnoRa.Core.WorkflowDefinition workflow)
        {
            // Add returns false when the id is already on the chain, as in A to B to A, which
            // marks a cycle.
            if (!this.path.Add(workflow.Id))
            {
                throw new System.InvalidOperationException("The workflow contains a recursive reference.");
            }
            foreach (ElnoRa.Core.WorkflowStep step in workflow.Steps)
            {
                if (step.WorkflowDefinitionId is System.Guid childId)
                {
                    this.Collect(this.repository.GetWorkflow(childId) ?? throw new System.InvalidOperationException($"The child workflow does not exist: {childId:D}"));
                    continue;
                }
                ElnoRa.Core.TaskDefinition task = this.repository.GetTask(step.TaskDefinitionId) ?? throw new System.InvalidOperationException($"The workflow task does not exist: {step.TaskDefinitionId:D}");
                // Assigning by id removes duplicates: a task reached by several steps is stored
                // once, and the later lookup wins.
                this.tasks[task.Id] = task;
            }
            // Taking the id off on the way out lets a later sibling branch visit the same workflow
            // again.
            this.path.Remove(workflow.Id);
        }
    }
    private sealed class ArtifactValidationScope
    {
        public System.Guid taskRunId;
        internal bool IsInvalid(ElnoRa.Core.TaskArtifactRecord item)
        {
            // Any failed check makes the record invalid; 64 is the length of a SHA-256 digest
            // written as hex.
            if (item.TaskRunId == this.taskRunId && item.AttemptId != System.Guid.Empty && item.SizeBytes >= 0L && !string.IsNullOrWhiteSpace(item.RelativePath) && !string.IsNullOrWhiteSpace(item.Sha256) && item.Sha256.Length == 64 && !System.Linq.Enumerable.Any<char>(item.Sha256, (System.Char character) => !System.Uri.IsHexDigit(character)) && !string.IsNullOrWhiteSpace(item.CommittedPath) && System.IO.Path.IsPathFullyQualified(item.CommittedPath))
            {
                // Catches integers cast to TaskArtifactStatus that match no named member.
                return !System.Enum.IsDefined<ElnoRa.Core.TaskArtifactStatus>(item.Status);
            }
            return true;
        }
    }
}
