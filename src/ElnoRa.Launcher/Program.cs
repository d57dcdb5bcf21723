/*
 * Passes the command-line arguments, executable name and hot-reload flag to the desktop host, and
 * returns its result as the exit code.
 */
using System;
using ElnoRa.Desktop;

namespace ElnoRa.Launcher;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
        => DesktopApplicationHost.Run(args, executableFileName: "ElnoRa.exe", enableHotReloadMonitor: true);
}
