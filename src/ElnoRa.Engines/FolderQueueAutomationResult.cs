namespace ElnoRa.Engines;

public sealed record FolderQueueAutomationResult(bool Succeeded, string Code, string Message, Core.FolderQueueSnapshot Snapshot);

/// <summary>
/// Window fields default to empty strings when the caller omits them.
/// </summary>
public sealed record FolderQueueAutomationActionResult(bool Succeeded, string Detail, string WindowTitle = "", string WindowClass = "");
