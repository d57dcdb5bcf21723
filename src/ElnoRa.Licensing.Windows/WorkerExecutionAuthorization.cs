namespace ElnoRa.Licensing.Windows;

/// <summary>
/// The TaskWorker's check before any engine runs: the license and assertion verify against the pinned server keys
/// and are bound to the device key that signed the ticket; the license allows the required feature; the ticket is
/// bound to this run, attempt, context and process, is fresh, and is claimed once.
/// </summary>
public static class WorkerExecutionAuthorization
{
    public static void VerifyAndClaim(
        WorkerExecutionAuthorizationRequest request,
        Es256KeySet serverKeys,
        string expectedIssuer,
        string expectedAudience,
        IExecutionTicketReplayStore replayStore)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(serverKeys);
        ArgumentNullException.ThrowIfNull(replayStore);
        if (string.IsNullOrWhiteSpace(request.ExecutionTicketJws) || string.IsNullOrWhiteSpace(request.RequiredFeature))
            throw Denied(LicenseDenialReason.TicketInvalid, "The execution ticket or its feature is missing.");

        var now = DateTimeOffset.UtcNow;
        string deviceThumbprint;
        ServerLicenseClaims license;
        DateTimeOffset serverTime;
        try
        {
            deviceThumbprint = Es256JwkThumbprints.Compute(request.DevicePublicJwk);
            license = StrictJws.Verify<ServerLicenseClaims>(request.LicenseJws, "OFD-LICENSE+jws", serverKeys);
            serverTime = DateTimeOffset.FromUnixTimeSeconds(
                StrictJws.Verify<ValidationAssertionClaims>(request.ValidationAssertionJws, "OFD-VALIDATION+jws", serverKeys).ServerTime);
        }
        catch (Exception ex) when (ex is LicenseTokenException or ArgumentOutOfRangeException)
        {
            throw Denied(LicenseDenialReason.TamperDetected, "The license or validation assertion does not verify.");
        }

        // The worker has no trusted-time state of its own: the signed server time of the assertion is its floor.
        var trustedTime = TrustedTime.Evaluate(
            new TrustedTimeState { MaximumTrustedUtc = serverTime, LastServerUtc = serverTime, LastSuccessfulValidationUtc = serverTime, StateSequence = 0 },
            new TrustedTimeObservation { SystemUtc = now, SessionMonotonicElapsed = TimeSpan.Zero });
        var decision = LicensePolicy.EnforceTask(
            LicensePolicy.Evaluate(request.LicenseJws, request.ValidationAssertionJws, serverKeys, expectedIssuer, expectedAudience, deviceThumbprint, trustedTime),
            [request.RequiredFeature],
            0);
        if (!decision.CanExecuteRequestedTask)
            throw Denied(decision.Reason, $"Execution is not licensed: {decision.Status}/{decision.Reason}.");

        var reason = ExecutionTickets.ValidateAndClaim(
            request.ExecutionTicketJws,
            request.DevicePublicJwk,
            new ExecutionTicketExpectation
            {
                LicenseId = license.LicenseId,
                DeviceId = license.DeviceId,
                TaskRunId = request.TaskRunId,
                AttemptId = request.AttemptId,
                Engine = request.Engine,
                ContextSha256 = request.ContextSha256,
                WorkerPid = request.WorkerPid,
                WorkerStartTicks = request.WorkerStartTicks,
                ProtocolVersion = request.ProtocolVersion,
                GrantedFeatures = decision.Features,
                RequiredFeatures = new HashSet<string>([request.RequiredFeature], StringComparer.OrdinalIgnoreCase)
            },
            trustedTime.EffectiveNowUtc,
            replayStore);
        if (reason != LicenseDenialReason.None)
            throw Denied(reason, $"The execution ticket was refused: {reason}.");
    }

    private static LicenseExecutionDeniedException Denied(LicenseDenialReason reason, string message) => new(reason, message);
}
