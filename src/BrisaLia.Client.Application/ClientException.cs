/*
 * Exception that carries a machine-readable code, extra details and a suggested user action
 * alongside the message. The inner exception is optional.
 */
namespace BrisaLia.Client.Application;

public sealed class ClientException : Exception
{
    public ClientException(string code, string message, string details, string suggestedAction, Exception innerException = null)
        : base(message, innerException)
    {
        Code = code;
        Details = details;
        SuggestedAction = suggestedAction;
    }

    public string Code { get; }
    public string Details { get; }
    public string SuggestedAction { get; }
}
