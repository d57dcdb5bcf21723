/*
 * Decides whether a task, or an engine, runtime and source combination, can run in the English
 * edition. It rejects any WPS engine, WPS JS runtime or library, or WPS fallback, and any task
 * that uses configured macro arguments or sets a WPS JS option away from its default. The
 * IsSupported overloads return a yes or no answer, while EnsureSupported and ResolveEngine throw
 * EnglishEditionCapabilityException instead. The portable-engine methods apply the same ban to
 * engine names given as text.
 */
namespace ElnoRa.Core;

public static class EnglishEditionPolicy
{
    public const string UnsupportedCapabilityCode = "OF-EDITION-001";
    public const string UnsupportedCapabilityMessage =
        "Legacy WPS capabilities are not supported by the ElnoRa English " +
        "edition.";

    /// <summary>
    /// Accepts only the Excel, Auto and Executable engines, and only when the runtime, source and
    /// fallback are not WPS kinds.
    /// </summary>
    public static bool IsSupported(
        SpreadsheetEngineKind engine,
        MacroRuntimeType runtime,
        MacroSourceKind source,
        FallbackEngineKind fallback = FallbackEngineKind.None) =>
        engine != SpreadsheetEngineKind.Wps &&
        runtime != MacroRuntimeType.WpsJs &&
        source != MacroSourceKind.WpsJsLibrary &&
        fallback != FallbackEngineKind.Wps &&
        engine is SpreadsheetEngineKind.Excel or SpreadsheetEngineKind.Auto or
            SpreadsheetEngineKind.Executable;

    public static bool IsSupported(TaskDefinition task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The task must also pass every WPS JS setting check: no arguments, no library, no save,
        // no save-as path, not visible, and batch and popup settings equal to freshly constructed
        // instances.
        return IsSupported(task.Engine, task.MacroRuntime, task.MacroSource,
               task.FallbackEngine) &&
           task.MacroInvocationMode != MacroInvocationMode.ConfiguredArguments &&
           task.WpsJsArguments.Count == 0 &&
           task.WpsJsLibrary is null &&
           task.WpsJsSaveMode == WpsJsSaveMode.DoNotSave &&
           string.IsNullOrWhiteSpace(task.WpsJsSaveAsPath) &&
           task.WpsJsVisible == false &&
           task.WpsJsBatch == new WpsJsBatchDefinition() &&
           task.WpsJsPopupHandling == new WpsJsPopupHandlingDefinition();
    }

    public static void EnsureSupported(TaskDefinition task)
    {
        if (!IsSupported(task))
        {
            throw new EnglishEditionCapabilityException();
        }
    }

    public static void EnsureSupported(
        SpreadsheetEngineKind engine,
        MacroRuntimeType runtime,
        MacroSourceKind source)
    {
        if (!IsSupported(engine, runtime, source, FallbackEngineKind.None))
        {
            throw new EnglishEditionCapabilityException();
        }
    }

    /// <summary>
    /// Auto resolves to Excel; any engine other than Excel, Auto or Executable throws instead of
    /// returning.
    /// </summary>
    public static SpreadsheetEngineKind ResolveEngine(SpreadsheetEngineKind engine) =>
        engine switch
        {
            SpreadsheetEngineKind.Excel => SpreadsheetEngineKind.Excel,
            SpreadsheetEngineKind.Auto => SpreadsheetEngineKind.Excel,
            SpreadsheetEngineKind.Executable => SpreadsheetEngineKind.Executable,
            _ => throw new EnglishEditionCapabilityException()
        };

    /// <summary>
    /// Matches three names ignoring case; a null engine yields false, so
    /// EnsurePortableEngineSupported lets it pass.
    /// </summary>
    public static bool IsLegacyPortableEngine(string? engine) =>
        engine?.Equals("wps", StringComparison.OrdinalIgnoreCase) == true ||
        engine?.Equals("wps_vba", StringComparison.OrdinalIgnoreCase) == true ||
        engine?.Equals("wps_js", StringComparison.OrdinalIgnoreCase) == true;

    public static void EnsurePortableEngineSupported(string? engine)
    {
        if (IsLegacyPortableEngine(engine))
        {
            throw new EnglishEditionCapabilityException();
        }
    }
}

public sealed class EnglishEditionCapabilityException : InvalidOperationException
{
    public EnglishEditionCapabilityException()
        : base(EnglishEditionPolicy.UnsupportedCapabilityMessage)
    {
    }

    /// <summary>
    /// Every instance carries the same fixed code and message from EnglishEditionPolicy.
    /// </summary>
    public string Code => EnglishEditionPolicy.UnsupportedCapabilityCode;
}
