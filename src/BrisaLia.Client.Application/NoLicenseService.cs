/*
 * License service that enforces nothing; a null manifest reports that no license is required.
 */
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.Application;

public sealed class NoLicenseService : ILicenseService
{
    public string GetStatus(ProductManifest manifest)
        => manifest?.License.Required == true ? "License service not configured" : "No license required";
}
