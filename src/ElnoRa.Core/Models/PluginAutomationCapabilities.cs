/*
 * Record holding an action's automation flag, which is false unless set.
 */
namespace ElnoRa.Core;

public sealed record PluginAutomationCapabilities
{
    public bool FolderSelectionQueue { get; init; }
}
