/*
 * Enums for scheduling, missed fires, dependencies, workflow steps, spreadsheet engines and
 * failure handling, each numbered explicitly from 0.
 */
using System.Diagnostics.CodeAnalysis;

namespace ElnoRa.Core;

public enum ScheduleKind
{
    Once = 0,
    Daily = 1,
    Weekly = 2,
    Monthly = 3,
    FixedInterval = 4,
    Manual = 5
}

public enum MissedFirePolicy
{
    Skip = 0,
    RunOnceOnStartup = 1,
    Ask = 2
}

public enum DependencyCondition
{
    OnSuccess = 0,
    OnCompletion = 1,
    None = 2
}

public enum WorkflowStepKind
{
    Task = 0,
    Subworkflow = 1
}

public enum WorkflowArtifactPathKind
{
    File = 0,
    ParentDirectory = 1
}

/// <summary>
/// SpreadsheetEngineKind includes Auto and Executable beyond the two engines, while
/// FallbackEngineKind starts at None and so numbers Excel as 1, not 0. The two enums cannot be
/// converted into each other by integer value.
/// </summary>
public enum SpreadsheetEngineKind
{
    Excel = 0,
    Wps = 1,
    Auto = 2,
    Executable = 3
}

public enum EngineCompatibility
{
    ExcelOnly = 0,
    WpsOnly = 1,
    BothVerified = 2,
    SeparateMacroVersions = 3
}

public enum FallbackEngineKind
{
    None = 0,
    Excel = 1,
    Wps = 2
}

public enum FailurePolicy
{
    RetryThenContinue = 0,
    RetryThenStop = 1,
    Continue = 2,
    StopWorkflow = 3,
    SkipDependents = 4
}
