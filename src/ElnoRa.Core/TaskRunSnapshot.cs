/*
 * Record of one task run, holding its task definition and the VBA modules, WPS JS library and
 * plugin resolved for it.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Core;

public sealed record TaskRunSnapshot
{
    /// <summary>
    /// Each instance gets a new id unless one is given at init.
    /// </summary>
    public Guid TaskRunId { get; init; } = Guid.NewGuid();
    public Guid? WorkflowRunId { get; init; }
    public Guid? WorkflowStepId { get; init; }
    public Guid TaskDefinitionId { get; init; }
    public TaskDefinition Task { get; init; } = new();
    /// <summary>
    /// Defaults to an empty list, not null.
    /// </summary>
    public IReadOnlyList<VbaModuleSnapshot> ResolvedVbaModules { get; init; } = Array.Empty<VbaModuleSnapshot>();
    public WpsJsLibrarySnapshot? ResolvedWpsJsLibrary { get; init; }
    public PluginExecutionSnapshot? ResolvedPlugin { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
