/*
 * Event vocabulary: a four-step severity scale and the string codes written for task, workflow,
 * external-action, Drareria, engine and review events. Each code's value is its member name in
 * upper snake case; for example, TaskWaitingForLicense maps to TASK_WAITING_FOR_LICENSE. Because
 * the values are const strings, they are copied into callers at compile time.
 */
namespace ElnoRa.Core;

/// <summary>
/// Severity rises with the number, from Debug 0 to Error 3, so a threshold test such as level &gt;=
/// Warn keeps Warn and Error.
/// </summary>
public enum EventLevel
{
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3
}

public static class EventCodes
{
    /// <summary>
    /// Task and workflow setup, queueing, dispatch, and waits on resources or licenses. Each wait
    /// code has a matching code for when the resource becomes available or the license is restored.
    /// </summary>
    public const string TaskCreated = "TASK_CREATED";
    public const string TaskConfigValidated = "TASK_CONFIG_VALIDATED";
    public const string WorkflowRunCreated = "WORKFLOW_RUN_CREATED";
    public const string TaskQueued = "TASK_QUEUED";
    public const string RemoteWorkerCommandQueued = "REMOTE_WORKER_COMMAND_QUEUED";
    public const string TaskDispatching = "TASK_DISPATCHING";
    public const string TaskWaitingForResource = "TASK_WAITING_FOR_RESOURCE";
    public const string TaskResourceAvailable = "TASK_RESOURCE_AVAILABLE";
    public const string TaskWaitingForLicense = "TASK_WAITING_FOR_LICENSE";
    public const string TaskLicenseRestored = "TASK_LICENSE_RESTORED";
    public const string TaskStarted = "TASK_STARTED";
    /// <summary>
    /// External-action codes: one each for preparation and start, three for the outcome (succeeded,
    /// failed, unknown), and one for rejected evidence.
    /// </summary>
    public const string ExternalActionPrepared = "EXTERNAL_ACTION_PREPARED";
    public const string ExternalActionStarted = "EXTERNAL_ACTION_STARTED";
    public const string ExternalActionSucceeded = "EXTERNAL_ACTION_SUCCEEDED";
    public const string ExternalActionFailed = "EXTERNAL_ACTION_FAILED";
    public const string ExternalActionOutcomeUnknown = "EXTERNAL_ACTION_OUTCOME_UNKNOWN";
    public const string ExternalActionEvidenceRejected = "EXTERNAL_ACTION_EVIDENCE_REJECTED";
    /// <summary>
    /// Drareria codes for recorded intent, snapshots and shadow decisions, observation failure,
    /// receipts, controlled actions and the circuit. The suspect, quarantined and recovered state
    /// codes come further down, after the engine codes.
    /// </summary>
    public const string DrareriaIntentRecorded = "DRARERIA_INTENT_RECORDED";
    public const string DrareriaBoundSnapshotRecorded = "DRARERIA_BOUND_SNAPSHOT_RECORDED";
    public const string DrareriaShadowDecisionRecorded = "DRARERIA_SHADOW_DECISION_RECORDED";
    public const string DrareriaObservationFailed = "DRARERIA_OBSERVATION_FAILED";
    public const string DrareriaArtifactReceiptCommitted = "DRARERIA_ARTIFACT_RECEIPT_COMMITTED";
    public const string DrareriaControlledActionBlocked = "DRARERIA_CONTROLLED_ACTION_BLOCKED";
    public const string DrareriaControlledActionStarted = "DRARERIA_CONTROLLED_ACTION_STARTED";
    public const string DrareriaCircuitOpened = "DRARERIA_CIRCUIT_OPENED";
    public const string EngineStarted = "ENGINE_STARTED";
    public const string WorkbookOpened = "WORKBOOK_OPENED";
    public const string MacroStarted = "MACRO_STARTED";
    public const string OfficeUiErrorDetected = "OFFICE_UI_ERROR_DETECTED";
    public const string DrareriaStateSuspect = "DRARERIA_STATE_SUSPECT";
    public const string DrareriaStateQuarantined = "DRARERIA_STATE_QUARANTINED";
    public const string DrareriaStateRecovered = "DRARERIA_STATE_RECOVERED";
    /// <summary>
    /// Liveness and progress codes: heartbeat, progress update and stall detection.
    /// </summary>
    public const string Heartbeat = "HEARTBEAT";
    public const string ProgressUpdated = "PROGRESS_UPDATED";
    public const string StallDetected = "STALL_DETECTED";
    /// <summary>
    /// Cancellation has three codes: the request, the in-progress state, and completion.
    /// </summary>
    public const string CancelRequested = "CANCEL_REQUESTED";
    public const string TaskCancelling = "TASK_CANCELLING";
    public const string TaskCancelled = "TASK_CANCELLED";
    /// <summary>
    /// Review codes: entering review, two confirmation codes and a release code.
    /// </summary>
    public const string TaskNeedsReview = "TASK_NEEDS_REVIEW";
    public const string TaskReviewConfirmedSucceeded = "TASK_REVIEW_CONFIRMED_SUCCEEDED";
    public const string TaskReviewConfirmedFailed = "TASK_REVIEW_CONFIRMED_FAILED";
    public const string TaskReviewReleased = "TASK_REVIEW_RELEASED";
    /// <summary>
    /// Blocked, terminated, timeout, retry and terminal outcome codes, followed by workflow-level
    /// completion and failure and the preservation of recovery files.
    /// </summary>
    public const string TaskBlocked = "TASK_BLOCKED";
    public const string ProcessTerminated = "PROCESS_TERMINATED";
    public const string TaskTimedOut = "TASK_TIMED_OUT";
    public const string TaskRetrying = "TASK_RETRYING";
    public const string TaskRetryBlocked = "TASK_RETRY_BLOCKED";
    public const string TaskSucceeded = "TASK_SUCCEEDED";
    public const string TaskArtifactsCommitted = "TASK_ARTIFACTS_COMMITTED";
    public const string TaskResultRejected = "TASK_RESULT_REJECTED";
    public const string TaskFailed = "TASK_FAILED";
    public const string TaskSkipped = "TASK_SKIPPED";
    public const string NextTaskStarted = "NEXT_TASK_STARTED";
    public const string WorkflowCompleted = "WORKFLOW_COMPLETED";
    public const string WorkflowFailed = "WORKFLOW_FAILED";
    public const string RecoveryFilesPreserved = "RECOVERY_FILES_PRESERVED";
}
