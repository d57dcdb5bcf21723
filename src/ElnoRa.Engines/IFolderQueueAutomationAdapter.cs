using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Engines;

/// <summary>The window operations that the folder selection queue needs from the desktop.</summary>
public interface IFolderQueueAutomationAdapter
{
    /// <summary>
    /// Handle values are compared against the controller's baseline set, so they must stay stable
    /// for a window.
    /// </summary>
    IEnumerable<long> CaptureTopLevelWindowHandles(int processId);

    /// <summary>
    /// Returns null for a window that cannot be inspected; the caller skips it.
    /// </summary>
    FolderQueueWindowEvidence? InspectWindow(long handle, int processId, bool pidBelongsToOffice);

    FolderQueueAutomationActionResult SelectFolder(long handle, int processId, string folderPath, TimeSpan timeout);

    FolderQueueAutomationActionResult SavePluginOutput(long handle, int processId, string outputPath, TimeSpan timeout);

    FolderQueueAutomationActionResult ClickContinue(long handle, int processId, FolderQueueContinueDecision decision, TimeSpan timeout);

    bool IsProcessAlive(ProcessIdentity identity);
}
