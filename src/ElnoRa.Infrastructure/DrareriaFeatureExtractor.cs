namespace ElnoRa.Infrastructure;

/// <summary>Version of the feature set a bound DRARERIA run snapshot is scored on (its rule version).</summary>
public static class DrareriaFeatureExtractor
{
    /// <summary>
    /// This is copied into BoundRunSnapshot.RuleVersion, so changing it changes every new bound
    /// snapshot.
    /// </summary>
    public const string FeatureSchemaVersion = "drareria-features/1";
}
