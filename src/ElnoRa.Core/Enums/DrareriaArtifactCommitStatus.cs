/*
 * Lists four commit outcomes with explicit values; Committed is zero, the default.
 */
namespace ElnoRa.Core;

public enum DrareriaArtifactCommitStatus
{
    Committed = 0,
    Protected = 1,
    Discarded = 2,
    RolledBack = 3
}
