/*
 * Result record of a signed-task authorization gate: applicability, allow flag, stable code,
 * reason and stage.
 */
namespace ElnoRa.Core;

public sealed record SignedTaskAuthorizationGateDecisionV1
{
    public bool AppliesToSignedTask { get; init; }
    public bool Allowed { get; init; }
    public string StableCode { get; init; } = "";
    public string Reason { get; init; } = "";
    public SignedTaskAuthorizationGateStage Stage { get; init; }
}
