/*
 * Builds 32-bit and 64-bit registration items from a manifest's COM add-in identifiers and two DLL
 * paths.
 */
namespace BrisaLia.Client.Application;

public sealed record RegistrationPlan(RegistrationPlanItem X86, RegistrationPlanItem X64)
{
    public static RegistrationPlan Create(Domain.ProductManifest manifest, string x86DllPath, string x64DllPath)
    {
        // Both items share all three key paths; only the view name and the absolute DLL path
        // differ.
        RegistrationPlanItem Item(string view, string dll) => new(
            view,
            Path.GetFullPath(dll),
            $@"Software\Classes\{manifest.ComAddin.ProgId}",
            $@"Software\Classes\CLSID\{manifest.ComAddin.ClassId}",
            $@"Software\Microsoft\Office\Excel\Addins\{manifest.ComAddin.ProgId}");
        return new RegistrationPlan(Item("Registry32", x86DllPath), Item("Registry64", x64DllPath));
    }
}
