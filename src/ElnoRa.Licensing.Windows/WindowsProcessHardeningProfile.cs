namespace ElnoRa.Licensing.Windows;

/// <summary>ElnoRa's own processes, or an Excel host process (which keeps System32 preferred).</summary>
public enum WindowsProcessHardeningProfile
{
    ElnoRaProcess,
    Excel
}
