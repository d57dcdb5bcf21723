/*
 * Immutable records with init-only properties and value equality carry three kinds of data: a VBA
 * module handed over at runtime, one integer override for a worksheet cell, and a versioned plan
 * for a single plugin action invocation.
 */
using System;
using System.Text.Json.Nodes;
using ElnoRa.Core;

namespace ElnoRa.Contracts;

public sealed record RuntimeVbaModule
{
    public Guid ModuleId { get; init; }

    public int Version { get; init; }

    public string Name { get; init; } = string.Empty;

    public string CodeName { get; init; } = string.Empty;

    public string SourceCode { get; init; } = string.Empty;

    public string Sha256 { get; init; } = string.Empty;

    public bool IsEntry { get; init; }

    /// <summary>
    /// Unless the initializer sets them, a module targets Windows and declares support for both the
    /// Excel and WPS engines.
    /// </summary>
    public MacroLibraryPlatform TargetPlatform { get; init; } = MacroLibraryPlatform.Windows;

    public MacroLibraryEngineSupport SupportedEngines { get; init; } = MacroLibraryEngineSupport.ExcelAndWps;

    /// <summary>
    /// The version is kept as plain text and is empty by default; nothing in this record parses or
    /// compares it.
    /// </summary>
    public string MinimumHostVersion { get; init; } = string.Empty;
}

public sealed record RuntimeWorkbookCellOverride
{
    public string WorksheetName { get; init; } = string.Empty;

    public string CellAddress { get; init; } = string.Empty;

    public int Value { get; init; }
}

public sealed record ExternalActionPlanDocument
{
    /// <summary>
    /// An object initializer that leaves this out keeps the schema version at 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public string ActionId { get; init; } = string.Empty;

    public Guid TaskRunId { get; init; }

    public int InvocationIndex { get; init; }

    public int InvocationTotal { get; init; }

    public string InvocationDiscriminator { get; init; } = string.Empty;

    public string PluginId { get; init; } = string.Empty;

    public string PluginVersion { get; init; } = string.Empty;

    public string PluginActionId { get; init; } = string.Empty;

    public PluginOperationType OperationType { get; init; }

    public bool SafeToRetry { get; init; }

    public bool SupportsIdempotencyKey { get; init; }

    public string IdempotencyKey { get; init; } = string.Empty;

    public string RequestHash { get; init; } = string.Empty;
}
