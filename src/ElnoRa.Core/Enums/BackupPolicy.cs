namespace ElnoRa.Core;

/// <summary>How a run treats its input: direct, copied into an isolated workspace and published, or backed up and modified in place.</summary>
public enum BackupPolicy
{
    /// <summary>
    /// None is zero, so an unset policy means no copy and no backup.
    /// </summary>
    None = 0,
    CopyToWorkspace = 1,
    BackupBeforeInPlace = 2
}
