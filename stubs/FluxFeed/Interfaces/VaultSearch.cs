// A small replacement of the FluxFeed package, which no registry here serves: only the members Filer calls.
using FluxFeed.Domain.Entities;
using FluxIndex.Core.Domain.Models;

namespace FluxFeed.Interfaces;

public enum VaultSearchStrategy
{
    Hybrid,
    Keyword,
    Vector,
}

/// <summary>The fusion of a hybrid search; <paramref name="VectorWeight"/> (0..1) weighs the vector list, null = even.</summary>
public sealed record VaultSearchFusion(FusionMethod Method, double? VectorWeight);

public sealed class VaultSearchOptions
{
    public int TopK { get; init; } = 10;

    public float MinScore { get; init; }

    /// <summary>Files or folders the results must be at or under; empty = everything.</summary>
    public string[] PathScope { get; init; } = [];

    public bool IncludeContent { get; init; } = true;

    public bool IncludeMetadata { get; init; }

    public VaultSearchStrategy SearchStrategy { get; init; } = VaultSearchStrategy.Hybrid;

    /// <summary>Null = reciprocal rank fusion with even weights.</summary>
    public VaultSearchFusion? Fusion { get; init; }
}

public sealed class VaultSearchResult
{
    public IReadOnlyList<VaultSearchResultItem> Items { get; init; } = [];

    /// <summary>What actually ran: hybrid and vector fall back to keyword when no embedding service is registered.</summary>
    public VaultSearchStrategy ExecutedStrategy { get; init; }

    public TimeSpan Duration { get; init; }
}

public sealed class VaultSearchResultItem
{
    public string SourcePath { get; init; } = "";

    public string FileName { get; init; } = "";

    public string? Content { get; init; }

    public float Score { get; init; }

    public int ChunkIndex { get; init; }

    /// <summary>Chunk metadata (heading_path, chunk_kind) when asked for.</summary>
    public Dictionary<string, object>? Metadata { get; init; }
}

public sealed class VaultSimilarityOptions
{
    public string[] PathScope { get; init; } = [];

    public int TopK { get; init; } = 5;

    public float MinScore { get; init; }
}

public sealed record VaultSimilarEntry(VaultEntry Entry, float Score);

/// <summary>Entry counts of the vault.</summary>
public sealed record VaultStatus
{
    public int TotalEntries { get; init; }

    /// <summary>Entries fully indexed (Active).</summary>
    public int MemorizedCount { get; init; }

    /// <summary>Entries extracted but not indexed yet (Extracted, Refined).</summary>
    public int ExtractedCount { get; init; }

    /// <summary>Always 0: memorizing runs in the call, nothing waits in a queue.</summary>
    public int QueuedCount { get; init; }

    public int ProcessingCount { get; init; }

    public int ErrorCount { get; init; }

    public int StaleCount { get; init; }

    public int IndexedChunkCount { get; init; }
}

/// <summary>Keyword leg against vector leg, per entry and in rows.</summary>
public sealed record VaultIndexAudit
{
    /// <summary>Indexed entries whose keyword row ids differ from their vector row ids.</summary>
    public int MismatchedEntryCount { get; init; }

    public int? KeywordRowCount { get; init; }

    /// <summary>Rows of the active embedding identity's vector table.</summary>
    public int? VectorRowCount { get; init; }
}

public sealed record KeywordIndexRepairResult
{
    public int EntriesChecked { get; init; }

    public int EntriesRepaired { get; init; }

    public int KeywordRowsWritten { get; init; }

    public int KeywordRowsRemoved { get; init; }
}
