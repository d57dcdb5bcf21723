namespace ElnoRa.Licensing.Windows;

/// <summary>The installed binaries could not be shown to be the signed release.</summary>
public sealed class ApplicationIntegrityException : Exception
{
    public ApplicationIntegrityException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
}
