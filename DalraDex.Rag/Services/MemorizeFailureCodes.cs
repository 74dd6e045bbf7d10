namespace DalraDex.Rag.Services;

/// <summary>
/// Maps a document-processing failure to Memorize's public, stable failure code. This boundary
/// keeps Session/API callers from depending on FluxRag exception types or extraction token shapes.
/// </summary>
public static class MemorizeFailureCodes
{
    /// <summary>Code for a document rejected because it is encrypted or password-protected.</summary>
    public const string DocumentProtectedCode = "document_protected";

    // The canonical encrypted-document reason token (FileFlux metadata contract v10).
    private const string EncryptedToken = "extraction_failure_reason=encrypted_document";

    /// <summary>
    /// The stable failure code for a failed document, or null when the failure is not a recognized
    /// classification (the caller falls back to a generic processing failure). Checks the in-flight
    /// exception first (live path), then the durably persisted error text (restart path), where the
    /// same reason token is the stable marker because the private exception type does not survive.
    /// </summary>
    public static string? For(Exception? exception, string? lastError)
    {
        // The whole InnerException chain is checked, so an encryption failure wrapped at any depth
        // still maps to the code.
        for (var current = exception; current != null; current = current.InnerException)
        {
            // NOTE: FileFlux.Core's EncryptedDocumentException directly implements Exception (no
            // FluxException base), so the message-token check below cannot be dropped.
            if (current is FileFlux.Core.EncryptedDocumentException ||
                current.Message.Contains(EncryptedToken, StringComparison.Ordinal))
            {
                return DocumentProtectedCode;
            }
        }
        // The persisted text is used only when no exception in the chain matched, which covers the
        // restart path where exception is null. The match is ordinal and case-sensitive.
        if (lastError?.Contains(EncryptedToken, StringComparison.Ordinal) == true)
        {
            return DocumentProtectedCode;
        }
        // Null for both inputs, or for anything unrecognised.
        return null;
    }
}
