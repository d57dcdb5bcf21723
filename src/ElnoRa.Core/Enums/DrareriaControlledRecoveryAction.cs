/*
 * Seven recovery actions with explicit values; ManualReview is zero and therefore the default.
 */
namespace ElnoRa.Core;

public enum DrareriaControlledRecoveryAction
{
    ManualReview = 0,
    RetrySameRouteDelayed = 1,
    RetryCleanOwnedInstance = 2,
    ResumeTrustedCheckpoint = 3,
    IsolateCurrentInput = 4,
    RebindCertifiedSameEngineVersion = 5,
    StartReplacementAttempt = 6
}
