/*
 * Returns true only when the host equals one of two fixed names, compared ordinally ignoring case;
 * subdomains are rejected.
 */
namespace ElnoRa.Core;

/// <summary>生产站点允许名单。</summary>
public static class ServiceCenterHostPolicy
{
    public const string PrimaryHost = "portal.example";
    public const string LegacyHost = "portal-legacy.example";

    public static bool IsTrustedHost(string host) =>
        host.Equals(PrimaryHost, StringComparison.OrdinalIgnoreCase) ||
        host.Equals(LegacyHost, StringComparison.OrdinalIgnoreCase);
}
