/*
 * Manages the per-user (HKCU) COM registration of an Excel add-in in both the 32-bit and 64-bit
 * registry views, plus a ProgID alias written under WOW6432Node through the 64-bit view. Register
 * first asks FindConflict for foreign entries, checks each DLL and its adjacent runtime files,
 * then writes the COM keys per view, the alias, and the Excel add-in keys, in that order. Capture
 * and Restore copy the same key trees into a private snapshot and write them back. Inspect reports
 * per-view health, and UnregisterOwned deletes only keys that still point at this product's DLL or
 * CLSID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrisaLia.Client.Application;
using BrisaLia.Client.Domain;
using Microsoft.Win32;

namespace BrisaLia.Client.Infrastructure.Windows;

public sealed class WindowsRegistryManager : IRegistryManager
{
    /// <summary>
    /// Returns a description of the first foreign entry found, or null when none is found. An
    /// InprocServer32 path counts as ours if it equals the request's DLL for that view or lies
    /// under AllowedProductRoot, so an older install elsewhere in the product root is not a
    /// conflict.
    /// </summary>
    public string? FindConflict(RegistrationRequest request)
    {
        foreach (var (view, dll) in Views(request))
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            var cls = ClassPath(request.Manifest);
            using var key = root.OpenSubKey($@"{cls}\InprocServer32", false);
            var value = key?.GetValue(null) as string;
            if (!string.IsNullOrWhiteSpace(value) && !PathEquals(value, dll) && !IsPathInside(value, request.AllowedProductRoot))
                return $"{view}: {cls} -> {value}";
            using var prog = root.OpenSubKey(ProgIdPath(request.Manifest));
            var progClsid = prog?.OpenSubKey("CLSID")?.GetValue(null) as string;
            if (!string.IsNullOrWhiteSpace(progClsid) && !progClsid.Equals(request.Manifest.ComAddin.ClassId, StringComparison.OrdinalIgnoreCase))
                return $"{view}: ProgID points to another CLSID {progClsid}";
        }
        // The alias is checked once, after both views, because it always lives in the 64-bit view.
        using var explicitX86 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        var x86Clsid = ReadDefault(explicitX86, $"{ExplicitX86ProgIdPath(request.Manifest)}\\CLSID");
        if (!string.IsNullOrWhiteSpace(x86Clsid) && !x86Clsid.Equals(request.Manifest.ComAddin.ClassId, StringComparison.OrdinalIgnoreCase))
            return $"Registry32 explicit ProgID alias points to another CLSID {x86Clsid}";
        return null;
    }

    /// <summary>
    /// Keys absent at capture time are stored as RegistryTree.Missing, so Restore can delete
    /// anything created later.
    /// </summary>
    public IRegistrySnapshot Capture(ProductManifest manifest)
    {
        var views = new Dictionary<RegistryView, ViewSnapshot>();
        foreach (var view in BothViews())
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            views[view] = new(CaptureTree(root, ProgIdPath(manifest)), CaptureTree(root, ClassPath(manifest)), CaptureTree(root, AddinPath(manifest)));
        }
        using var explicitX86 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        return new RegistrySnapshot(views, CaptureTree(explicitX86, ExplicitX86ProgIdPath(manifest)));
    }

    public void Register(RegistrationRequest request)
    {
        var conflict = FindConflict(request);
        if (conflict is not null) throw new ClientException("COM_REGISTRY_CONFLICT", "The COM registration conflicts with another publisher.", conflict, "Please stop the installation and contact technical support.");
        // Enumerable.Single in AdjacentComponentPath throws InvalidOperationException unless
        // exactly one manifest component matches the id; that exception is outside the try below
        // and propagates unwrapped.
        foreach (var (view, dll) in Views(request))
        {
            if (!File.Exists(dll)) throw RegistrationError(view, $"DLL does not exist: {dll}");
            var directory = Path.GetDirectoryName(dll) ?? throw new InvalidOperationException("The DLL path has no directory.");
            var backend = AdjacentComponentPath(request.Manifest, request.Manifest.Runtime.BackendComponentId, directory);
            var config = AdjacentComponentPath(request.Manifest, request.Manifest.Runtime.ConfigComponentId, directory);
            if (!File.Exists(backend) || !File.Exists(config)) throw new ClientException("XLAM_BACKEND_MISSING", "The COM DLL's adjacent directory is missing the runtime backend or configuration.", $"backend={backend}; config={config}", "Please run install or repair again.");
            // Only unexpected exceptions are wrapped with the view-specific code; ClientExceptions
            // pass through unchanged.
            try { RegisterComView(request.Manifest, view, dll); }
            catch (Exception ex) when (ex is not ClientException) { throw RegistrationError(view, ex.Message, ex); }
        }
        // The alias and Excel keys are written only after both COM views succeeded; a failure in
        // the 64-bit view leaves the 32-bit view already written.
        RegisterExplicitX86ProgIdAlias(request.Manifest);
        foreach (var view in BothViews())
            try { RegisterExcelAddin(request.Manifest, view); }
            catch (Exception ex) { throw new ClientException("EXCEL_ADDIN_REGISTRATION_FAILED", "Microsoft Excel add-in registration failed.", $"{view}: {ex.Message}", "Please run a repair or export a diagnostic report.", ex); }
    }

    public void Restore(ProductManifest manifest, IRegistrySnapshot snapshot)
    {
        // Only a snapshot produced by Capture works here, since only it has both views filled; any
        // other IRegistrySnapshot is rejected.
        if (snapshot is not RegistrySnapshot typed) throw new ArgumentException("The registry snapshot type is invalid.", nameof(snapshot));
        foreach (var view in BothViews())
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            var old = typed.Views[view];
            RestoreTree(root, ProgIdPath(manifest), old.ProgId);
            RestoreTree(root, ClassPath(manifest), old.ClassId);
            RestoreTree(root, AddinPath(manifest), old.Addin);
        }
        using var explicitX86 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        RestoreTree(explicitX86, ExplicitX86ProgIdPath(manifest), typed.ExplicitX86ProgIdAlias);
    }

    public RegistrationStatus Inspect(ProductManifest manifest, string? expectedX86Dll, string? expectedX64Dll)
        => new(InspectView(manifest, RegistryView.Registry32, expectedX86Dll), InspectView(manifest, RegistryView.Registry64, expectedX64Dll));

    /// <summary>
    /// A view counts as owned only when its InprocServer32 default equals that view's DLL; other
    /// views are skipped so another product's registration survives. The add-in key of an owned
    /// view is deleted without a further check.
    /// </summary>
    public void UnregisterOwned(RegistrationRequest request)
    {
        var any = false;
        foreach (var (view, dll) in Views(request))
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            if (!PathEquals(ReadDefault(root, $@"{ClassPath(request.Manifest)}\InprocServer32"), dll)) continue;
            any = true;
            DeleteTreeIfExists(root, ClassPath(request.Manifest));
            if (string.Equals(ReadDefault(root, $@"{ProgIdPath(request.Manifest)}\CLSID"), request.Manifest.ComAddin.ClassId, StringComparison.OrdinalIgnoreCase))
                DeleteTreeIfExists(root, ProgIdPath(request.Manifest));
            DeleteTreeIfExists(root, AddinPath(request.Manifest));
        }
        // The shared alias is removed only if at least one view was owned and the alias still
        // names this CLSID.
        if (!any) return;
        using var explicitX86 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        if (string.Equals(ReadDefault(explicitX86, $@"{ExplicitX86ProgIdPath(request.Manifest)}\CLSID"), request.Manifest.ComAddin.ClassId, StringComparison.OrdinalIgnoreCase))
            DeleteTreeIfExists(explicitX86, ExplicitX86ProgIdPath(request.Manifest));
    }

    /// <summary>
    /// Writes ProgID -&gt; CLSID and CLSID -&gt; ProgId links both ways, then points InprocServer32
    /// at the absolute DLL path. Any LocalServer32 subkey is removed so the class is served only
    /// in-process.
    /// </summary>
    private static void RegisterComView(ProductManifest manifest, RegistryView view, string dllPath)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
        using (var prog = root.CreateSubKey(ProgIdPath(manifest), true)!)
        {
            prog.SetValue(null, manifest.ComAddin.FriendlyName, RegistryValueKind.String);
            using var clsid = prog.CreateSubKey("CLSID", true)!;
            clsid.SetValue(null, manifest.ComAddin.ClassId, RegistryValueKind.String);
        }
        using var cls = root.CreateSubKey(ClassPath(manifest), true)!;
        cls.SetValue(null, manifest.ComAddin.FriendlyName, RegistryValueKind.String);
        // The null-forgiving operator relies on CreateSubKey returning a key when opened writable.
        using var progLink = cls.CreateSubKey("ProgId", true)!; progLink.SetValue(null, manifest.ComAddin.ProgId, RegistryValueKind.String);
        cls.DeleteSubKeyTree("LocalServer32", false);
        using var inproc = cls.CreateSubKey("InprocServer32", true)!;
        inproc.SetValue(null, Path.GetFullPath(dllPath), RegistryValueKind.String);
        inproc.SetValue("ThreadingModel", "Apartment", RegistryValueKind.String);
    }

    private static void RegisterExplicitX86ProgIdAlias(ProductManifest manifest)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var prog = root.CreateSubKey(ExplicitX86ProgIdPath(manifest), true)!;
        prog.SetValue(null, manifest.ComAddin.FriendlyName, RegistryValueKind.String);
        using var clsid = prog.CreateSubKey("CLSID", true)!;
        clsid.SetValue(null, manifest.ComAddin.ClassId, RegistryValueKind.String);
    }

    private static void RegisterExcelAddin(ProductManifest manifest, RegistryView view)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
        using var addin = root.CreateSubKey(AddinPath(manifest), true)!;
        addin.SetValue("FriendlyName", manifest.ComAddin.FriendlyName, RegistryValueKind.String);
        addin.SetValue("Description", manifest.ComAddin.Description, RegistryValueKind.String);
        // LoadBehavior is written as a DWORD so InspectView, which tests for an int, can read it
        // back.
        addin.SetValue("LoadBehavior", manifest.ComAddin.LoadBehavior, RegistryValueKind.DWord);
        addin.SetValue("CommandLineSafe", 0, RegistryValueKind.DWord);
    }

    private static RegistrationViewStatus InspectView(ProductManifest manifest, RegistryView view, string? expectedDll)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
        var clsid = ReadDefault(root, $@"{ProgIdPath(manifest)}\CLSID");
        var dll = ReadDefault(root, $@"{ClassPath(manifest)}\InprocServer32");
        using var addin = root.OpenSubKey(AddinPath(manifest));
        // A LoadBehavior stored as a string or other non-int kind counts as missing.
        var load = addin?.GetValue("LoadBehavior") is int;
        var clsidOk = string.Equals(clsid, manifest.ComAddin.ClassId, StringComparison.OrdinalIgnoreCase);
        // For the 32-bit view the CLSID is only correct if the explicit WOW6432Node alias also
        // names the manifest CLSID.
        if (view == RegistryView.Registry32)
        {
            using var explicitX86 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            var explicitClsid = ReadDefault(explicitX86, $@"{ExplicitX86ProgIdPath(manifest)}\CLSID");
            clsidOk = clsidOk && string.Equals(explicitClsid, manifest.ComAddin.ClassId, StringComparison.OrdinalIgnoreCase);
        }
        var dllPresent = !string.IsNullOrWhiteSpace(dll);
        // sameFile is true only when every other check passes and the registered path equals the
        // expected one; a null expectedDll always gives false.
        var sameFile = expectedDll is not null && clsidOk && dllPresent && load && PathEquals(dll, expectedDll);
        return new(view.ToString(), clsidOk, dllPresent, load, dll, sameFile);
    }

    private static ClientException RegistrationError(RegistryView view, string details, Exception? exception = null)
        => new(view == RegistryView.Registry32 ? "COM_X86_REGISTRATION_FAILED" : "COM_X64_REGISTRATION_FAILED", view == RegistryView.Registry32 ? "x86 COM registration failed." : "x64 COM registration failed.", details, "Please export a diagnostic report and contact technical support.", exception);
    /// <summary>
    /// Pairs each view with its DLL in a fixed order, 32-bit first, which fixes the order of checks
    /// and writes above.
    /// </summary>
    private static IEnumerable<(RegistryView View, string Dll)> Views(RegistrationRequest request)
    {
        yield return (RegistryView.Registry32, request.X86DllPath);
        yield return (RegistryView.Registry64, request.X64DllPath);
    }

    private static RegistryView[] BothViews() => [RegistryView.Registry32, RegistryView.Registry64];

    /// <summary>
    /// Adding one separator stops prefix matches across sibling folders: directory C:\Prod does not
    /// contain C:\Product\a.dll, but contains C:\Prod\a.dll. The directory itself yields false, and
    /// invalid paths yield false instead of throwing.
    /// </summary>
    private static bool IsPathInside(string path, string directory)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var parent = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Blank input never matches; both sides are made absolute and compared case-insensitively, and
    /// a path that cannot be resolved is treated as unequal.
    /// </summary>
    private static bool PathEquals(string? left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try { return Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// All paths are relative to an HKCU root opened by the caller in the chosen view.
    /// </summary>
    private static string ProgIdPath(ProductManifest manifest) => @"Software\Classes\" + manifest.ComAddin.ProgId;
    private static string ExplicitX86ProgIdPath(ProductManifest manifest) => @"Software\Classes\WOW6432Node\" + manifest.ComAddin.ProgId;
    private static string ClassPath(ProductManifest manifest) => @"Software\Classes\CLSID\" + manifest.ComAddin.ClassId;
    private static string AddinPath(ProductManifest manifest) => @"Software\Microsoft\Office\Excel\Addins\" + manifest.ComAddin.ProgId;
    /// <summary>
    /// Only the file name of the component's manifest path is kept and joined to the DLL's folder:
    /// path runtime\cfg.json with directory C:\App\x64 gives C:\App\x64\cfg.json.
    /// </summary>
    private static string AdjacentComponentPath(ProductManifest manifest, string componentId, string directory)
        => Path.Combine(directory, Path.GetFileName(manifest.Components.Single(item => item.Id.Equals(componentId, StringComparison.OrdinalIgnoreCase)).Path));

    /// <summary>
    /// Returns null when the key is absent or its default value is not a string.
    /// </summary>
    private static string? ReadDefault(RegistryKey root, string path) { using var key = root.OpenSubKey(path); return key?.GetValue(null) as string; }

    private sealed record RegistrySnapshot(IReadOnlyDictionary<RegistryView, ViewSnapshot> Views, RegistryTree ExplicitX86ProgIdAlias) : IRegistrySnapshot;
    private sealed record ViewSnapshot(RegistryTree ProgId, RegistryTree ClassId, RegistryTree Addin);

    /// <summary>
    /// Exists false marks a key that was absent at capture; Values and Children are then empty.
    /// </summary>
    private sealed record RegistryTree(bool Exists, IReadOnlyList<RegistryValue> Values, IReadOnlyDictionary<string, RegistryTree> Children)
    {
        /// <summary>
        /// One shared empty instance serves every absent key.
        /// </summary>
        public static RegistryTree Missing { get; } = new(false, Array.Empty<RegistryValue>(), new Dictionary<string, RegistryTree>());
    }

    private sealed record RegistryValue(string Name, object? Value, RegistryValueKind Kind);

    private static RegistryTree CaptureTree(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        return key is null ? RegistryTree.Missing : CaptureNode(key);
    }

    private static RegistryTree CaptureNode(RegistryKey key)
    {
        var values = new List<RegistryValue>();
        foreach (var name in key.GetValueNames())
            values.Add(new(name, key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name)));
        // Case-insensitive keys mirror registry subkey naming.
        var children = new Dictionary<string, RegistryTree>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(name);
            if (child is not null) children[name] = CaptureNode(child);
        }
        return new(true, values, children);
    }
    /// <summary>
    /// Deleting first removes values and subkeys added since the capture; when the snapshot says
    /// the key was absent, the path simply stays deleted.
    /// </summary>
    private static void RestoreTree(RegistryKey root, string path, RegistryTree snapshot)
    {
        DeleteTreeIfExists(root, path);
        if (!snapshot.Exists) return;
        using var key = root.CreateSubKey(path, true)!;
        RestoreNode(key, snapshot);
    }

    private static void RestoreNode(RegistryKey key, RegistryTree snapshot)
    {
        foreach (var value in snapshot.Values)
            key.SetValue(value.Name, value.Value ?? string.Empty, value.Kind);
        foreach (var (name, child) in snapshot.Children)
        {
            using var childKey = key.CreateSubKey(name, true)!;
            RestoreNode(childKey, child);
        }
    }
    /// <summary>
    /// Passing false makes a missing subkey a no-op instead of an exception.
    /// </summary>
    private static void DeleteTreeIfExists(RegistryKey root, string path) => root.DeleteSubKeyTree(path, false);
}
