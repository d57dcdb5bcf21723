/*
 * Builds the client's service graph at startup and exposes it through an immutable context. Create
 * picks a data root, an absolute package root and a product ID, then wires the physical file
 * system, a per-product file logger, the Windows registry and probes into an InstallerService,
 * which DiagnosticService then wraps. The product ID comes from the package's manifest if one is
 * present, else from the caller's request, else from the single installed product.
 */
using System.IO;
using BrisaLia.Client.Application;
using BrisaLia.Client.Infrastructure.Windows;

namespace BrisaLia.Client.App;

public sealed class ClientContext
{
    /// <summary>
    /// Private, so instances come only from Create, with every member already resolved.
    /// </summary>
    private ClientContext(InstallerService installer, DiagnosticService diagnostics, ClientPaths paths, string packageRoot)
    {
        Installer = installer;
        Diagnostics = diagnostics;
        Paths = paths;
        PackageRoot = packageRoot;
    }

    public InstallerService Installer { get; }
    public DiagnosticService Diagnostics { get; }
    public ClientPaths Paths { get; }
    public string PackageRoot { get; }

    public static ClientContext Create(string? packageRoot = null, string? requestedProductId = null)
    {
        try
        {
            var root = ResolveClientRoot();
            var files = new PhysicalFileSystem();
            // Without an explicit package root, the executable's base directory is used; making it
            // absolute keeps later path combinations independent of the working directory.
            var resolvedPackageRoot = Path.GetFullPath(packageRoot ?? AppContext.BaseDirectory);
            // The product ID must be known before ClientPaths is built, because the paths,
            // including the log directory, depend on it.
            var productId = ResolveProductId(files, root, resolvedPackageRoot, requestedProductId);
            var paths = new ClientPaths(root, productId);
            var logger = new FileOperationLogger(paths.LogsDirectory);
            // Environment.ProcessPath can be null, so the path is rebuilt from the base directory
            // in that case.
            var executablePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "BrisaLiaClient.exe");
            var installer = new InstallerService(files, new WindowsRegistryManager(), new WindowsHostEnvironmentProbe(), new WindowsDependencyProbe(),
                new NoLicenseService(), new SignedUpdateService(null, null), logger, paths, executablePath, null);
            var diagnostics = new DiagnosticService(installer, files, paths);
            return new ClientContext(installer, diagnostics, paths, resolvedPackageRoot);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            throw new ClientException("INSTALL_DIRECTORY_NOT_WRITABLE", "BrisaLia Client cannot write to the local data directory.", ex.Message, "Please make sure the current user has write access to the local AppData directory, then try again.", ex);
        }
    }

    /// <summary>
    /// A set BRISALIA_CLIENT_ROOT environment variable overrides the default LocalAppData\BrisaLia
    /// location.
    /// </summary>
    public static string ResolveClientRoot() => Environment.GetEnvironmentVariable("BRISALIA_CLIENT_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrisaLia");

    private static string ResolveProductId(IFileSystem files, string root, string packageRoot, string? requestedProductId)
    {
        var manifestPath = Path.Combine(packageRoot, "product-manifest.json");
        if (files.FileExists(manifestPath))
        {
            // When a manifest exists, it is loaded and verified, and a requested ID must match it
            // ordinally, so requesting "Demo" for a package with "demo" fails.
            var manifest = new ReleaseManifestService(files, null).LoadAndVerify(packageRoot).Manifest;
            return !string.IsNullOrWhiteSpace(requestedProductId) && !manifest.Product.Id.Equals(requestedProductId, StringComparison.Ordinal)
                ? throw new ClientException("PACKAGE_MANIFEST_INVALID", "The specified product ID does not match the release package.", $"requested={requestedProductId}; package={manifest.Product.Id}", "Remove the --product argument or select a matching release package.", null)
                : manifest.Product.Id;
        }

        // Without a manifest, a requested ID is only checked for format, not for being installed.
        if (!string.IsNullOrWhiteSpace(requestedProductId))
        {
            return ReleaseManifestService.IsValidProductId(requestedProductId) ? requestedProductId
                : throw new ClientException("PACKAGE_MANIFEST_INVALID", "The product ID format is invalid.", requestedProductId, "A product ID may use only lowercase letters, digits, and single hyphens.", null);
        }
        // The fallback counts only Products subfolders that contain a state.json.
        var productsRoot = Path.Combine(Path.GetFullPath(root), "Products");
        var stateProductIds = files.DirectoryExists(productsRoot)
            ? files.EnumerateDirectories(productsRoot)
                .Where(directory => files.FileExists(Path.Combine(directory, "state.json")))
                .Select(Path.GetFileName)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Cast<string>()
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToArray()
            : [];
        // Exactly one installed product is chosen automatically; with several, the error lists
        // their names in ordinal order.
        return stateProductIds.Length switch
        {
            1 => stateProductIds[0],
            0 => throw new ClientException("NOT_INSTALLED", "The current directory has no product release manifest, and no product is installed yet.", packageRoot, "Please launch the client from a product release package that contains product-manifest.json.", null),
            _ => throw new ClientException("PRODUCT_SELECTION_REQUIRED", "Multiple installed products were detected; an explicit selection is required.", string.Join(", ", stateProductIds), "Please launch from the target product release package, or use --product PRODUCT_ID in the CLI.", null)
        };
    }
}
