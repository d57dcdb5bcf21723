/*
 * Tests DrareriaRouteDecisionAlgorithm on a sealed intent, a bound snapshot and a reliability
 * model with three candidate routes. Admission removes any route that fails a check, and only
 * admitted routes are scored, with the recommendation going to the one named in the test as having
 * the lowest expected loss. Verify rejects a decision that was changed after it was made.
 */
using ElnoRa.Core;

namespace ElnoRa.Tests.Core;

public sealed class RouteDecisionTests
{
    private static DrareriaRouteDecisionInput Input()
    {
        // The engine policy is sealed once and shared by the intent and the bound snapshot.
        var policy = LegacyEnginePolicyMapper.Seal(new ExecutionEnginePolicy
        {
            Mode = DrareriaEnginePolicyMode.Required,
            RequiredEngine = "excel_vba",
            AllowedEngines = ["excel_vba"],
            PreferredEngine = "excel_vba",
            Source = "ofl"
        });
        var intent = DrareriaExecutionContractBuilder.Seal(new RunIntentSnapshot
        {
            RunId = Guid.Parse("11111111-2222-4333-8444-555555555555"),
            CapabilityId = "office:macro",
            ActionId = "macro:report",
            EnginePolicy = policy
        });
        // The bound snapshot refers to the intent by its content hash and repeats its capability
        // and action.
        var bound = DrareriaExecutionContractBuilder.Seal(new BoundRunSnapshot
        {
            RunId = intent.RunId,
            AttemptId = Guid.Parse("66666666-7777-4888-8999-000000000000"),
            IntentSnapshotHash = intent.ContentHash,
            CapabilityId = intent.CapabilityId,
            ActionId = intent.ActionId,
            EnginePolicy = policy,
            Engine = "excel_vba"
        });
        // 60 successes against 1 failure, versus 5 against 5: the proven route is expected to have
        // the higher conservative success probability.
        var model = DrareriaRouteDecisionAlgorithm.Seal(new DrareriaModelSnapshot
        {
            Routes =
            [
                new DrareriaRouteReliability { RouteId = "route-proven", EffectiveSuccesses = 60, EffectiveFailures = 1 },
                new DrareriaRouteReliability { RouteId = "route-flaky", EffectiveSuccesses = 5, EffectiveFailures = 5 }
            ]
        });
        return new DrareriaRouteDecisionInput
        {
            Intent = intent,
            Bound = bound,
            Model = model,
            Candidates = [Route("route-flaky"), Route("route-proven"), Route("route-unauthorized") with { Authorized = false }],
            ActualRouteId = "route-flaky",
            RecordedAtUtc = DateTimeOffset.Parse("2026-03-01T08:00:00Z")
        };
    }

    /// <summary>
    /// Every admission flag is true and the identity matches the intent, so a test clears one field
    /// to cause one refusal.
    /// </summary>
    private static DrareriaCandidateRoute Route(string id) => new()
    {
        RouteId = id, CapabilityId = "office:macro", ActionId = "macro:report", Engine = "excel_vba",
        ProtocolCompatible = true, SchemaCompatible = true, Registered = true, AssetHashValid = true,
        SignatureValid = true, Authorized = true, EnvironmentCompatible = true, PathsWithinBoundary = true,
        ResourcesAvailable = true, UpstreamArtifactsCommitted = true, ReliabilityContractValid = true
    };

    [Fact]
    public void The_admitted_route_with_the_lowest_expected_loss_is_recommended()
    {
        var decision = DrareriaRouteDecisionAlgorithm.Decide(Input());

        Assert.Equal("route-proven", decision.RecommendedRouteId);
        Assert.Contains("authorization-invalid", decision.Admissions.Single(item => item.RouteId == "route-unauthorized").ReasonCodes);
        // Refused routes get no score at all.
        Assert.DoesNotContain(decision.Scores, score => score.RouteId == "route-unauthorized");
        var proven = decision.Scores.Single(score => score.RouteId == "route-proven");
        Assert.True(proven.ConservativeSuccessProbability > decision.Scores.Single(score => score.RouteId == "route-flaky").ConservativeSuccessProbability);
        Assert.True(DrareriaRouteDecisionAlgorithm.Verify(decision));
        // Swapping the recommended route breaks verification, so the seal covers that choice.
        Assert.False(DrareriaRouteDecisionAlgorithm.Verify(decision with { RecommendedRouteId = "route-flaky" }));
    }

    [Fact]
    public void Scoring_requires_shadow_mode_and_a_route_matching_the_intent()
    {
        // Observe mode is rejected with ArgumentException before any scoring.
        Assert.Throws<ArgumentException>(() => DrareriaRouteDecisionAlgorithm.Decide(Input() with { Mode = DrareriaControlMode.Observe }));
        var input = Input();
        var admission = DrareriaRouteDecisionAlgorithm.Admit(input.Intent, Route("route-other") with { Engine = "exe", ActionId = "macro:other" });
        Assert.False(admission.Admitted);
        // Both mismatches are reported, the action mismatch before the engine rejection.
        Assert.Equal(["action-mismatch", "engine-policy-rejected"], admission.ReasonCodes);
    }
}
