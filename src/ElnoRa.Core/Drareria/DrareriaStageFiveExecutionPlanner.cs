/*
 * Builds and checks a sealed stage-5 execution plan that records whether one cross-engine route
 * may run, and with what evidence. Build validates the request's identity, resolves hard-gate
 * facts into a single candidate, and runs the route decision. It then checks the optional policy
 * scope grant and recovery point and passes all the flags to the cross-engine selection policy. A
 * refused plan keeps the provisional bound as its rollback bound and leaves ExecutableBound unset.
 * A permitted plan also carries a new bound, re-sealed for the target registration and its
 * environment fingerprint. Verify re-derives the same links and recomputes the seal through the
 * shared Seal helper.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace ElnoRa.Core;

public static class DrareriaStageFiveExecutionPlanner
{
    /// <summary>
    /// Every path either throws or returns a plan passed through Seal, so PlanId and ContentHash
    /// are always computed here and never taken from the caller.
    /// </summary>
    public static DrareriaStageFiveExecutionPlan Build(DrareriaStageFiveExecutionPlanRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Rejects a request whose bound is not tied to this intent: both must verify, share a
        // RunId, and the bound's IntentSnapshotHash must equal the intent's ContentHash. A default
        // timestamp or a blank ActualRouteId is also rejected before any evidence is resolved.
        if (
            !DrareriaExecutionContractBuilder.Verify(request.Intent)
            || !DrareriaExecutionContractBuilder.Verify(request.ProvisionalBound)
            || request.ProvisionalBound.RunId != request.Intent.RunId
            || request.ProvisionalBound.IntentSnapshotHash != request.Intent.ContentHash
            || request.RecordedAtUtc == default
            || string.IsNullOrWhiteSpace(request.ActualRouteId)
        )
            throw new ArgumentException(
                "The stage-5 execution planning identity is invalid.",
                nameof(request)
            );
        // Reduces all supplied registrations, certificate, keys and runtime facts to one
        // candidate, which is the only route the decision algorithm sees.
        var resolution = DrareriaStageFiveHardGateFactResolver.Resolve(
            request.Intent,
            request.ProvisionalBound,
            request.SourceRegistration,
            request.TargetRegistration,
            request.EquivalenceCertificate,
            request.CertificateTrustedKey,
            request.BuilderTrustedKey,
            request.RuntimeFacts
        );
        // ActualRouteId is trimmed here, so a value like " route-a " is recorded as "route-a".
        var decision = DrareriaRouteDecisionAlgorithm.Decide(
            new DrareriaRouteDecisionInput
            {
                Mode = request.RouteMode,
                Intent = request.Intent,
                Bound = request.ProvisionalBound,
                Model = request.Model,
                Candidates = [resolution.Candidate],
                ActualRouteId = request.ActualRouteId.Trim(),
                RecordedAtUtc = request.RecordedAtUtc
            }
        );
        // The policy verifier runs only when both the grant and its trusted key are supplied. If
        // either is missing, policyVerification stays null and PolicyScopeAuthorized below becomes
        // false.
        var policyVerification =
            request.PolicyScopeGrant is not null && request.PolicyScopeTrustedKey is not null
                ? DrareriaStageFivePolicyScopeVerifier.Verify(
                    request.PolicyScopeGrant,
                    request.Intent,
                    request.SourceRegistration,
                    request.TargetRegistration,
                    request.RuntimeFacts.CurrentEnvironmentId,
                    resolution.Candidate.RiskLevel,
                    request.RecordedAtUtc,
                    request.PolicyScopeTrustedKey
                )
                : null;
        // The grant is kept for the plan whenever its own seal verifies, separately from the
        // signature and scope checks above. A refused plan can therefore still record a sealed
        // grant's digest.
        var verifiedPolicyScopeGrant =
            request.PolicyScopeGrant is not null
            && DrareriaStageFivePolicyScopeBuilder.VerifySeal(request.PolicyScopeGrant)
                ? request.PolicyScopeGrant
                : null;
        // Same rule for the certificate: an unsealed certificate gives an empty digest on a
        // refused plan and an exception on a permitted one.
        var verifiedCertificate =
            request.EquivalenceCertificate is not null
            && DrareriaStageFiveContractBuilder.VerifySeal(request.EquivalenceCertificate)
                ? request.EquivalenceCertificate
                : null;
        // Because && binds tighter than ||, a candidate with RiskLevel 0 or 1 counts as verified
        // with no proof at all. At RiskLevel 2 or higher, a proof must be present and verify
        // against this run, attempt, bound hash, target registration hash and recovery root.
        var recoveryPointVerified =
            resolution.Candidate.RiskLevel < 2
            || request.RecoveryPointProof is not null
                && DrareriaStageFiveRecoveryPointVerifier.Verify(
                    request.RecoveryPointProof,
                    request.Intent.RunId,
                    request.ProvisionalBound.AttemptId,
                    request.ProvisionalBound.ContentHash,
                    request.TargetRegistration.ContentHash,
                    request.RecoveryPointRoot,
                    request.RecordedAtUtc
                ).Succeeded;
        // Every authorization input is gathered into one request, so the selection policy alone
        // decides ExecutionPermitted and the result code.
        var selection = DrareriaCrossEngineSelectionPolicy.Evaluate(
            new DrareriaCrossEngineSelectionRequest
            {
                RouteMode = request.RouteMode,
                ShadowEnabled = request.ShadowEnabled,
                ControlledEnabled = request.ControlledEnabled,
                CrossEngineKillSwitchEngaged = request.CrossEngineKillSwitchEngaged,
                GlobalKillSwitchEngaged = request.GlobalKillSwitchEngaged,
                R2Enabled = request.R2Enabled,
                MinimumShadowObservations = request.MinimumShadowObservations,
                SuccessfulShadowObservations = request.SuccessfulShadowObservations,
                PolicyScopeAuthorized = policyVerification?.Succeeded == true,
                LicenseAuthorized = request.LicenseAuthorized,
                LiveEvidenceReverified = request.LiveEvidenceReverified,
                RecoveryPointReceiptVerified = recoveryPointVerified,
                Intent = request.Intent,
                Decision = decision,
                Candidate = resolution.Candidate
            }
        );
        // Refused path: the plan records the evidence that was seen, for audit, but has no
        // ExecutableBound.
        if (!selection.ExecutionPermitted)
        {
            // The policy verifier's reason codes are added only when it ran and failed. When it
            // never ran, nothing extra is added, and Seal later dedupes and sorts the merged list.
            return Seal(
                new DrareriaStageFiveExecutionPlan
                {
                    Code = selection.Code,
                    ReasonCodes =
                    [
                        .. selection.ReasonCodes,
                        .. policyVerification?.Succeeded == true
                            ? []
                            : policyVerification?.ReasonCodes ?? [],
                    ],
                    RollbackBoundSnapshotHash = request.ProvisionalBound.ContentHash,
                    RollbackBound = request.ProvisionalBound,
                    SourceRegistrationDigest = request.SourceRegistration.ContentHash,
                    TargetRegistrationDigest = request.TargetRegistration.ContentHash,
                    EquivalenceCertificateDigest = verifiedCertificate?.ContentHash ?? "",
                    PolicyScopeGrantDigest = verifiedPolicyScopeGrant?.ContentHash ?? "",
                    PolicyScopeGrant = verifiedPolicyScopeGrant,
                    RecoveryPointProofDigest =
                        request.RecoveryPointProof is not null
                        && DrareriaStageFiveRecoveryPointBuilder.VerifySeal(request.RecoveryPointProof)
                            ? request.RecoveryPointProof.ContentHash
                            : "",
                    CertificateTrustedKeyDigest = DrareriaTrustedEs256PublicKeyIdentity.Digest(
                        request.CertificateTrustedKey
                    ),
                    BuilderTrustedKeyDigest = DrareriaTrustedEs256PublicKeyIdentity.Digest(
                        request.BuilderTrustedKey
                    ),
                    PolicyScopeTrustedKeyDigest = DrareriaTrustedEs256PublicKeyIdentity.Digest(
                        request.PolicyScopeTrustedKey
                    ),
                    Candidate = resolution.Candidate,
                    Model = request.Model,
                    Decision = decision
                }
            );
        }
        // Once selection has permitted execution, missing evidence is treated as an internal
        // inconsistency and throws instead of producing a refusal. The fingerprint pattern also
        // binds targetFingerprint for use below.
        if (
            request.EquivalenceCertificate is null
            || request.RuntimeFacts.TargetEnvironmentFingerprint is not { } targetFingerprint
            || !resolution.Candidate.IsCrossEngineRoute
        )
            throw new InvalidOperationException(
                "A permitted cross-engine plan is missing its frozen evidence."
            );
        var target = request.TargetRegistration;
        // The `with` expression copies the provisional bound, so the original stays unchanged as
        // the rollback bound. The copy is retargeted at the target engine, implementation, asset
        // and environment, and its SnapshotId and ContentHash are blanked before sealing.
        var executableBound = DrareriaExecutionContractBuilder.Seal(
            request.ProvisionalBound with
            {
                SnapshotId = "",
                ContentHash = "",
                Engine = target.Engine,
                ImplementationId = target.ImplementationId,
                ImplementationVersion = target.ImplementationVersion,
                AssetHash = target.AssetHash,
                SignatureStatus = "es256-verified",
                AuthorizationStatus = "authorized",
                WorkerAdapter = $"elnora-worker:{target.Engine}",
                WorkerAdapterVersion = target.ProtocolVersion,
                OfficeProduct = targetFingerprint.OfficeProduct,
                OfficeVersion = targetFingerprint.OfficeVersion,
                OfficeArchitecture = targetFingerprint.OfficeArchitecture,
                IsolationMode = targetFingerprint.IsolationMode,
                EnvironmentFingerprintId = targetFingerprint.FingerprintId,
                EnvironmentFingerprint = targetFingerprint,
                ReliabilityContractVersion = target.ReliabilityContract.ContractVersion,
                ReliabilityContract = target.ReliabilityContract,
                EquivalenceCertificateVersion =
                    $"{request.EquivalenceCertificate.CertificateId}/" +
                    $"v{request.EquivalenceCertificate.Version}/" +
                    request.EquivalenceCertificate.ContentHash,
                ModelVersion = request.Model.Version,
                DecisionId = decision.DecisionId,
                CreatedAtUtc = request.RecordedAtUtc.ToUniversalTime()
            }
        );
        // Permitted path. Verify requires the grant and all three key digests here to be present,
        // and requires ExecutableBound to be set.
        return Seal(
            new DrareriaStageFiveExecutionPlan
            {
                ExecutionPermitted = true,
                Code = selection.Code,
                ReasonCodes = selection.ReasonCodes,
                RollbackBoundSnapshotHash = request.ProvisionalBound.ContentHash,
                RollbackBound = request.ProvisionalBound,
                SourceRegistrationDigest = request.SourceRegistration.ContentHash,
                TargetRegistrationDigest = request.TargetRegistration.ContentHash,
                EquivalenceCertificateDigest =
                    verifiedCertificate?.ContentHash
                    ?? throw new InvalidOperationException(
                        "A permitted plan requires a sealed equivalence certificate."
                    ),
                PolicyScopeGrantDigest = verifiedPolicyScopeGrant?.ContentHash ?? "",
                PolicyScopeGrant = verifiedPolicyScopeGrant,
                RecoveryPointProofDigest =
                    request.RecoveryPointProof is not null
                    && DrareriaStageFiveRecoveryPointBuilder.VerifySeal(request.RecoveryPointProof)
                        ? request.RecoveryPointProof.ContentHash
                        : "",
                CertificateTrustedKeyDigest = DrareriaTrustedEs256PublicKeyIdentity.Digest(
                    request.CertificateTrustedKey
                ),
                BuilderTrustedKeyDigest = DrareriaTrustedEs256PublicKeyIdentity.Digest(
                    request.BuilderTrustedKey
                ),
                PolicyScopeTrustedKeyDigest = DrareriaTrustedEs256PublicKeyIdentity.Digest(
                    request.PolicyScopeTrustedKey
                ),
                Candidate = resolution.Candidate,
                Model = request.Model,
                Decision = decision,
                ExecutableBound = executableBound
            }
        );
    }

    /// <summary>
    /// Returns false instead of throwing for a structurally invalid plan, but only
    /// ArgumentException and InvalidOperationException are caught; other exceptions and a null plan
    /// still propagate.
    /// </summary>
    public static bool Verify(DrareriaStageFiveExecutionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        try
        {
            // The rollback bound must verify, match its stored hash, and belong to the decision's
            // run and attempt. Optional digests may be empty, but any non-empty digest must be a
            // hash. A grant must match the plan's registrations, capability and action, and its
            // MaximumRiskLevel must be at least the candidate's RiskLevel. The decision must
            // verify, use the same bound and model, and list the candidate's route among its
            // admissions. A permitted plan additionally needs the controlled-permitted code, the
            // candidate as the recommended and admitted route, a grant and all three key digests.
            // The model hash is recomputed from scratch.
            if (
                plan.SchemaVersion != 1
                || string.IsNullOrWhiteSpace(plan.Code)
                || string.IsNullOrWhiteSpace(plan.RollbackBoundSnapshotHash)
                || !DrareriaExecutionContractBuilder.Verify(plan.RollbackBound)
                || plan.RollbackBound.ContentHash != plan.RollbackBoundSnapshotHash
                || plan.RollbackBound.RunId != plan.Decision.RunId
                || plan.RollbackBound.AttemptId != plan.Decision.AttemptId
                || !DrareriaStageFiveContractBuilder.IsHash(plan.SourceRegistrationDigest)
                || !DrareriaStageFiveContractBuilder.IsHash(plan.TargetRegistrationDigest)
                || (
                    plan.ExecutionPermitted
                    && plan.Candidate.IsCrossEngineRoute
                    && !DrareriaStageFiveContractBuilder.IsHash(plan.EquivalenceCertificateDigest)
                )
                || (
                    plan.EquivalenceCertificateDigest.Length > 0
                    && !DrareriaStageFiveContractBuilder.IsHash(plan.EquivalenceCertificateDigest)
                )
                || (
                    plan.PolicyScopeGrant is null
                    && plan.PolicyScopeGrantDigest.Length > 0
                )
                || (
                    plan.PolicyScopeGrant is not null
                    && (
                        !DrareriaStageFivePolicyScopeBuilder.VerifySeal(plan.PolicyScopeGrant)
                        || plan.PolicyScopeGrant.ContentHash != plan.PolicyScopeGrantDigest
                        || plan.PolicyScopeGrant.SourceRegistrationDigest
                            != plan.SourceRegistrationDigest
                        || plan.PolicyScopeGrant.TargetRegistrationDigest
                            != plan.TargetRegistrationDigest
                        || plan.PolicyScopeGrant.CapabilityId != plan.Candidate.CapabilityId
                        || plan.PolicyScopeGrant.ActionId != plan.Candidate.ActionId
                        || plan.PolicyScopeGrant.MaximumRiskLevel
                            < plan.Candidate.RiskLevel
                    )
                )
                || (
                    plan.ExecutionPermitted
                    && plan.PolicyScopeGrant is null
                )
                || (
                    plan.ExecutionPermitted
                    && (
                        !DrareriaStageFiveContractBuilder.IsHash(plan.CertificateTrustedKeyDigest)
                        || !DrareriaStageFiveContractBuilder.IsHash(plan.BuilderTrustedKeyDigest)
                        || !DrareriaStageFiveContractBuilder.IsHash(plan.PolicyScopeTrustedKeyDigest)
                    )
                )
                || (
                    plan.CertificateTrustedKeyDigest.Length > 0
                    && !DrareriaStageFiveContractBuilder.IsHash(plan.CertificateTrustedKeyDigest)
                )
                || (
                    plan.BuilderTrustedKeyDigest.Length > 0
                    && !DrareriaStageFiveContractBuilder.IsHash(plan.BuilderTrustedKeyDigest)
                )
                || (
                    plan.PolicyScopeTrustedKeyDigest.Length > 0
                    && !DrareriaStageFiveContractBuilder.IsHash(plan.PolicyScopeTrustedKeyDigest)
                )
                || (
                    plan.RecoveryPointProofDigest.Length > 0
                    && !DrareriaStageFiveContractBuilder.IsHash(plan.RecoveryPointProofDigest)
                )
                || string.IsNullOrWhiteSpace(plan.Candidate.RouteId)
                || !DrareriaRouteDecisionAlgorithm.Verify(plan.Decision)
                || plan.Decision.Bound.ContentHash != plan.RollbackBound.ContentHash
                || plan.Decision.Model.ContentHash != plan.Model.ContentHash
                || plan.Decision.Admissions.All(
                    item => item.RouteId != plan.Candidate.RouteId
                )
                || (
                    plan.ExecutionPermitted
                    && (
                        plan.Code != "DRARERIA_CROSS_ENGINE_CONTROLLED_PERMITTED"
                        || plan.Decision.RecommendedRouteId != plan.Candidate.RouteId
                        || plan.Decision.Admissions.All(
                            item => item.RouteId != plan.Candidate.RouteId || !item.Admitted
                        )
                    )
                )
                || plan.Model.ContentHash != plan.Decision.ModelHash
                || plan.Model.ContentHash
                    != DrareriaRouteDecisionAlgorithm.Seal(plan.Model with { ModelId = "", ContentHash = "" }).ContentHash
                || plan.ExecutionPermitted != (plan.ExecutableBound is not null)
            )
                return false;
            // The executable bound must verify and carry the decision's ids and the candidate's
            // identity. Its engine must differ from the rollback bound's engine, which is what
            // makes the route cross-engine. Its environment fingerprint must describe the
            // candidate's own implementation.
            if (
                plan.ExecutableBound is { } executableBound
                && (
                    !DrareriaExecutionContractBuilder.Verify(executableBound)
                    || executableBound.DecisionId != plan.Decision.DecisionId
                    || executableBound.RunId != plan.Decision.RunId
                    || executableBound.AttemptId != plan.Decision.AttemptId
                    || executableBound.CapabilityId != plan.Candidate.CapabilityId
                    || executableBound.ActionId != plan.Candidate.ActionId
                    || executableBound.Engine != plan.Candidate.Engine
                    || executableBound.ImplementationId != plan.Candidate.ImplementationId
                    || executableBound.ImplementationVersion != plan.Candidate.ImplementationVersion
                    || executableBound.AssetHash != plan.Candidate.AssetHash
                    || executableBound.Engine == plan.RollbackBound.Engine
                    || executableBound.EquivalenceCertificateVersion.Length == 0
                    || executableBound.EnvironmentFingerprint.Engine != plan.Candidate.Engine
                    || executableBound.EnvironmentFingerprint.ImplementationId
                        != plan.Candidate.ImplementationId
                    || executableBound.EnvironmentFingerprint.ImplementationVersion
                        != plan.Candidate.ImplementationVersion
                    || executableBound.EnvironmentFingerprint.AssetHash != plan.Candidate.AssetHash
                )
            )
                return false;
            // Re-sealing with blanked identity must reproduce both PlanId and ContentHash. The
            // canonical comparison also catches a plan whose stored ReasonCodes are unsorted or
            // duplicated: ["B","A","A"] re-seals to ["A","B"], the forms differ, and Verify
            // returns false.
            var expected = Seal(plan with { PlanId = "", ContentHash = "" });
            return plan.PlanId == expected.PlanId
                && plan.ContentHash == expected.ContentHash
                && DrareriaCanonicalDigest.Canonicalize(plan)
                    == DrareriaCanonicalDigest.Canonicalize(expected);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // Malformed nested data surfaces as one of these exceptions from the inner verifiers
            // or Seal and is reported as an invalid plan.
            return false;
        }
    }

    /// <summary>
    /// Build and Verify both depend on this exact normalization, so any change here invalidates
    /// every stored plan.
    /// </summary>
    private static DrareriaStageFiveExecutionPlan Seal(DrareriaStageFiveExecutionPlan draft)
    {
        var hashInput = draft with { PlanId = "", ContentHash = "" };
        // Duplicates are removed and the codes are sorted ordinally, so the hash does not depend
        // on the order or repetition of reasons.
        hashInput = hashInput with { ReasonCodes = [.. draft.ReasonCodes.Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal)] };
        var hash = DrareriaCanonicalDigest.Sha256(hashInput);
        // The plan is returned from hashInput, so the stored ReasonCodes are the normalized ones.
        // PlanId takes the sixteen hash characters at indexes 7 through 22, and a hash shorter
        // than 23 characters would throw here.
        return hashInput with { PlanId = "execution-plan-" + hash[7..23], ContentHash = hash };
    }
}

/// <summary>
/// Gives each trusted ES256 public key a stable digest that a plan records in place of the key
/// itself.
/// </summary>
public static class DrareriaTrustedEs256PublicKeyIdentity
{
    /// <summary>
    /// A null key yields "", which Verify accepts only on plans that are not permitted. Issuer and
    /// KeyId are normalized as identifiers and X and Y as text before hashing, so the digest
    /// depends on the normalized values rather than the raw strings.
    /// </summary>
    public static string Digest(DrareriaTrustedEs256PublicKey? key) =>
        key is null
            ? ""
            : DrareriaCanonicalDigest.Sha256(
                new
                {
                    Issuer = DrareriaStageFiveContractBuilder.NormalizeIdentifier(key.Issuer),
                    KeyId = DrareriaStageFiveContractBuilder.NormalizeIdentifier(key.KeyId),
                    X = DrareriaStageFiveContractBuilder.NormalizeText(key.X),
                    Y = DrareriaStageFiveContractBuilder.NormalizeText(key.Y)
                }
            );
}

/// <summary>
/// Signed grant naming the capability, action, registrations, environments and risk ceiling under
/// which a cross-engine route may be authorized.
/// </summary>
public sealed record DrareriaStageFivePolicyScopeGrant
{
    public int SchemaVersion { get; init; } = 1;
    public string GrantId { get; init; } = "";
    /// <summary>
    /// Verify requires this to equal the plan's PolicyScopeGrantDigest whenever a grant is
    /// embedded.
    /// </summary>
    public string ContentHash { get; init; } = "";
    public string CapabilityId { get; init; } = "";
    public string ActionId { get; init; } = "";
    /// <summary>
    /// Verify compares this and TargetRegistrationDigest with the plan's registration digests, so a
    /// grant issued for other registrations invalidates the plan.
    /// </summary>
    public string SourceRegistrationDigest { get; init; } = "";
    public string TargetRegistrationDigest { get; init; } = "";
    public IReadOnlyList<string> EnvironmentIds { get; init; } = [];
    /// <summary>
    /// Defaults to 1. Verify rejects a plan whose candidate RiskLevel exceeds this value.
    /// </summary>
    public int MaximumRiskLevel { get; init; } = 1;
    public int SuccessfulShadowObservations { get; init; } = 0;
    public string ShadowEvidenceDigest { get; init; } = "";
    public DateTimeOffset ValidFromUtc { get; init; }
    public DateTimeOffset ValidUntilUtc { get; init; }
    public bool Revoked { get; init; }
    public string Issuer { get; init; } = "";
    public string KeyId { get; init; } = "";
    public string Signature { get; init; } = "";
}
