/*
 * Defines the HTTP payloads for a remote worker controller: command acknowledgements, result
 * receipts that must be checked against the submitted result ID, and an exception that carries a
 * controller code and an optional retry delay.
 */
using System.Net;

namespace ElnoRa.Agent;

public sealed record RemoteWorkerCommandAcknowledgement(
    Guid CommandId,
    string Outcome,
    Guid? TaskRunId,
    string ReasonCode);

public sealed record RemoteWorkerResultSubmissionReceipt(
    string ResultId,
    string Outcome,
    string StableCode)
{
    public void ValidateForSubmission(string expectedResultId)
    {
        // Outcome and code must match as a pair, so ACCEPTED with SIGNED_RESULT_DUPLICATE fails
        // the check.
        var allowedOutcome = (Outcome, StableCode) is
            ("ACCEPTED", "SIGNED_RESULT_ACCEPTED") or
            ("DUPLICATE", "SIGNED_RESULT_DUPLICATE");
        // The comparison is ordinal, so IDs that differ only in letter case are rejected.
        if (!string.Equals(ResultId, expectedResultId, StringComparison.Ordinal) || !allowedOutcome)
        {
            throw new InvalidDataException("Remote Worker result receipt is not bound to the submitted result.");
        }
    }
}

/// <summary>
/// Transport-only typed HTTP exception.
/// </summary>
public sealed class RemoteWorkerHttpException(
    HttpStatusCode statusCode,
    string controllerCode,
    TimeSpan? retryAfter)
    : HttpRequestException($"Remote Worker controller returned HTTP {(int)statusCode}.", null, statusCode)
{
    public string ControllerCode { get; } = controllerCode;

    public TimeSpan? RetryAfter { get; } = retryAfter;
}
