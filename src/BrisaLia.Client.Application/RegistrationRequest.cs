/*
 * Bundles the manifest with the 32- and 64-bit DLL paths and an allowed root.
 */
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Application;

public sealed record RegistrationRequest(ProductManifest Manifest, string X86DllPath, string X64DllPath, string AllowedProductRoot);
