using System.Diagnostics;
using Microsoft.Win32;
using ElnoRa.Contracts;

namespace ElnoRa.Engines;

/// <summary>
/// Exact Excel COM activation and lifecycle ownership.
/// </summary>
internal sealed record ExcelNativeActivation(
    object Application,
    ProcessIdentity Process,
    long Hwnd,
    string BootstrapPath);
