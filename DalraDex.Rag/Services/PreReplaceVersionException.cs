namespace DalraDex.Rag.Services;

/// <summary>
/// Raised only after a structure refuses to be built at a version the reader
/// still names.
/// </summary>
public sealed class PreReplaceVersionException : Exception
{
    /// <summary>
    /// The inner exception is optional and may be null.
    /// </summary>
    public PreReplaceVersionException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
