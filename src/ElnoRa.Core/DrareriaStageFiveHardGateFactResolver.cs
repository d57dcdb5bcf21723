/*
 * Resolves a candidate route for moving a provisional run from a source registration to a target
 * registration, turning identity, hash, environment, schema, protocol, certification and
 * equivalence checks into boolean gates on a DrareriaCandidateRoute. Resolve first works out two
 * identity flags: the source against the actual bound run, and the target against the intent. Most
 * later gates require these flags, so one identity mismatch clears schema, protocol, registration,
 * environment and equivalence gates together. Runtime facts supply observed hashes, the target
 * fingerprint and cost and availability values, and several of these are copied onto the candidate
 * unchanged.
 */
namespace ElnoRa.Core;

/// <summary>
/// Pairs the candidate with the raw equivalence result, which stays null for same-engine routes or
/// when the certificate or its key is absent.
/// </summary>
public sealed record DrareriaStageFiveCandidateResolution
{
    public DrareriaCandidateRoute Candidate { get; init; } = new();
    public DrareriaEquivalenceVerificationResult? EquivalenceVerification { get; init; }
}

public static class DrareriaStageFiveHardGateFactResolver
{
    public static DrareriaStageFiveCandidateResolution Resolve(
        RunIntentSnapshot intent,
        BoundRunSnapshot actualBound,
        DrareriaImplementationRegistration source,
        DrareriaImplementationRegistration target,
        EngineEquivalenceCertificate? certificate,
        DrareriaTrustedEs256PublicKey? certificateTrustedKey,
        DrareriaTrustedEs256PublicKey? builderTrustedKey,
        DrareriaStageFiveRuntimeFacts facts)
    {
        // Only these five arguments are required; a null certificate or key is allowed and just
        // leaves the gates that depend on it false.
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(actualBound);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(facts);
        bool sourceBuilderVerified =
            DrareriaStageFiveContractBuilder.Verify(source);
        bool targetBuilderVerified =
            DrareriaStageFiveContractBuilder.Verify(target);
        bool intentIdentityVerified =
            DrareriaExecutionContractBuilder.Verify(intent);
        // The bound run must verify on its own and also belong to this intent, matching both the
        // run id and the intent's content hash.
        bool actualBoundIdentityVerified =
            DrareriaExecutionContractBuilder.Verify(actualBound) &&
            actualBound.RunId == intent.RunId &&
            actualBound.IntentSnapshotHash == intent.ContentHash;
        // Only the bound run's values are normalized here; the source registration's fields are
        // compared as stored. If any earlier flag is false, this flag is false too.
        bool actualProvisionalMatchesSource =
            sourceBuilderVerified &&
            intentIdentityVerified &&
            actualBoundIdentityVerified &&
            source.CapabilityId == actualBound.CapabilityId &&
            source.ActionId == actualBound.ActionId &&
            source.Engine ==
                DrareriaEngineIds.Normalize(actualBound.Engine) &&
            source.ImplementationId ==
                DrareriaStageFiveContractBuilder.NormalizeIdentifier(
                    actualBound.ImplementationId) &&
            source.ImplementationVersion ==
                DrareriaStageFiveContractBuilder.NormalizeText(
                    actualBound.ImplementationVersion) &&
            source.AssetHash ==
                DrareriaStageFiveContractBuilder.NormalizeHash(
                    actualBound.AssetHash);
        // Unlike the source check, the target is matched to the intent and not to the bound run,
        // and only on capability and action.
        bool targetMatchesIntent =
            intentIdentityVerified &&
            targetBuilderVerified &&
            target.CapabilityId == intent.CapabilityId &&
            target.ActionId == intent.ActionId;
        // Both engine ids are normalized before comparing, so ids that normalize to the same
        // engine count as a same-engine route and need no certificate.
        bool crossEngine =
            DrareriaEngineIds.Normalize(source.Engine) !=
                DrareriaEngineIds.Normalize(target.Engine);
        DrareriaEquivalenceVerificationResult? verification = null;
        // Verification runs only when all three conditions hold. When it is skipped for a
        // cross-engine route, verification stays null and contractsCompatible and
        // EquivalenceCertificateValid both come out false.
        if (crossEngine &&
            certificate is not null &&
            certificateTrustedKey is not null)
        {
            // Stage 4 already binds every scientific input to the
            // certificate and rejects any identity mismatch as a
            // typed verification failure. Stage 5 deliberately does
            // not duplicate that proof algebra; it preserves the exact
            // result for replay alongside Stage 4's own bug signal.
            // The trusted key remains mandatory fail-closed context.
            verification =
                DrareriaEngineEquivalenceVerifier.Verify(
                    certificate,
                    source,
                    target,
                    new DrareriaEquivalenceVerificationContext
                    {
                        EnvironmentId = facts.CurrentEnvironmentId,
                        ScenarioId = facts.ScenarioId,
                        EvaluatedAtUtc = facts.EvaluatedAtUtc
                    },
                    certificateTrustedKey);
        }

        // The normalized asset hash is also passed to the reliability contract check below, so the
        // same observed value feeds both gates.
        string observedAssetHash =
            DrareriaStageFiveContractBuilder.NormalizeHash(
                facts.ObservedAssetHash);
        string observedManifestHash =
            DrareriaStageFiveContractBuilder.NormalizeHash(
                facts.ObservedManifestHash);
        // Both hash gates require a verified target, and the candidate's AssetHashValid needs the
        // asset and manifest hashes to match at once.
        bool assetHashValid =
            targetBuilderVerified &&
            observedAssetHash == target.AssetHash;
        bool manifestHashValid =
            targetBuilderVerified &&
            observedManifestHash == target.ManifestHash;
        // The fingerprint must verify and match the target's engine, implementation id, version
        // and asset hash. Only the fingerprint side is normalized; the engine is compared without
        // normalization.
        bool environmentCompatible =
            facts.TargetEnvironmentFingerprint is
            { } targetFingerprint &&
            DrareriaExecutionContractBuilder.Verify(targetFingerprint) &&
            targetFingerprint.Engine == target.Engine &&
            DrareriaStageFiveContractBuilder.NormalizeIdentifier(
                targetFingerprint.ImplementationId) ==
                    target.ImplementationId &&
            DrareriaStageFiveContractBuilder.NormalizeText(
                targetFingerprint.ImplementationVersion) ==
                    target.ImplementationVersion &&
            DrareriaStageFiveContractBuilder.NormalizeHash(
                targetFingerprint.AssetHash) == target.AssetHash;
        // The current environment id is normalized and then looked up by exact ordinal match, so
        // any difference left after normalization fails the lookup.
        bool environmentAllowed =
            actualProvisionalMatchesSource &&
            targetMatchesIntent &&
            environmentCompatible &&
            target.EnvironmentIds.Contains(
                DrareriaStageFiveContractBuilder.NormalizeText(
                    facts.CurrentEnvironmentId),
                StringComparer.Ordinal);
        // For a same-engine route the verification is not needed, but all four schema digests must
        // still be equal.
        bool contractsCompatible =
            actualProvisionalMatchesSource &&
            targetMatchesIntent &&
            (!crossEngine || verification?.Succeeded == true) &&
            source.InputSchemaDigest == target.InputSchemaDigest &&
            source.OutputSchemaDigest == target.OutputSchemaDigest &&
            source.ErrorSchemaDigest == target.ErrorSchemaDigest &&
            source.SideEffectSchemaDigest ==
                target.SideEffectSchemaDigest;
        // Protocol versions are compared for exact equality; a newer target version with the same
        // protocol does not pass.
        bool protocolCompatible =
            actualProvisionalMatchesSource &&
            targetMatchesIntent &&
            source.ProtocolVersion == target.ProtocolVersion;
        // This gate depends on the target matching the intent but not on the source matching the
        // bound run. The contract's own capability and action must also match the intent.
        bool reliabilityContractValid =
            targetMatchesIntent &&
            DrareriaReliabilityContractValidator.AllowsBoundedInputIsolation(
                target.ReliabilityContract,
                target.Engine,
                observedAssetHash) &&
            target.ReliabilityContract.CapabilityId ==
                intent.CapabilityId &&
            target.ReliabilityContract.ActionId == intent.ActionId;
        // Registration, hash evidence and a syntactically valid
        // signature are never authority. The target's signing key
        // must come from an application-owned trust anchor. A high
        // caller-selected trust tier cannot authorize relevance.
        bool reliabilityCertificationVerified =
            targetBuilderVerified &&
            (target.TrustTier ==
                    DrareriaImplementationTrustTier.AdapterCertified ||
             target.TrustTier ==
                    DrareriaImplementationTrustTier.Verified) &&
            builderTrustedKey is not null &&
            DrareriaReliabilityContractCertificationVerifier.Verify(
                target.ReliabilityContract,
                target,
                facts.CurrentEnvironmentId,
                facts.EvaluatedAtUtc,
                builderTrustedKey).Succeeded;
        // The candidate's risk level is a floor taken from the intent's
        // risk level and the target's declared side-effect level.
        int candidateRiskLevel =
            Math.Max(
                intent.RiskLevel,
                target.ReliabilityContract.SideEffectLevel);
        // The digest covers only these five target fields, so two registrations that agree on all
        // of them get the same route id.
        string candidateDigest =
            DrareriaCanonicalDigest.Sha256(new
            {
                target.RegistrationId,
                target.ContentHash,
                target.Engine,
                target.ImplementationId,
                target.ImplementationVersion
            });

        // The route id takes the 16 characters at indices 7 to 22 of the digest, so a digest
        // shorter than 23 characters would throw. Registered also needs target.Enabled, while
        // Authorized reads the target's status alone, without identity gates. FailureImpact is
        // risk plus one with a floor of 1: risk 2 gives 3, and risk 0 or any negative risk gives
        // 1. For example, intent risk 1 and side-effect level 3 give a candidate risk of 3 and an
        // impact of 4.
        return new DrareriaStageFiveCandidateResolution
        {
            Candidate = new DrareriaCandidateRoute
            {
                RouteId = $"route-{candidateDigest[7..23]}",
                CapabilityId = target.CapabilityId,
                ActionId = target.ActionId,
                Engine = target.Engine,
                ImplementationId = target.ImplementationId,
                ImplementationVersion = target.ImplementationVersion,
                AssetHash = target.AssetHash,
                ProtocolCompatible = protocolCompatible,
                SchemaCompatible = contractsCompatible,
                Registered =
                    actualProvisionalMatchesSource &&
                    targetMatchesIntent &&
                    target.Enabled,
                AssetHashValid = assetHashValid && manifestHashValid,
                SignatureValid = reliabilityCertificationVerified,
                Authorized =
                    target.AuthorizationStatus ==
                        DrareriaImplementationAuthorizationStatus
                            .Authorized,
                EnvironmentCompatible = environmentAllowed,
                IsCrossEngineRoute = crossEngine,
                EquivalenceCertificateValid =
                    crossEngine &&
                    actualProvisionalMatchesSource &&
                    targetMatchesIntent &&
                    verification?.Succeeded == true,
                PathsWithinBoundary = facts.PathsWithinBoundary,
                ResourcesAvailable = facts.ResourcesAvailable,
                RiskLevel = candidateRiskLevel,
                RecoveryPointAvailable = facts.RecoveryPointAvailable,
                CompensationAvailable = facts.CompensationAvailable,
                RequestsAutomaticRetry =
                    facts.RequestsAutomaticRetry,
                RetrySafe = target.ReliabilityContract.RetrySafe,
                UpstreamArtifactsCommitted =
                    facts.UpstreamArtifactsCommitted,
                ReliabilityContractRequired = true,
                ReliabilityContractValid = reliabilityContractValid,
                FailureImpact = Math.Max(
                    1,
                    candidateRiskLevel + 1),
                ResourceConflictCost =
                    facts.ResourceConflictCost,
                RecoveryCost = facts.RecoveryCost,
                PreferredDeviationCost =
                    facts.PreferredDeviationCost,
                BaseUncertaintyCost =
                    facts.BaseUncertaintyCost
            },
            EquivalenceVerification = verification
        };
    }
}
