/*
 * Decides whether a prepared run context stays within what the English edition supports;
 * EnsureSupported turns a negative answer into EnglishEditionCapabilityException.
 */
using ElnoRa.Core;

namespace ElnoRa.Contracts;

/// <summary>The <see cref="EnglishEditionPolicy"/> check applied to a prepared run context.</summary>
public static class EnglishEditionRuntimePolicy
{
    public static bool IsSupported(RuntimeContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Beyond the engine, runtime and source check, configured-argument invocation is refused
        // and every WPS JS option must keep its default: no arguments, library, save mode, save
        // path or visibility, and batch and popup handling compared with == against newly
        // constructed definitions.
        return EnglishEditionPolicy.IsSupported(context.Engine, context.MacroRuntime, context.MacroSource) &&
            context.MacroInvocationMode != MacroInvocationMode.ConfiguredArguments &&
            context.WpsJsArguments.Count == 0 &&
            context.WpsJsLibrary is null &&
            context.WpsJsSaveMode == WpsJsSaveMode.DoNotSave &&
            string.IsNullOrWhiteSpace(context.WpsJsSaveAsPath) &&
            !context.WpsJsVisible &&
            context.WpsJsBatch == new WpsJsBatchDefinition() &&
            context.WpsJsPopupHandling == new WpsJsPopupHandlingDefinition();
    }

    public static void EnsureSupported(RuntimeContext context)
    {
        if (!IsSupported(context))
            throw new EnglishEditionCapabilityException();
    }
}
