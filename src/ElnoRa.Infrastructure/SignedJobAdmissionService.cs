/*
 * AcceptRemoteJob checks the requested scope and runs the admission evaluation once. It then
 * passes the request to the repository's QueueSignedJob along with a callback that supplies the
 * admission result. EvaluateExactAdmission compares the job's device, task and binding references
 * against the stored TaskAuthorization, runs the authorization service's Enqueue gate, and obtains
 * a local task ID. It returns a denial record at the first step that fails. Apart from the scope
 * check and the null guards, refusals come back as values rather than exceptions.
 */
using System;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Prevalidates exact SignedJob references before they become local work.
/// </summary>
public sealed class SignedJobAdmissionService
{
    private readonly ElnoRaRepository _repository;
    /// <summary>
    /// Built in the constructor from the same repository and the optional credentialExists
    /// callback, so gate checks read the same store as the reference checks.
    /// </summary>
    private readonly SignedTaskAuthorizationService _authorization;

    public SignedJobAdmissionService(
        ElnoRaRepository repository,
        Func<string, bool>? credentialExists = null)
    {
        _repository = repository;
        _authorization = new SignedTaskAuthorizationService(repository, credentialExists);
    }

    public RemoteWorkerQueueResult AcceptRemoteJob(
        SignedJobLedgerRequestV1 request,
        SignedTaskAuthorizationGateContextV1 context)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);
        // A wrong scope is thrown rather than returned as a denial, so the repository is never
        // called in that case.
        if (context.RequestedScope != SignedTaskExecutionScope.Remote)
        {
            throw new SignedProtocolException(
                "JOB_REMOTE_EXECUTION_DISABLED",
                "Remote SignedJob admission requires the Remote scope.");
        }

        // If the preliminary check passes, each call of the callback re-runs the full evaluation,
        // including EnsureMaterializedTask, instead of reusing the earlier result. A preliminary
        // denial is returned unchanged.
        var preliminary = EvaluateExactAdmission(request.Job, context);
        return _repository.QueueSignedJob(
            request,
            preliminary.Allowed
                ? () => EvaluateExactAdmission(request.Job, context)
                : () => preliminary);
    }

    private SignedJobAdmissionV1 EvaluateExactAdmission(
        SignedJobV1 job,
        SignedTaskAuthorizationGateContextV1 context)
    {
        // Checks run in a fixed order and stop at the first mismatch, so the reported code
        // reflects the earliest failure. All comparisons are ordinal, so a difference only in
        // letter case still counts as a mismatch.
        if (!string.Equals(
            job.Target.DeviceId,
            context.DeviceId,
            StringComparison.Ordinal))
        {
            return Denied(
                "JOB_DEVICE_MISMATCH",
                "SignedJob targets a different device identity.");
        }

        var authorization = _repository.GetSignedTaskAuthorization(
            job.AuthorizationRef.AuthorizationId);
        if (authorization is null)
        {
            return Denied(
                "TASK_AUTHORIZATION_REQUIRED",
                "SignedJob references an unavailable TaskAuthorization.");
        }

        // Both the device ID and the device key ID recorded on the authorization must equal those
        // in the caller's context.
        if (!string.Equals(
                authorization.DeviceId,
                context.DeviceId,
                StringComparison.Ordinal) ||
            !string.Equals(
                authorization.DeviceKeyId,
                context.DeviceKeyId,
                StringComparison.Ordinal))
        {
            return Denied(
                "JOB_DEVICE_MISMATCH",
                "SignedJob authorization belongs to another device identity.");
        }

        // All three task fields must match exactly; a differing hash alone is enough to deny the
        // job.
        if (!string.Equals(
                authorization.TaskDefinitionId,
                job.TaskRef.TaskDefinitionId,
                StringComparison.Ordinal) ||
            !string.Equals(
                authorization.TaskDefinitionHash,
                job.TaskRef.TaskDefinitionHash,
                StringComparison.Ordinal) ||
            !string.Equals(
                authorization.TaskVersion,
                job.TaskRef.TaskVersion,
                StringComparison.Ordinal))
        {
            return Denied(
                "JOB_TASK_VERSION_MISMATCH",
                "SignedJob task reference does not match the local authorization.");
        }

        if (!string.Equals(
                authorization.BindingProfileId,
                job.AuthorizationRef.BindingProfileId,
                StringComparison.Ordinal) ||
            !string.Equals(
                authorization.BindingProfileHash,
                job.AuthorizationRef.BindingProfileHash,
                StringComparison.Ordinal))
        {
            return Denied(
                "JOB_BINDING_VERSION_MISMATCH",
                "SignedJob binding reference does not match the local authorization.");
        }

        // The context is copied with the Remote scope set explicitly. A failing gate's stable code
        // and reason are passed through unchanged.
        var gate = _authorization.EvaluateAuthorization(
            authorization.AuthorizationId,
            SignedTaskAuthorizationGateStage.Enqueue,
            context with { RequestedScope = SignedTaskExecutionScope.Remote });
        if (!gate.Allowed)
        {
            return Denied(gate.StableCode, gate.Reason);
        }

        Guid localTaskId;
        try
        {
            // This is reached only after every check has passed. A SignedProtocolException becomes
            // a denial carrying its code and message, while other exceptions propagate.
            localTaskId = _authorization.EnsureMaterializedTask(authorization);
        }
        catch (SignedProtocolException exception)
        {
            return Denied(exception.Code, exception.Message);
        }

        return new SignedJobAdmissionV1
        {
            Allowed = true,
            Authorization = authorization,
            LocalTaskId = localTaskId,
            StableCode = "SIGNED_JOB_QUEUED",
            Message = "SignedJob exact references and live local gates passed."
        };
    }

    /// <summary>
    /// Denial records leave Authorization and LocalTaskId unset.
    /// </summary>
    private static SignedJobAdmissionV1 Denied(string code, string message) =>
        new()
        {
            Allowed = false,
            StableCode = code,
            Message = message
        };
}
