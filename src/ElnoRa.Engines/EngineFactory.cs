using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Engines;

/// <summary>
/// Picks the spreadsheet engine for a task and probes the engines of this edition. The English edition
/// runs VBA in desktop Excel only; legacy WPS engines and WPS JS are refused (<see cref="EnglishEditionPolicy"/>).
/// </summary>
public static class EngineFactory
{
    public static ISpreadsheetEngine Create(SpreadsheetEngineKind engine, MacroRuntimeType runtime)
    {
        // The WPS JS runtime is refused before engine resolution, whatever engine is asked for.
        if (runtime == MacroRuntimeType.WpsJs)
        {
            throw new EnglishEditionCapabilityException();
        }
        // Anything that does not resolve to Excel throws OF-CONFIG-001.
        return EnglishEditionPolicy.ResolveEngine(engine) switch
        {
            SpreadsheetEngineKind.Excel => new ExcelSpreadsheetEngine(),
            var other => throw new ElnoRaEngineException(
                "OF-CONFIG-001",
                $"The engine {other} is not a spreadsheet engine; executable plugins run without Office.")
        };
    }

    /// <summary>Checks every engine of this edition; an engine that is absent is reported, never thrown.</summary>
    public static IReadOnlyList<EngineCheckResult> ProbeAll()
    {
        // Only Excel is probed in this edition.
        ISpreadsheetEngine[] engines = [new ExcelSpreadsheetEngine()];
        return engines.Select(engine => engine.CheckEnvironment()).ToArray();
    }
}
