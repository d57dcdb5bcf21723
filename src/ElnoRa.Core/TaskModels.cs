/*
 * Enums for task artifacts, run status, macro invocation and sources, observability, input
 * handling and folder queues, numbered explicitly from 0.
 */
using System;

namespace ElnoRa.Core;

public enum TaskArtifactStatus
{
    Committed = 0,
    ExternalReference = 1,
    RuntimeScoped = 2
}

/// <summary>
/// The numbers do not follow lifecycle order: WaitingForLicense is 14 and NeedsReview is 15, both
/// after terminal values such as Succeeded (7). Status checks therefore need explicit value lists
/// rather than numeric ranges.
/// </summary>
public enum TaskRunStatus
{
    Pending = 0,
    Ready = 1,
    WaitingForResource = 2,
    Running = 3,
    Stalled = 4,
    Cancelling = 5,
    Retrying = 6,
    Succeeded = 7,
    Failed = 8,
    TimedOut = 9,
    Skipped = 10,
    Cancelled = 11,
    FailedRecovery = 12,
    Blocked = 13,
    WaitingForLicense = 14,
    NeedsReview = 15
}

public enum MacroInvocationMode
{
    ElnoRaProtocol = 0,
    DirectNoArguments = 1,
    DirectWithInputPath = 2,
    DirectWithInputAndOutputPath = 3,
    ConfiguredArguments = 4
}

public enum ExecutionObservabilityLevel
{
    Cooperative = 0,
    ItemBoundary = 1,
    ExternalWatchdogOnly = 2
}

public enum FolderQueueContinueDecision
{
    Yes = 0,
    No = 1
}

public enum FolderQueueState
{
    Idle = 0,
    WaitingForFolderDialog = 1,
    SelectingFolder = 2,
    WaitingForContinuePrompt = 3,
    WaitingForMacroCompletion = 4,
    Completed = 5,
    Failed = 6
}

public enum InputIterationMode
{
    RunOnce = 0,
    ForEachMatchedFile = 1
}

public enum InputPathHandlingMode
{
    ExpandFoldersIntoFiles = 0,
    FolderSelectionQueue = 1
}

/// <summary>
/// Because of [Flags], ExcelAndWps (3) equals Excel | Wps (1 | 2). A test for the Excel flag is
/// true for both Excel and ExcelAndWps, and None (0) has no flags set.
/// </summary>
[Flags]
public enum MacroLibraryEngineSupport
{
    None = 0,
    Excel = 1,
    Wps = 2,
    ExcelAndWps = 3
}

public enum MacroLibraryPlatform
{
    Windows = 0,
    MacOs = 1
}

public enum MacroRuntimeType
{
    Vba = 0,
    WpsJs = 1
}

public enum MacroSourceKind
{
    Workbook = 0,
    InlineVba = 1,
    ModuleLibrary = 2,
    WpsJsLibrary = 3
}

public enum NeedsReviewResolution
{
    ConfirmedSucceeded = 0,
    ConfirmedFailed = 1
}

public enum VbaCallableProcedureKind
{
    Sub = 0,
    Function = 1
}
