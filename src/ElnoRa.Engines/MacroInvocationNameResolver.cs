/*
 * Normalizes a macro entry name by trimming surrounding whitespace; a null entry throws.
 */
namespace ElnoRa.Engines;

public static class MacroInvocationNameResolver
{
    public static string Resolve(string macroEntry)
    {
        return macroEntry.Trim();
    }
}
