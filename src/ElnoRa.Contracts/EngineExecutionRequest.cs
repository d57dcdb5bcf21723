using System.Text.Json.Serialization;

namespace ElnoRa.Contracts;

/// <summary>
/// Internal engine execution request that combines signed context with Worker-resolved secrets.
/// </summary>
public sealed record EngineExecutionRequest
{
    /// <summary>Ticket-bound runtime context and file manifest.</summary>
    public RuntimeContext Context { get; init; } = new();

    /// <summary>Office open password. Must never be persisted or logged.</summary>
    [JsonIgnore]
    public string OpenPassword { get; init; } = "";

    /// <summary>VBA project password. Must never be persisted or logged.</summary>
    [JsonIgnore]
    public string MacroPassword { get; init; } = "";

    /// <summary>Optional callback for structured FolderQueue runtime events.</summary>
    [JsonIgnore]
    public Action<FolderQueueAutomationEvent>? FolderQueueEventReported { get; init; }

    /// <summary>Optional callback for structured Office dialog runtime events.</summary>
    [JsonIgnore]
    public Action<OfficeDialogAutomationEvent>? OfficeDialogEventReported { get; init; }

    /// <summary>Optional callback for structured per-file WPS JS runtime events.</summary>
    [JsonIgnore]
    public Action<WpsJsFileExecutionEvent>? WpsJsFileEventReported { get; init; }
}
