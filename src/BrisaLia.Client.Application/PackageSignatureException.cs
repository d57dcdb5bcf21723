namespace BrisaLia.Client.Application;

public sealed class PackageSignatureException : Exception
{
    public PackageSignatureException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
