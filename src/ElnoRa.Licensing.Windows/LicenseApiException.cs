namespace ElnoRa.Licensing.Windows;

/// <summary>A licensing-service call failed with the service's error code and the HTTP status.</summary>
public sealed class LicenseApiException : Exception
{
    /// <summary>
    /// Code is either the service's error code or a LICENSE_* code produced locally.
    /// </summary>
    public LicenseApiException(string code, string message, int statusCode) : base(message)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }
    public int StatusCode { get; }
}
