namespace ElnoRa.Infrastructure;

public static class ElnoRaProtocolRuntimeGuard
{
    /// <summary>UTC timestamp format of signed-protocol documents (seven fractional digits, Z).</summary>
    public const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
}
