/*
 * Wraps stored VBA modules and their versions into catalog entries, and defines records for
 * run-list rows and for module import and edit input. Each VbaModuleCatalogItem sorts its versions
 * newest first. It takes the platform, minimum host version and public macro list from the stored
 * version that matches the definition's current version. The public procedures are found by
 * parsing that version's source with VbaSourcePreflight. The display label combines name, code
 * name, version and a shortened macro list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using ElnoRa.Core;

namespace ElnoRa.Desktop;

internal sealed record RunListRow
{
    /// <summary>
    /// Keeps the run record behind the row; the text columns below default to empty strings.
    /// </summary>
    internal required TaskRunRecord Run { get; init; }

    public string TaskName { get; init; } = "";

    public string Status { get; init; } = "";

    public string ExternalAction { get; init; } = "";

    public string Attempt { get; init; } = "";

    public string Duration { get; init; } = "";

    public string CreatedAt { get; init; } = "";

    public string Result { get; init; } = "";
}

internal sealed class VbaModuleCatalogItem
{
    internal VbaModuleCatalogItem(VbaModuleDefinition definition, IReadOnlyList<VbaModuleVersion> versions)
    {
        Definition = definition;
        // Sorted by descending version number, so the first entry is the newest; the lookups below
        // match by exact number, not position.
        Versions = versions.OrderByDescending(item => item.Version).ToArray();

        var defaultProcedures = ProceduresForVersion(definition.CurrentVersion);
        var defaultVersion = Versions.FirstOrDefault(item => item.Version == definition.CurrentVersion);
        // When no stored version matches CurrentVersion, the platform falls back to Windows, the
        // host version to empty and the macro list to the placeholder text.
        TargetPlatform = defaultVersion?.TargetPlatform ?? MacroLibraryPlatform.Windows;
        // Set to ExcelAndWps whatever the stored version says.
        SupportedEngines = MacroLibraryEngineSupport.ExcelAndWps;
        MinimumHostVersion = defaultVersion?.MinimumHostVersion ?? "";
        PublicMacros = defaultProcedures.Count == 0 ? "(no public Sub/Function)" : string.Join(", ", defaultProcedures.Select(item => item.Name));
        // For example, six procedures A to F preview as "A, B, C, D and 6 in total"; four or fewer
        // show PublicMacros unchanged.
        var macroPreview = defaultProcedures.Count <= 4
            ? PublicMacros
            : $"{string.Join(", ", defaultProcedures.Take(4).Select(item => item.Name))} and {defaultProcedures.Count} in total";
        DisplayLabel = $"{definition.Name} ({definition.CodeName}) v{definition.CurrentVersion} · macros: {macroPreview}";
    }

    internal VbaModuleDefinition Definition { get; }

    internal IReadOnlyList<VbaModuleVersion> Versions { get; }

    public Guid Id => Definition.Id;

    public string Name => Definition.Name;

    public string CodeName => Definition.CodeName;

    public int CurrentVersion => Definition.CurrentVersion;

    public MacroLibraryPlatform TargetPlatform { get; }

    public MacroLibraryEngineSupport SupportedEngines { get; }

    public string MinimumHostVersion { get; }

    public string PublicMacros { get; }

    public bool IsArchived => Definition.IsArchived;

    public DateTimeOffset UpdatedAtUtc => Definition.UpdatedAtUtc;

    public string DisplayLabel { get; }

    /// <summary>
    /// Gives an empty list when no stored version has that number.
    /// </summary>
    internal IReadOnlyList<VbaCallableProcedure> ProceduresForVersion(int version)
    {
        var moduleVersion = Versions.FirstOrDefault(item => item.Version == version);
        return moduleVersion is null
            ? Array.Empty<VbaCallableProcedure>()
            : VbaSourcePreflight.FindPublicCallableProcedures(moduleVersion.SourceCode);
    }
}

internal sealed record VbaModuleImportDraft
{
    public string Name { get; init; } = "";

    public string CodeName { get; init; } = "";

    public string Description { get; init; } = "";

    public string SourceCode { get; init; } = "";

    public string ChangeNote { get; init; } = "";
}

internal sealed record VbaModuleEditValue(
    string Name,
    string CodeName,
    string Description,
    string SourceCode,
    string ChangeNote,
    MacroLibraryPlatform TargetPlatform,
    MacroLibraryEngineSupport SupportedEngines,
    string MinimumHostVersion);
