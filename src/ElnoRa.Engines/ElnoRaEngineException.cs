namespace ElnoRa.Engines;

/// <summary>An engine failure with the stable error code that the worker writes into result.json.</summary>
public sealed class ElnoRaEngineException : Exception
{
    public ElnoRaEngineException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        // This is a stable code such as "OF-ENGINE-004". The message is free text.
        Code = code;
    }

    public string Code { get; }
}
