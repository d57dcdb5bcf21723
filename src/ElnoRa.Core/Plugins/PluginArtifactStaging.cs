/*
 * Holds a single constant: an environment variable name for the artifact staging directory.
 */
namespace ElnoRa.Core;

public static class PluginArtifactStaging
{
    public const string EnvironmentVariableName = "ELNORA_ARTIFACT_STAGING_DIRECTORY";
}
