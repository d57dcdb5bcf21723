/*
 * Decides in two stages whether a candidate cross-engine route may run in shadow and then be
 * actively selected. Evaluate first checks shared gates on the intent, route, engine policy,
 * certificate, admission, recommendation and risk level. Only when all of them pass, and the
 * shadow flag and route mode allow it, does it go on to the controlled-mode gates. Each failed
 * gate adds an ordinal reason code, and Denied or the final constructor turns the outcome into a
 * result carrying shadow and selection flags, a status code and those reasons.
 */
namespace ElnoRa.Core;

/// <summary>
/// Applies the final Drareria default-deny controls for cross-engine selection.
/// A true result is permission to enter a controlled next phase, never permission
/// to fall back or execute an R2/R3/R4 task.
/// </summary>
public static class DrareriaCrossEngineSelectionPolicy
{
    /// <summary>
    /// Evaluates whether cross-engine selection may be shadowed or actively selected.
    /// The evaluation is deterministic and side-effect-free.
    /// </summary>
    public static DrareriaCrossEngineSelectionResult Evaluate(DrareriaCrossEngineSelectionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var reasons = new List<string>();
        bool intentVerified = DrareriaExecutionContractBuilder.Verify(request.Intent);
        // Only the first admission whose route id matches the candidate is used; with no match
        // hardAdmission is null, and the hard-admission gate below treats that as rejected.
        var hardAdmission = request.Decision.Admissions
            .FirstOrDefault(item => item.RouteId == request.Candidate.RouteId);

        AddIf(!intentVerified, "gate.intent-invalid");
        AddIf(!request.Candidate.IsCrossEngineRoute, "gate.route-not-cross-engine");
        AddIf(request.Intent.EnginePolicy.Mode == DrareriaEnginePolicyMode.Required,
            "gate.required-engine-policy");
        AddIf(!request.Intent.EnginePolicy.Allows(request.Candidate.Engine),
            "gate.engine-policy-rejected");
        AddIf(!request.Candidate.EquivalenceCertificateValid,
            "gate.equivalence-certificate-invalid");
        AddIf(hardAdmission?.Admitted != true, "gate.hard-admission-rejected");
        AddIf(request.Decision.RecommendedRouteId != request.Candidate.RouteId,
            "gate.route-not-recommended");
        // Risk levels are compared as integers, so R3 and any higher value are refused here
        // whatever the other flags say.
        AddIf(request.Candidate.RiskLevel >= (int)DrareriaRiskLevel.R3,
            "gate.r3-r4-forbidden");
        // An R2 candidate needs both the R2 flag and a verified recovery-point receipt; lower risk
        // levels skip this gate.
        AddIf(request.Candidate.RiskLevel == (int)DrareriaRiskLevel.R2
            && (!request.R2Enabled || !request.RecoveryPointReceiptVerified),
            "gate.r2-recovery-point-required");

        // Taken before the flag and mode reasons are added, so it reflects only the shared gates
        // above.
        bool sharedControls = reasons.Count == 0;
        bool shadowRequested = request.ShadowEnabled
            && request.RouteMode >= DrareriaControlMode.Shadow
            && sharedControls;

        if (!request.ShadowEnabled)
        {
            reasons.Add("flag.cross-engine-shadow-disabled");
        }

        if (request.RouteMode < DrareriaControlMode.Shadow)
        {
            reasons.Add("gate.route-mode-below-shadow");
        }

        if (!shadowRequested)
        {
            // A shared-gate failure, a disabled shadow flag or a mode below Shadow each deny
            // without shadow permission.
            return Denied(shadowPermitted: false, reasons);
        }

        AddIf(request.RouteMode != DrareriaControlMode.Controlled,
            "gate.controlled-mode-required");
        AddIf(!request.ControlledEnabled, "flag.cross-engine-controlled-disabled");
        AddIf(request.CrossEngineKillSwitchEngaged,
            "gate.cross-engine-kill-switch-engaged");
        AddIf(request.GlobalKillSwitchEngaged, "gate.global-kill-switch-engaged");
        AddIf(!request.PolicyScopeAuthorized, "gate.policy-scope-not-authorized");
        AddIf(!request.LicenseAuthorized, "gate.license-not-authorized");
        AddIf(!request.LiveEvidenceReverified, "gate.live-evidence-not-reverified");
        // A minimum below one always fails, so a zero threshold never passes; a minimum of 3 with
        // 2 successes fails as well.
        AddIf(request.MinimumShadowObservations < 1
            || request.SuccessfulShadowObservations < request.MinimumShadowObservations,
            "gate.shadow-observation-threshold-not-met");

        if (reasons.Count > 0)
        {
            // Shadow remains permitted here; only active selection is refused.
            return Denied(shadowPermitted: true, reasons);
        }

        return new DrareriaCrossEngineSelectionResult(
            true,
            true,
            "DRARERIA_CROSS_ENGINE_CONTROLLED_PERMITTED",
            ["gate.all-cross-engine-controls-passed"]);

        void AddIf(bool condition, string reason)
        {
            // The ordinal Contains check keeps each reason once, in the order first raised.
            if (condition && !reasons.Contains(reason, StringComparer.Ordinal))
            {
                reasons.Add(reason);
            }
        }
    }

    private static DrareriaCrossEngineSelectionResult Denied(
        bool shadowPermitted,
        IEnumerable<string> reasons)
    {
        // Distinct also covers reasons added directly rather than through AddIf, and the status
        // code follows shadowPermitted.
        return new DrareriaCrossEngineSelectionResult(
            shadowPermitted,
            false,
            shadowPermitted ? "DRARERIA_CROSS_ENGINE_SHADOW_PERMITTED" : "DRARERIA_CROSS_ENGINE_NOT_ALLOWED",
            reasons.Distinct(StringComparer.Ordinal).ToArray());
    }
}
