// A small replacement of the FluxFeed package, which no registry here serves: only the members Filer calls.
using FluxFeed.Domain.Entities;
using FluxFeed.Domain.Enums;

namespace FluxFeed.Interfaces;

/// <summary>The file vault: memorize (extract, chunk, embed, index), forget, list, search.</summary>
public interface IVault
{
    /// <summary>Runs the pipeline for one file and returns its entry (Active). An unchanged, synced
    /// entry is returned as it is. On failure the entry is left at Error with LastError set, and the
    /// exception propagates.</summary>
    Task<VaultEntry> MemorizeAsync(string path, CancellationToken ct = default);

    /// <summary>Forgets a file: its index rows, its vault folder and its entry. Unknown paths are ignored.</summary>
    Task RemoveAsync(string path, CancellationToken ct = default);

    Task RemoveAsync(IEnumerable<string> paths, CancellationToken ct = default);

    Task<VaultEntry?> GetAsync(string path, CancellationToken ct = default);

    /// <summary>Entries at <paramref name="stage"/> or a later stage (see <see cref="ProcessingStage"/>); all entries when null.</summary>
    Task<IReadOnlyList<VaultEntry>> ListAsync(ProcessingStage? stage = null, CancellationToken ct = default);

    /// <summary>Source paths of entries whose extracted text cannot be read.</summary>
    Task<IReadOnlyList<string>> ListUnreadableAsync(CancellationToken ct = default);

    Task<VaultStatus> StatusAsync(CancellationToken ct = default);

    /// <summary>Compares each entry's keyword rows with its vector rows.</summary>
    Task<VaultIndexAudit> AuditIndexAsync(CancellationToken ct = default);

    /// <summary>Rebuilds the keyword rows of every entry whose keyword and vector id sets differ, from the vector side.</summary>
    Task<KeywordIndexRepairResult> RepairKeywordIndexAsync(CancellationToken ct = default);

    /// <summary>Bytes used by the vault folder and the database.</summary>
    Task<long> GetStorageSizeAsync(CancellationToken ct = default);

    Task<VaultSearchResult> SearchAsync(string query, VaultSearchOptions options, CancellationToken ct = default);

    /// <summary>Entries whose stored passages lie closest to the source's, the source left out.</summary>
    Task<IReadOnlyList<VaultSimilarEntry>> FindSimilarEntriesAsync(string sourcePath, VaultSimilarityOptions options, CancellationToken ct = default);
}
