/*
 * Four engine policy modes with explicit values; Unresolved is zero, the default.
 */
namespace ElnoRa.Core;

public enum DrareriaEnginePolicyMode
{
    Unresolved = 0,
    Required = 1,
    Allowed = 2,
    Auto = 3
}
