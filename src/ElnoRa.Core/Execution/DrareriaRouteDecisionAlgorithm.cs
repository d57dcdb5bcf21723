/*
 * Turns candidate routes and a sealed reliability model into a content-addressed route
 * recommendation, and replays records to check them. Seal canonicalizes and hashes a model. Decide
 * validates and normalizes candidates, runs every candidate through Admit's gate checks, and
 * scores only the admitted ones by expected loss using Beta lower bounds from
 * DrareriaReliabilityMath. It then recommends the lowest loss. Verify rebuilds an intent from the
 * bound snapshot and reruns Decide, so any change to Decide, Admit or Score changes what Verify
 * accepts. The historical methods recompute schema 1 digests over a fixed field set that leaves
 * out candidates.
 */
namespace ElnoRa.Core;

/// <summary>Deterministic, fail-closed routing algorithm for read-only Drareria shadow mode.</summary>
public static class DrareriaRouteDecisionAlgorithm
{
    /// <summary>
    /// Verify returns false for records carrying any other value, while VerifyHistoricalIdentity
    /// accepts only schema 1.
    /// </summary>
    public const int SchemaVersion = 2;

    public static DrareriaModelSnapshot Seal(DrareriaModelSnapshot draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Blanking ModelId and ContentHash makes the digest independent of any earlier seal, and
        // the ordinal sort makes route order irrelevant. Resealing an already sealed model
        // therefore reproduces its ContentHash, which Verify relies on.
        var canonical = draft with
        {
            ModelId = "",
            ContentHash = "",
            Routes = draft.Routes.OrderBy(item => item.RouteId, StringComparer.Ordinal).ToArray()
        };
        ValidateModel(canonical);
        var hash = DrareriaCanonicalDigest.Sha256(canonical);
        // ModelId takes the 16 characters at indices 7 to 22 of the digest string, and ContentHash
        // keeps the whole string.
        return canonical with { ModelId = $"model-{hash[7..23]}", ContentHash = hash };
    }

    public static DrareriaDecisionRecord Decide(DrareriaRouteDecisionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateInput(input);
        // Candidates are trimmed and engine-normalized, then sorted ordinally, so admissions and
        // scores do not depend on input order.
        var candidates = input.Candidates.Select(Normalize).OrderBy(item => item.RouteId, StringComparer.Ordinal).ToArray();
        var admissions = candidates.Select(route => Admit(input.Intent, route)).ToArray();
        // ValidateModel has already rejected duplicate route ids, so ToDictionary cannot collide.
        // A candidate without a model entry yields null here and gets default reliability in
        // Score.
        var modelByRoute = input.Model.Routes.ToDictionary(item => item.RouteId, StringComparer.Ordinal);
        // Zip pairs each candidate with its own admission because both arrays share the sorted
        // order. Ties on ExpectedLoss fall back to the ordinal RouteId, which keeps the choice
        // deterministic.
        var scores = candidates.Zip(admissions)
            .Where(pair => pair.Second.Admitted)
            .Select(pair => Score(input.Intent.EnginePolicy, pair.First, modelByRoute.GetValueOrDefault(pair.First.RouteId), input.Model.ScoringPolicy))
            .OrderBy(item => item.ExpectedLoss)
            .ThenBy(item => item.RouteId, StringComparer.Ordinal)
            .ToArray();
        // Nothing admitted gives an empty string, and RecommendationAvailable is derived from that
        // length.
        var recommended = scores.FirstOrDefault()?.RouteId ?? "";
        var reasons = new List<string>();
        if (!input.Intent.EnginePolicy.IsResolved) reasons.Add("engine-policy-unresolved");
        reasons.Add(scores.Length == 0 ? "no-compatible-route" : $"route-recommended:{recommended}");
        // Under a Required policy the winner must run on the required engine, compared after
        // normalization on both sides. The thrown InvalidOperationException is what Verify turns
        // into false.
        if (input.Intent.EnginePolicy.Mode == DrareriaEnginePolicyMode.Required
            && recommended.Length > 0
            && candidates.Single(item => item.RouteId == recommended).Engine != DrareriaEngineIds.Normalize(input.Intent.EnginePolicy.RequiredEngine))
            throw new InvalidOperationException("A required engine policy cannot recommend a cross-engine route.");
        var record = new DrareriaDecisionRecord
        {
            SchemaVersion = SchemaVersion,
            Mode = input.Mode,
            RunId = input.Intent.RunId,
            AttemptId = input.Bound.AttemptId,
            IntentHash = input.Intent.ContentHash,
            BoundHash = input.Bound.ContentHash,
            ModelHash = input.Model.ContentHash,
            ActualRouteId = input.ActualRouteId,
            RecommendedRouteId = recommended,
            RecommendationAvailable = recommended.Length > 0,
            Bound = input.Bound,
            Model = input.Model,
            Candidates = candidates,
            Admissions = admissions,
            Scores = scores,
            ReasonCodes = reasons,
            RecordedAtUtc = input.RecordedAtUtc
        };
        // The id is hashed with DecisionId blank and RecordedAtUtc at default, so records that
        // differ only in recording time share a DecisionId.
        var id = DrareriaCanonicalDigest.Sha256(record with { DecisionId = "", RecordedAtUtc = default });
        return record with { DecisionId = $"decision-{id[7..23]}" };
    }

    public static bool Verify(DrareriaDecisionRecord value)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            // Cheap consistency checks run before the replay: the bound snapshot must verify, the
            // model must reseal to its own hash, the run, attempt and hash links must agree, and
            // there must be at least one candidate.
            if (!DrareriaExecutionContractBuilder.Verify(value.Bound)
                || Seal(value.Model with { ModelId = "", ContentHash = "" }).ContentHash != value.Model.ContentHash
                || value.SchemaVersion != SchemaVersion
                || value.RunId != value.Bound.RunId
                || value.AttemptId != value.Bound.AttemptId
                || value.IntentHash != value.Bound.IntentSnapshotHash
                || value.BoundHash != value.Bound.ContentHash
                || value.ModelHash != value.Model.ContentHash
                || value.Candidates.Count == 0) return false;
            // Sets only the intent fields that Decide and Admit read, all taken from the bound
            // snapshot, so the replay cannot see the original intent.
            var intent = new RunIntentSnapshot
            {
                RunId = value.RunId,
                ContentHash = value.IntentHash,
                CapabilityId = value.Bound.CapabilityId,
                ActionId = value.Bound.ActionId,
                EnginePolicy = value.Bound.EnginePolicy
            };
            // The replay reuses the recorded RecordedAtUtc and candidates. The candidates are
            // normalized again inside Decide.
            var replay = Decide(new DrareriaRouteDecisionInput
            {
                Mode = value.Mode,
                Intent = intent,
                Bound = value.Bound,
                Model = value.Model,
                Candidates = value.Candidates,
                ActualRouteId = value.ActualRouteId,
                RecordedAtUtc = value.RecordedAtUtc
            });
            // Lists are compared through their canonical serialized forms rather than by reference
            // equality.
            return value.DecisionId == replay.DecisionId
                && value.RecommendedRouteId == replay.RecommendedRouteId
                && value.RecommendationAvailable == replay.RecommendationAvailable
                && DrareriaCanonicalDigest.Canonicalize(value.Candidates) == DrareriaCanonicalDigest.Canonicalize(replay.Candidates)
                && DrareriaCanonicalDigest.Canonicalize(value.Admissions) == DrareriaCanonicalDigest.Canonicalize(replay.Admissions)
                && DrareriaCanonicalDigest.Canonicalize(value.Scores) == DrareriaCanonicalDigest.Canonicalize(replay.Scores)
                && DrareriaCanonicalDigest.Canonicalize(value.ReasonCodes) == DrareriaCanonicalDigest.Canonicalize(replay.ReasonCodes);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // Validation and required-engine failures during the replay mean the record does not
            // verify; other exception types propagate.
            return false;
        }
    }

    /// <summary>Verifies the immutable lineage of decisions created before the on-wire schema added unused routes.</summary>
    public static bool VerifyHistoricalIdentity(DrareriaDecisionRecord value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Only schema 1 records with non-empty run and attempt ids and a DecisionId are
        // considered.
        if (value.SchemaVersion != 1
            || value.RunId == Guid.Empty
            || value.AttemptId == Guid.Empty
            || string.IsNullOrWhiteSpace(value.DecisionId)) return false;
        // Mirrors Decide's id rule with DecisionId blank and RecordedAtUtc at default, but over a
        // fixed member list without Candidates, Bound or Model. Changing this member list changes
        // the digest, so stored ids would stop matching.
        var hash = DrareriaCanonicalDigest.Sha256(new
        {
            DecisionId = "",
            value.SchemaVersion,
            value.Mode,
            value.RunId,
            value.AttemptId,
            value.IntentHash,
            value.BoundHash,
            value.ModelHash,
            value.ActualRouteId,
            value.RecommendedRouteId,
            value.RecommendationAvailable,
            value.Admissions,
            value.Scores,
            value.ReasonCodes,
            RecordedAtUtc = default(DateTimeOffset)
        });
        return value.DecisionId == $"decision-{hash[7..23]}";
    }

    /// <summary>Returns the historical V1 content hash without inventing unused routes as new lineage semantics.</summary>
    public static string HistoricalContentHash(DrareriaDecisionRecord value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Unlike the identity check, this keeps the real DecisionId and RecordedAtUtc, hashing the
        // stored record over the schema 1 field set. It also performs no schema version check.
        return DrareriaCanonicalDigest.Sha256(new
        {
            DecisionId = value.DecisionId,
            value.SchemaVersion,
            value.Mode,
            value.RunId,
            value.AttemptId,
            value.IntentHash,
            value.BoundHash,
            value.ModelHash,
            value.ActualRouteId,
            value.RecommendedRouteId,
            value.RecommendationAvailable,
            value.Admissions,
            value.Scores,
            value.ReasonCodes,
            value.RecordedAtUtc
        });
    }

    /// <summary>
    /// Normalizes and validates the route, throwing on invalid cost or identity values. It then
    /// evaluates every gate instead of stopping at the first failure, so the result lists all
    /// rejection reasons.
    /// </summary>
    public static DrareriaAdmissionResult Admit(
        RunIntentSnapshot intent,
        DrareriaCandidateRoute route)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(route);
        route = Normalize(route);
        ValidateCandidate(route);
        var reasons = new List<string>();
        void Reject(bool rejected, string reason)
        {
            // Deduplicates codes, so equivalence-certificate-missing appears once even when
            // several of its three checks fire.
            if (rejected && !reasons.Contains(reason, StringComparer.Ordinal)) reasons.Add(reason);
        }
        Reject(!intent.EnginePolicy.IsResolved, "engine-policy-unresolved");
        Reject(!string.Equals(route.CapabilityId, intent.CapabilityId, StringComparison.Ordinal), "capability-mismatch");
        Reject(!string.Equals(route.ActionId, intent.ActionId, StringComparison.Ordinal), "action-mismatch");
        Reject(!intent.EnginePolicy.Allows(route.Engine), "engine-policy-rejected");
        // In Allowed mode only routes off the preferred engine need a valid equivalence
        // certificate, whereas in Auto mode every route needs one.
        Reject(intent.EnginePolicy.Mode == DrareriaEnginePolicyMode.Allowed
            && route.Engine != DrareriaEngineIds.Normalize(intent.EnginePolicy.PreferredEngine)
            && !route.EquivalenceCertificateValid, "equivalence-certificate-missing");
        Reject(intent.EnginePolicy.Mode == DrareriaEnginePolicyMode.Auto && !route.EquivalenceCertificateValid,
            "equivalence-certificate-missing");
        Reject(!route.ProtocolCompatible, "protocol-incompatible");
        Reject(!route.SchemaCompatible, "schema-incompatible");
        Reject(!route.Registered, "implementation-unregistered");
        Reject(!route.AssetHashValid, "asset-hash-invalid");
        Reject(!route.SignatureValid, "signature-invalid");
        Reject(!route.Authorized, "authorization-invalid");
        Reject(!route.EnvironmentCompatible, "environment-incompatible");
        Reject(route.IsCrossEngineRoute && !route.EquivalenceCertificateValid, "equivalence-certificate-missing");
        Reject(!route.PathsWithinBoundary, "path-boundary-violation");
        Reject(!route.ResourcesAvailable, "resource-conflict");
        // Risk levels run from 0 to 4 after validation, and levels 2 and above need either a
        // recovery point or compensation.
        Reject(route.RiskLevel >= 2 && !route.RecoveryPointAvailable && !route.CompensationAvailable, "recovery-boundary-missing");
        Reject(route.RequestsAutomaticRetry && !route.RetrySafe, "retry-not-safe");
        Reject(!route.UpstreamArtifactsCommitted, "upstream-not-committed");
        Reject(route.ReliabilityContractRequired && !route.ReliabilityContractValid, "reliability-contract-invalid");
        // An admitted route carries the single code admitted, and a rejected one carries its
        // collected reasons.
        return new DrareriaAdmissionResult { RouteId = route.RouteId, Admitted = reasons.Count == 0, ReasonCodes = reasons.Count == 0 ? ["admitted"] : reasons };
    }

    /// <summary>
    /// ExpectedLoss is the sum of the failure loss and the five lambda-weighted terms. Every input
    /// is validated as non-negative and the success bound is at most 1, so each term and the total
    /// are at least 0.
    /// </summary>
    public static DrareriaRouteScore Score(
        ExecutionEnginePolicy enginePolicy,
        DrareriaCandidateRoute route,
        DrareriaRouteReliability? reliability,
        DrareriaScoringPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(enginePolicy);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(policy);
        ValidateCandidate(route);
        // A route missing from the model gets a record with only its RouteId, and that record must
        // still pass ValidateReliability.
        reliability ??= new DrareriaRouteReliability { RouteId = route.RouteId };
        ValidateReliability(reliability);
        ValidateScoringPolicy(policy);
        // Uses the posterior Beta(prior successes + successes, prior failures + failures). With
        // priors 1 and 1 and no observations this is uniform, so the bound is 0.05 and the failure
        // loss is 0.95 times FailureImpact.
        var successBound = DrareriaReliabilityMath.BetaLowerBound95(
            reliability.PriorSuccess + reliability.EffectiveSuccesses,
            reliability.PriorFailure + reliability.EffectiveFailures);
        // The cold-start penalty scales with the shortfall. For example, a minimum of 10 and a
        // sample size of 4 give a gap of 6 and add 0.6 times ColdStartPenalty. Math.Max(1, ...)
        // avoids division by zero when the minimum is 0.
        var sampleGap = Math.Max(0, policy.MinimumEffectiveSamples - reliability.EffectiveSampleSize);
        var uncertainty = route.BaseUncertaintyCost + reliability.EnvironmentDistance + reliability.VersionUncertainty
            + policy.ColdStartPenalty * sampleGap / Math.Max(1, policy.MinimumEffectiveSamples);
        // The deviation cost applies only when the policy names a preferred engine and the
        // normalized route engine differs from it.
        var deviation = enginePolicy.PreferredEngine.Length > 0 && DrareriaEngineIds.Normalize(route.Engine) != DrareriaEngineIds.Normalize(enginePolicy.PreferredEngine)
            ? route.PreferredDeviationCost
            : 0;
        var failure = (1 - successBound) * route.FailureImpact;
        var time = policy.LambdaTime * reliability.DurationP95;
        var resource = policy.LambdaResource * route.ResourceConflictCost;
        var uncertaintyTerm = policy.LambdaUncertainty * uncertainty;
        var recovery = policy.LambdaRecovery * route.RecoveryCost;
        var preferred = policy.LambdaPreferredDeviation * deviation;
        return new DrareriaRouteScore
        {
            RouteId = route.RouteId,
            ConservativeSuccessProbability = successBound,
            EffectiveSampleSize = reliability.EffectiveSampleSize,
            DurationP95 = reliability.DurationP95,
            FailureLoss = failure,
            TimeCost = time,
            ResourceCost = resource,
            UncertaintyCost = uncertaintyTerm,
            RecoveryCost = recovery,
            PreferredDeviationCost = preferred,
            ExpectedLoss = failure + time + resource + uncertaintyTerm + recovery + preferred
        };
    }

    /// <summary>
    /// Null identifiers become empty strings, which ValidateCandidate then rejects.
    /// </summary>
    private static DrareriaCandidateRoute Normalize(DrareriaCandidateRoute route)
        => route with
        {
            RouteId = (route.RouteId ?? "").Trim(),
            Engine = DrareriaEngineIds.Normalize(route.Engine),
            CapabilityId = (route.CapabilityId ?? "").Trim(),
            ActionId = (route.ActionId ?? "").Trim()
        };

    private static void ValidateInput(DrareriaRouteDecisionInput input)
    {
        // Relies on the enum ordering, so any mode ordered below Shadow is refused.
        if (input.Mode < DrareriaControlMode.Shadow)
            throw new ArgumentException("Route scoring requires shadow mode or higher.");
        if (input.Intent.RunId == Guid.Empty || input.Bound.RunId != input.Intent.RunId
            || input.Bound.AttemptId == Guid.Empty || input.Bound.IntentSnapshotHash != input.Intent.ContentHash)
            throw new ArgumentException("The bound snapshot does not match the run intent.");
        // Uniqueness is checked on the raw RouteIds before they are trimmed.
        if (input.Candidates.Any(item => string.IsNullOrWhiteSpace(item.RouteId)) || input.Candidates.GroupBy(item => item.RouteId, StringComparer.Ordinal).Any(group => group.Count() > 1))
            throw new ArgumentException("Candidate route identifiers must be unique and non-empty.");
        foreach (var candidate in input.Candidates) ValidateCandidate(candidate);
        ValidateModel(input.Model);
    }

    private static void ValidateCandidate(DrareriaCandidateRoute value)
    {
        var values = new[] { value.FailureImpact, value.ResourceConflictCost, value.RecoveryCost, value.PreferredDeviationCost, value.BaseUncertaintyCost };
        // Version must be at least 1, RiskLevel must lie in 0..4, and every cost must be finite
        // and non-negative, so NaN fails IsFinite.
        if (string.IsNullOrWhiteSpace(value.RouteId) || string.IsNullOrWhiteSpace(value.Engine)
            || value.Version < 1
            || value.RiskLevel is < 0 or > 4
            || values.Any(item => !double.IsFinite(item) || item < 0))
            throw new ArgumentException("Candidate identity, risk, and cost values must be valid and non-negative.");
    }

    private static void ValidateModel(DrareriaModelSnapshot model)
    {
        ValidateScoringPolicy(model.ScoringPolicy);
        // Grouping by the key catches both blank ids and duplicates in a single pass.
        if (model.Routes.GroupBy(item => item.RouteId, StringComparer.Ordinal).Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1))
            throw new ArgumentException("Model route identifiers must be unique and non-empty.");
        foreach (var reliability in model.Routes) ValidateReliability(reliability);
    }

    private static void ValidateReliability(DrareriaRouteReliability value)
    {
        var values = new[] { value.PriorSuccess, value.PriorFailure, value.EffectiveSuccesses, value.EffectiveFailures, value.DurationP95, value.EnvironmentDistance, value.VersionUncertainty };
        // Priors must be strictly positive because BetaInverse throws for non-positive parameters.
        // With counts of at least 0, the summed parameters then stay positive.
        if (value.PriorSuccess <= 0 || value.PriorFailure <= 0 || values.Any(item => !double.IsFinite(item) || item < 0))
            throw new ArgumentException("Reliability values must be finite and non-negative with positive priors.");
    }

    private static void ValidateScoringPolicy(DrareriaScoringPolicy value)
    {
        var values = new[] { value.LambdaTime, value.LambdaResource, value.LambdaUncertainty, value.LambdaRecovery, value.LambdaPreferredDeviation, value.MinimumEffectiveSamples, value.ColdStartPenalty };
        // Non-negative weights keep each weighted loss term from lowering ExpectedLoss.
        if (string.IsNullOrWhiteSpace(value.Version) || values.Any(item => !double.IsFinite(item) || item < 0))
            throw new ArgumentException("Scoring policy values must be finite and non-negative.");
    }
}
