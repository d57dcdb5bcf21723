namespace ElnoRa.Licensing.Windows;

/// <summary>Protected local state exists but cannot be unprotected or parsed (tampered, foreign or corrupt).</summary>
public sealed class ProtectedStateException : IOException
{
    public ProtectedStateException(string message, Exception? innerException = null) : base(message, innerException) { }
}
