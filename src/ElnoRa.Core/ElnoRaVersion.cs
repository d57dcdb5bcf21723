/*
 * Reports the running assembly's version, or 2.1.1 when the assembly has none.
 */
using System;

namespace ElnoRa.Core;

public static class ElnoRaVersion
{
    public static Version Current { get; } =
        typeof(ElnoRaVersion).Assembly.GetName().Version ?? new Version(2, 1, 1);
}
