using DalraDex.Rag.Options;
using DalraDex.Rag.Services;

namespace DalraDex.Mcp.Status;

/// <summary>Persistent knowledge base counts for status and add-ready tools.</summary>
public record KnowledgeBaseStatus
{
    /// <summary>Total entries known to the local knowledge base.</summary>
    public int TotalEntries { get; init; }

    /// <summary>Memorized entry count.</summary>
    public int MemorizedCount { get; init; }

    /// <summary>Extracted entry count.</summary>
    public int ExtractedCount { get; init; }

    /// <summary>Queued entry count.</summary>
    public int QueuedCount { get; init; }

    /// <summary>Processing entry count.</summary>
    public int ProcessingCount { get; init; }

    /// <summary>Error entry count.</summary>
    public int ErrorCount { get; init; }

    /// <summary>Stale entry count.</summary>
    public int StaleCount { get; init; }

    /// <summary>Persistent state size in bytes.</summary>
    public long StorageSizeBytes { get; init; }

    /// <summary>Configured dense vector dimensions.</summary>
    public int EmbeddingDimension { get; init; }

    /// <summary>Configured embedding model identifier.</summary>
    public string EmbeddingModel { get; init; }

    /// <summary>Indexed chunk count reported by the knowledge base.</summary>
    public int IndexedChunkCount { get; init; }

    /// <summary>Physical vector partition row count.</summary>
    public int? VectorRowCount { get; init; }

    /// <summary>Physical keyword partition row count.</summary>
    public int? KeywordRowCount { get; init; }

    /// <summary>Rows whose indexed chunk count does not match the vector rows.</summary>
    public int IndexMismatchedEntryCount { get; init; }

    /// <summary>
    /// Builds a public status snapshot from the RAG service status and selected options.
    /// </summary>
    /// <param name="status">RAG status snapshot.</param>
    /// <param name="options">Effective RAG options.</param>
    /// <returns>The public status snapshot.</returns>
    public static KnowledgeBaseStatus From(FilerVaultStatus status, FilerRagOptions options)
    => new()
    {
        TotalEntries = status.Vault.TotalEntries,
        MemorizedCount = status.Vault.MemorizedCount,
        ExtractedCount = status.Vault.ExtractedCount,
        QueuedCount = status.Vault.QueuedCount,
        ProcessingCount = status.Vault.ProcessingCount,
        ErrorCount = status.Vault.ErrorCount,
        StaleCount = status.Vault.StaleCount,
        StorageSizeBytes = status.StorageSizeBytes,
        EmbeddingDimension = options.VectorDimension,
        EmbeddingModel = options.Embedding.Model,
        IndexedChunkCount = status.Vault.IndexedChunkCount,
        VectorRowCount = status.Index.VectorRowCount,
        KeywordRowCount = status.Index.KeywordRowCount,
        IndexMismatchedEntryCount = status.Index.MismatchedEntryCount,
    };
}
