/*
 * Computes every file and directory path for one product under a single root, once, at
 * construction; nothing is created or checked on disk. Per-product data sits under
 * Products/<productId> and transactions under Transactions/<productId>, while the client and log
 * directories are shared by all products under the root.
 */
namespace BrisaLia.Client.Application;

public sealed class ClientPaths
{
    public ClientPaths(string root, string productId)
    {
        // The root is made absolute first, so every derived path is absolute too; a relative root
        // resolves against the working directory at construction time.
        Root = System.IO.Path.GetFullPath(root);
        ProductId = productId;
        ClientDirectory = System.IO.Path.Combine(Root, "Client");
        ProductsDirectory = System.IO.Path.Combine(Root, "Products");
        ProductDirectory = System.IO.Path.Combine(ProductsDirectory, productId);
        VersionsDirectory = System.IO.Path.Combine(ProductDirectory, "versions");
        PackagesDirectory = System.IO.Path.Combine(ProductDirectory, "packages");
        StatePath = System.IO.Path.Combine(ProductDirectory, "state.json");
        CurrentPath = System.IO.Path.Combine(ProductDirectory, "current.json");
        TransactionsDirectory = System.IO.Path.Combine(Root, "Transactions", productId);
        LogsDirectory = System.IO.Path.Combine(Root, "Logs");
    }

    public string Root { get; }
    public string ProductId { get; }
    public string ClientDirectory { get; }
    public string ProductsDirectory { get; }
    public string ProductDirectory { get; }
    public string VersionsDirectory { get; }
    public string PackagesDirectory { get; }
    public string StatePath { get; }
    public string CurrentPath { get; }
    public string TransactionsDirectory { get; }
    public string LogsDirectory { get; }
    /// <summary>
    /// For example, root C:\Data, product P and version 1.2 give C:\Data\Products\P\versions\1.2;
    /// the cache path puts packages in place of versions.
    /// </summary>
    public string VersionDirectory(string version) => System.IO.Path.Combine(VersionsDirectory, version);
    public string PackageCacheDirectory(string version) => System.IO.Path.Combine(PackagesDirectory, version);
}
