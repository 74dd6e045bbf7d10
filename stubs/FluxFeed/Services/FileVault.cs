// A small replacement of the FluxFeed package, which no registry here serves: only the members Filer calls.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileFlux;
using FileFlux.Core;
using FluxFeed.Domain.Entities;
using FluxFeed.Domain.Enums;
using FluxFeed.Domain.Exceptions;
using FluxFeed.Interfaces;
using FluxIndex.Core.Application.Interfaces;
using FluxIndex.Core.Domain.Models;
using FluxIndex.Core.Domain.ValueObjects;
using FluxIndex.Storage.SQLite;
using FluxIndex.Storage.SQLite.KeywordSearch;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FluxFeed.Services;

/// <summary>
/// The vault. Entries live in the <c>vault_entries</c> table of the FluxIndex database; each entry's
/// extracted text in &lt;VaultBasePath&gt;/&lt;sourceId&gt;/&lt;entryId&gt;/extracted.md; its chunks,
/// keyword rows and vectors in the FluxIndex store under the entry's FilepathHash.
/// Memorize and remove run one at a time.
/// </summary>
internal sealed partial class FileVault : IVault
{
    private readonly VaultOptions _options;
    private readonly SQLiteStore _store;
    private readonly SQLiteVectorStore _vectors;
    private readonly SQLiteKeywordSearchService _keywords;
    private readonly IDocumentReaderFactory _readers;
    private readonly IServiceProvider _services;
    private readonly ILogger<FileVault> _logger;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private volatile bool _schemaReady;

    public FileVault(
        IOptions<VaultOptions> options,
        SQLiteStore store,
        SQLiteVectorStore vectors,
        SQLiteKeywordSearchService keywords,
        IDocumentReaderFactory readers,
        IServiceProvider services,
        ILogger<FileVault> logger)
    {
        _options = options.Value;
        _store = store;
        _vectors = vectors;
        _keywords = keywords;
        _readers = readers;
        _services = services;
        _logger = logger;
    }

    private IEmbeddingService? Embedder => _services.GetService<IEmbeddingService>();

    public async Task<VaultEntry> MemorizeAsync(string path, CancellationToken ct = default)
    {
        var sourcePath = Path.GetFullPath(path);
        await _writeGate.WaitAsync(ct);
        try
        {
            var file = new FileInfo(sourcePath);
            if (!file.Exists)
            {
                throw new FileNotFoundException($"File not found: {sourcePath}", sourcePath);
            }
            if (file.Length > _options.MaxFileSizeMB * 1024L * 1024L)
            {
                throw new InvalidOperationException($"File exceeds maximum size of {_options.MaxFileSizeMB}MB: {sourcePath}");
            }
            var reader = _readers.GetReader(sourcePath)
                ?? throw new NotSupportedException($"File format '{file.Extension}' is not supported: {sourcePath}");

            var contentHash = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(sourcePath, ct)));
            var embedder = Embedder;
            var entry = Load(Key(sourcePath));
            if (entry is { Stage: ProcessingStage.Active, SyncStatus: SyncStatus.Synced } && entry.ContentHash == contentHash && InSpace(entry, embedder))
            {
                entry.LastProcessedAt = DateTime.UtcNow;
                Save(entry);
                return entry;
            }

            entry ??= NewEntry(sourcePath);
            entry.Stage = ProcessingStage.Processing;
            entry.LastError = null;
            entry.LastProcessedAt = DateTime.UtcNow;
            Save(entry);
            try
            {
                await IndexAsync(entry, reader, embedder, ct);
                entry.ContentHash = contentHash;
                entry.Stage = ProcessingStage.Active;
                entry.SyncStatus = SyncStatus.Synced;
                entry.LastProcessedAt = DateTime.UtcNow;
                Save(entry);
                LogMemorized(_logger, sourcePath, entry.ChunkCount);
                return entry;
            }
            catch (Exception ex)
            {
                entry.Stage = ProcessingStage.Error;
                entry.LastError = ex.Message;
                Save(entry);
                LogMemorizeFailed(_logger, sourcePath, ex);
                throw;
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>Extract → Extracted (extracted.md) → chunk → Refined → embed and store the rows.</summary>
    private async Task IndexAsync(VaultEntry entry, IDocumentReader reader, IEmbeddingService? embedder, CancellationToken ct)
    {
        var text = await reader.ReadAsync(entry.SourcePath, ct);
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException($"No text could be extracted from '{Path.GetFileName(entry.SourcePath)}'");
        }
        Directory.CreateDirectory(entry.EntryDirectory);
        await File.WriteAllTextAsync(entry.ExtractedMdPath, text, ct);
        entry.Stage = ProcessingStage.Extracted;
        Save(entry);

        var chunking = _options.Chunking;
        var strategy = chunking.FormatStrategies.TryGetValue(Path.GetExtension(entry.SourcePath), out var byFormat) ? byFormat : chunking.Strategy;
        var chunks = TextChunker.Chunk(text, strategy, chunking.MaxChunkSize, chunking.OverlapSize)
            .Select(c => new StoredChunk($"{entry.FilepathHash}:{c.Index}", entry.FilepathHash, entry.SourcePath, c.Index, c.Content, c.Metadata))
            .ToList();
        entry.Stage = ProcessingStage.Refined;
        Save(entry);

        List<float[]>? vectors = null;
        EmbeddingIdentity? identity = null;
        if (embedder is not null)
        {
            vectors = new List<float[]>(chunks.Count);
            foreach (var chunk in chunks)
            {
                vectors.Add(await embedder.GenerateEmbeddingAsync(chunk.Content, ct));
            }
            identity = embedder.GetIdentity();
        }
        _store.WriteDocument(entry.FilepathHash, chunks, vectors, identity);

        entry.ChunkCount = chunks.Count;
        entry.EmbeddedIdentity = identity;
        entry.EmbeddedDimension = vectors is { Count: > 0 } ? vectors[0].Length : identity?.Dimension;
    }

    /// <summary>True when the entry's vectors were made in the embedder's current vector space (or both have none).</summary>
    private static bool InSpace(VaultEntry entry, IEmbeddingService? embedder)
    {
        if (embedder is null)
        {
            return entry.EmbeddedIdentity is null;
        }
        var current = embedder.GetIdentity();
        return entry.EmbeddedIdentity is { } embedded
            && embedded.Fingerprint == current.Fingerprint
            && (current.VectorSpaceRevision is null || current.VectorSpaceRevision == embedded.VectorSpaceRevision);
    }

    public async Task RemoveAsync(string path, CancellationToken ct = default)
    {
        await _writeGate.WaitAsync(ct);
        try
        {
            Remove(path);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task RemoveAsync(IEnumerable<string> paths, CancellationToken ct = default)
    {
        await _writeGate.WaitAsync(ct);
        try
        {
            foreach (var path in paths)
            {
                ct.ThrowIfCancellationRequested();
                Remove(path);
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private void Remove(string path)
    {
        var key = Key(Path.GetFullPath(path));
        if (Load(key) is not { } entry)
        {
            return;
        }
        entry.SyncStatus = SyncStatus.Removing;
        Save(entry);
        _store.DeleteDocument(entry.FilepathHash);
        try
        {
            if (Directory.Exists(entry.EntryDirectory))
            {
                Directory.Delete(entry.EntryDirectory, recursive: true);
            }
            var sourceDirectory = Path.GetDirectoryName(entry.EntryDirectory)!;
            if (Directory.Exists(sourceDirectory) && !Directory.EnumerateFileSystemEntries(sourceDirectory).Any())
            {
                Directory.Delete(sourceDirectory);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            entry.SyncStatus = SyncStatus.RemovalDeferred;
            entry.LastError = ex.Message;
            Save(entry);
            return;
        }
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM vault_entries WHERE path_key = $key";
        command.Parameters.AddWithValue("$key", key);
        command.ExecuteNonQuery();
    }

    public Task<VaultEntry?> GetAsync(string path, CancellationToken ct = default)
        => Task.FromResult(Load(Key(Path.GetFullPath(path))));

    public Task<IReadOnlyList<VaultEntry>> ListAsync(ProcessingStage? stage = null, CancellationToken ct = default)
    {
        IReadOnlyList<VaultEntry> entries = LoadAll()
            .Where(e => stage is null || e.Stage == stage || (e.Stage != ProcessingStage.Error && e.Stage > stage))
            .ToList();
        return Task.FromResult(entries);
    }

    public Task<IReadOnlyList<string>> ListUnreadableAsync(CancellationToken ct = default)
    {
        IReadOnlyList<string> unreadable = LoadAll()
            .Where(e => e.Stage is not (ProcessingStage.Processing or ProcessingStage.Error) && !CanRead(e.ExtractedMdPath))
            .Select(e => e.SourcePath)
            .ToList();
        return Task.FromResult(unreadable);
    }

    private static bool CanRead(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public Task<VaultStatus> StatusAsync(CancellationToken ct = default)
    {
        var entries = LoadAll();
        return Task.FromResult(new VaultStatus
        {
            TotalEntries = entries.Count,
            MemorizedCount = entries.Count(e => e.Stage is ProcessingStage.Active or ProcessingStage.Embedded),
            ExtractedCount = entries.Count(e => e.Stage is ProcessingStage.Extracted or ProcessingStage.Refined),
            ProcessingCount = entries.Count(e => e.Stage == ProcessingStage.Processing),
            ErrorCount = entries.Count(e => e.Stage == ProcessingStage.Error),
            StaleCount = entries.Count(e => e.SyncStatus == SyncStatus.Stale),
            IndexedChunkCount = (int)_store.Count("chunks"),
        });
    }

    public Task<VaultIndexAudit> AuditIndexAsync(CancellationToken ct = default)
    {
        var mismatched = IndexedEntries().Count(e => !_store.KeywordIds(e.FilepathHash).SetEquals(_store.VectorIds(e.EmbeddedIdentity!.Fingerprint, e.FilepathHash)));
        return Task.FromResult(new VaultIndexAudit
        {
            MismatchedEntryCount = mismatched,
            KeywordRowCount = CountOrNull("chunks_fts"),
            VectorRowCount = (Embedder?.GetIdentity().Fingerprint ?? _store.Options.EmbeddingFingerprint) is { } fingerprint
                ? CountOrNull(SQLiteStore.VectorTable(fingerprint))
                : null,
        });
    }

    private int? CountOrNull(string table)
    {
        try
        {
            return (int)_store.Count(table);
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>Entries whose rows were written with vectors: the ones whose two legs can be compared.</summary>
    private IEnumerable<VaultEntry> IndexedEntries()
        => LoadAll().Where(e => e.Stage is ProcessingStage.Active or ProcessingStage.Embedded && e.EmbeddedIdentity is not null);

    public async Task<KeywordIndexRepairResult> RepairKeywordIndexAsync(CancellationToken ct = default)
    {
        await _writeGate.WaitAsync(ct);
        try
        {
            var result = new KeywordIndexRepairResult();
            foreach (var entry in IndexedEntries())
            {
                ct.ThrowIfCancellationRequested();
                result = result with { EntriesChecked = result.EntriesChecked + 1 };
                try
                {
                    var vectorIds = _store.VectorIds(entry.EmbeddedIdentity!.Fingerprint, entry.FilepathHash);
                    if (_store.KeywordIds(entry.FilepathHash).SetEquals(vectorIds))
                    {
                        continue;
                    }
                    var (written, removed) = _store.RewriteKeywordRows(entry.FilepathHash, vectorIds);
                    result = result with
                    {
                        EntriesRepaired = result.EntriesRepaired + 1,
                        KeywordRowsWritten = result.KeywordRowsWritten + written,
                        KeywordRowsRemoved = result.KeywordRowsRemoved + removed,
                    };
                }
                catch (SqliteException ex)
                {
                    throw new KeywordIndexRepairException(result, ex);
                }
            }
            return result;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public Task<long> GetStorageSizeAsync(CancellationToken ct = default)
    {
        long size = 0;
        if (Directory.Exists(_options.VaultBasePath))
        {
            size += new DirectoryInfo(_options.VaultBasePath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        if (_store.DatabaseFile is { } database)
        {
            size += new[] { database, database + "-wal", database + "-shm" }.Where(File.Exists).Sum(f => new FileInfo(f).Length);
        }
        return Task.FromResult(size);
    }

    public async Task<VaultSearchResult> SearchAsync(string query, VaultSearchOptions options, CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var inScope = ScopeFilter(options.PathScope);
        var embedder = Embedder;
        var depth = options.SearchStrategy == VaultSearchStrategy.Hybrid ? Math.Max(options.TopK * 2, 20) : options.TopK;

        IReadOnlyList<(string ChunkId, float Score)>? vector = null, keyword = null;
        if (options.SearchStrategy != VaultSearchStrategy.Keyword && embedder is not null)
        {
            var queryVector = await embedder.GenerateEmbeddingAsync(query, ct);
            vector = _vectors.Search(queryVector, embedder.GetIdentity(), inScope, depth);
        }
        if (options.SearchStrategy != VaultSearchStrategy.Vector || vector is null)
        {
            keyword = _keywords.Search(query, inScope, depth);
        }
        ct.ThrowIfCancellationRequested();

        var (ranked, executed) = (vector, keyword) switch
        {
            ({ } v, { } k) => (Fuse(v, k, options.Fusion), VaultSearchStrategy.Hybrid),
            ({ } v, null) => (v, VaultSearchStrategy.Vector),
            _ => (keyword!, VaultSearchStrategy.Keyword),
        };
        var top = ranked.Where(r => r.Score >= options.MinScore).Take(options.TopK).ToList();
        var chunks = _store.GetChunks(top.Select(r => r.ChunkId)).ToDictionary(c => c.Id);
        var items = top.Where(r => chunks.ContainsKey(r.ChunkId)).Select(r =>
        {
            var chunk = chunks[r.ChunkId];
            return new VaultSearchResultItem
            {
                SourcePath = chunk.SourcePath,
                FileName = Path.GetFileName(chunk.SourcePath),
                Content = options.IncludeContent ? chunk.Content : null,
                Score = r.Score,
                ChunkIndex = chunk.Index,
                Metadata = options.IncludeMetadata ? chunk.Metadata.ToDictionary(m => m.Key, m => (object)m.Value) : null,
            };
        }).ToList();
        return new VaultSearchResult { Items = items, ExecutedStrategy = executed, Duration = stopwatch.Elapsed };
    }

    /// <summary>Merges the vector and keyword lists: reciprocal rank fusion (k = 60) unless relative
    /// score fusion is asked for. The vector weight defaults to even.</summary>
    internal static IReadOnlyList<(string ChunkId, float Score)> Fuse(
        IReadOnlyList<(string ChunkId, float Score)> vector,
        IReadOnlyList<(string ChunkId, float Score)> keyword,
        VaultSearchFusion? fusion)
    {
        var vectorWeight = fusion?.VectorWeight ?? 0.5;
        var scores = new Dictionary<string, double>(StringComparer.Ordinal);
        void Add(IReadOnlyList<(string ChunkId, float Score)> list, double weight)
        {
            if (list.Count == 0) return;
            var max = list.Max(r => r.Score);
            var min = list.Min(r => r.Score);
            for (var rank = 0; rank < list.Count; rank++)
            {
                var contribution = fusion?.Method == FusionMethod.RelativeScoreFusion
                    ? weight * (max > min ? (list[rank].Score - min) / (max - min) : 1.0)
                    : 2 * weight / (60 + rank + 1);
                scores[list[rank].ChunkId] = scores.GetValueOrDefault(list[rank].ChunkId) + contribution;
            }
        }
        Add(vector, vectorWeight);
        Add(keyword, 1 - vectorWeight);
        return scores.OrderByDescending(s => s.Value).Select(s => (s.Key, (float)s.Value)).ToList();
    }

    public Task<IReadOnlyList<VaultSimilarEntry>> FindSimilarEntriesAsync(string sourcePath, VaultSimilarityOptions options, CancellationToken ct = default)
    {
        IReadOnlyList<VaultSimilarEntry> none = [];
        if (Load(Key(Path.GetFullPath(sourcePath))) is not { EmbeddedIdentity: { } identity } source)
        {
            return Task.FromResult(none);
        }

        var inScope = ScopeFilter(options.PathScope);
        var centroids = _store.ReadVectors(identity.Fingerprint)
            .GroupBy(v => v.DocumentHash)
            .ToDictionary(g => g.Key, g => (g.First().SourcePath, Vector: Mean(g.Select(v => v.Vector).ToList())));
        if (!centroids.TryGetValue(source.FilepathHash, out var own))
        {
            return Task.FromResult(none);
        }

        var entries = LoadAll().ToDictionary(e => e.FilepathHash);
        IReadOnlyList<VaultSimilarEntry> similar = centroids
            .Where(c => c.Key != source.FilepathHash && inScope(c.Value.SourcePath) && entries.ContainsKey(c.Key))
            .Select(c => new VaultSimilarEntry(entries[c.Key], SQLiteVectorStore.Cosine(own.Vector, c.Value.Vector)))
            .Where(s => s.Score >= options.MinScore)
            .OrderByDescending(s => s.Score)
            .Take(options.TopK)
            .ToList();
        return Task.FromResult(similar);
    }

    private static float[] Mean(List<float[]> vectors)
    {
        var mean = new float[vectors[0].Length];
        foreach (var vector in vectors)
        {
            for (var i = 0; i < mean.Length && i < vector.Length; i++)
            {
                mean[i] += vector[i] / vectors.Count;
            }
        }
        return mean;
    }

    /// <summary>True for a source path at or under one of the scopes (either separator; case-insensitive
    /// on Windows). No scope, or a blank one, means everything.</summary>
    internal static Func<string, bool> ScopeFilter(string[]? scopes)
    {
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var normalized = (scopes ?? []).Select(s => s.Replace('\\', '/').TrimEnd('/')).ToList();
        if (normalized.Count == 0 || normalized.Any(s => s.Length == 0))
        {
            return _ => true;
        }
        return path =>
        {
            var p = path.Replace('\\', '/');
            return normalized.Any(s => p.Equals(s, comparison) || p.StartsWith(s + "/", comparison));
        };
    }

    // ---- entry rows ----

    private static string Key(string fullPath)
    {
        var key = fullPath.Replace('\\', '/');
        return OperatingSystem.IsWindows() ? key.ToLowerInvariant() : key;
    }

    private static string Hash(string text, int length)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..length];

    private VaultEntry NewEntry(string sourcePath)
    {
        var filepathHash = Hash(Key(sourcePath), 16);
        var sourceId = Hash(Key(Path.GetDirectoryName(sourcePath) ?? sourcePath), 12);
        return new VaultEntry(sourcePath, filepathHash, Path.Combine(Path.GetFullPath(_options.VaultBasePath), sourceId, filepathHash), Save)
        {
            CreatedAt = DateTime.UtcNow,
        };
    }

    private SqliteConnection Open()
    {
        var connection = _store.Open();
        if (!_schemaReady)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS vault_entries(
                    path_key TEXT PRIMARY KEY, source_path TEXT NOT NULL, filepath_hash TEXT NOT NULL, entry_dir TEXT NOT NULL,
                    stage TEXT NOT NULL, sync_status TEXT NOT NULL, chunk_count INTEGER NOT NULL, embedded_dimension INTEGER,
                    embedded_identity TEXT, content_hash TEXT, last_error TEXT, created_at INTEGER NOT NULL, last_processed_at INTEGER)
                """;
            command.ExecuteNonQuery();
            _schemaReady = true;
        }
        return connection;
    }

    private void Save(VaultEntry entry)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT OR REPLACE INTO vault_entries VALUES(
                $key, $path, $hash, $dir, $stage, $sync, $chunks, $dimension, $identity, $content, $error, $created, $processed)
            """;
        command.Parameters.AddWithValue("$key", Key(entry.SourcePath));
        command.Parameters.AddWithValue("$path", entry.SourcePath);
        command.Parameters.AddWithValue("$hash", entry.FilepathHash);
        command.Parameters.AddWithValue("$dir", entry.EntryDirectory);
        command.Parameters.AddWithValue("$stage", entry.Stage.ToString());
        command.Parameters.AddWithValue("$sync", entry.SyncStatus.ToString());
        command.Parameters.AddWithValue("$chunks", entry.ChunkCount);
        command.Parameters.AddWithValue("$dimension", (object?)entry.EmbeddedDimension ?? DBNull.Value);
        command.Parameters.AddWithValue("$identity", entry.EmbeddedIdentity is null ? DBNull.Value : JsonSerializer.Serialize(entry.EmbeddedIdentity));
        command.Parameters.AddWithValue("$content", (object?)entry.ContentHash ?? DBNull.Value);
        command.Parameters.AddWithValue("$error", (object?)entry.LastError ?? DBNull.Value);
        command.Parameters.AddWithValue("$created", entry.CreatedAt.Ticks);
        command.Parameters.AddWithValue("$processed", (object?)entry.LastProcessedAt?.Ticks ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    private VaultEntry? Load(string key) => Query("WHERE path_key = $key", key).FirstOrDefault();

    private List<VaultEntry> LoadAll() => Query("ORDER BY source_path", null);

    private List<VaultEntry> Query(string clause, string? key)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT source_path, filepath_hash, entry_dir, stage, sync_status, chunk_count, embedded_dimension, "
            + "embedded_identity, content_hash, last_error, created_at, last_processed_at FROM vault_entries " + clause;
        if (key is not null)
        {
            command.Parameters.AddWithValue("$key", key);
        }
        using var reader = command.ExecuteReader();
        var entries = new List<VaultEntry>();
        while (reader.Read())
        {
            entries.Add(new VaultEntry(reader.GetString(0), reader.GetString(1), reader.GetString(2), Save)
            {
                Stage = Enum.Parse<ProcessingStage>(reader.GetString(3)),
                SyncStatus = Enum.Parse<SyncStatus>(reader.GetString(4)),
                ChunkCount = reader.GetInt32(5),
                EmbeddedDimension = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                EmbeddedIdentity = reader.IsDBNull(7) ? null : JsonSerializer.Deserialize<EmbeddingIdentity>(reader.GetString(7)),
                ContentHash = reader.IsDBNull(8) ? null : reader.GetString(8),
                LastError = reader.IsDBNull(9) ? null : reader.GetString(9),
                CreatedAt = new DateTime(reader.GetInt64(10), DateTimeKind.Utc),
                LastProcessedAt = reader.IsDBNull(11) ? null : new DateTime(reader.GetInt64(11), DateTimeKind.Utc),
            });
        }
        return entries;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Memorized {SourcePath} ({ChunkCount} chunks)")]
    private static partial void LogMemorized(ILogger logger, string sourcePath, int chunkCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Memorize failed for {SourcePath}")]
    private static partial void LogMemorizeFailed(ILogger logger, string sourcePath, Exception exception);
}
