namespace ElnoRa.Infrastructure;

/// <summary>A folder-selection queue entry that is not an accessible folder.</summary>
public sealed class FolderQueueInputException : Exception
{
    /// <summary>
    /// The inner exception is optional; pass the underlying failure when there is one.
    /// </summary>
    public FolderQueueInputException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
