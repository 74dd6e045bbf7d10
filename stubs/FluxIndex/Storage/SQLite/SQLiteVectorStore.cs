// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
using FluxIndex.Core.Application.Interfaces;
using FluxIndex.Core.Application.Models;
using FluxIndex.Core.Domain.ValueObjects;
using Microsoft.Data.Sqlite;

namespace FluxIndex.Storage.SQLite;

/// <summary>
/// The vector leg: one table of float32 blobs per embedding identity, compared by cosine in
/// process. Calls that look at "the" vectors use the bound identity's table, or the configured
/// <see cref="SQLiteVectorStoreOptions.EmbeddingFingerprint"/> until one is bound.
/// </summary>
internal sealed class SQLiteVectorStore : IVectorStore, IVectorStoreManager
{
    private readonly SQLiteStore _store;
    private EmbeddingIdentity? _bound;

    public SQLiteVectorStore(SQLiteStore store)
    {
        _store = store;
    }

    private string? CurrentTable
        => (_bound?.Fingerprint ?? _store.Options.EmbeddingFingerprint) is { } fingerprint ? SQLiteStore.VectorTable(fingerprint) : null;

    public void BindIdentity(EmbeddingIdentity identity) => _bound = identity;

    public Task<int?> AdoptUnrecordedVectorsAsync(string revision, CancellationToken cancellationToken = default)
        => Task.FromResult(OnCurrentTable("UPDATE {0} SET revision = $revision WHERE revision IS NULL", revision, nonQuery: true));

    public Task<int?> CountVectorsOutsideSpaceAsync(string revision, CancellationToken cancellationToken = default)
        => Task.FromResult(OnCurrentTable("SELECT COUNT(*) FROM {0} WHERE revision IS NOT $revision", revision, nonQuery: false));

    private int? OnCurrentTable(string sql, string revision, bool nonQuery)
    {
        try
        {
            using var connection = _store.Open();
            var table = CurrentTable;
            if (table is null || !SQLiteStore.VectorTables(connection).Contains(table))
            {
                return 0;
            }
            using var command = connection.CreateCommand();
            command.CommandText = string.Format(System.Globalization.CultureInfo.InvariantCulture, sql, table);
            command.Parameters.AddWithValue("$revision", revision);
            return nonQuery ? command.ExecuteNonQuery() : Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    public Task<bool> VerifyHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (CurrentTable is { } table)
            {
                _store.Count(table);
            }
            _store.Count("chunks");
            return Task.FromResult(true);
        }
        catch (SqliteException)
        {
            return Task.FromResult(false);
        }
    }

    public Task<bool> HasVectorsForDocumentAsync(string documentHash, CancellationToken cancellationToken = default)
    {
        var fingerprint = _bound?.Fingerprint ?? _store.Options.EmbeddingFingerprint;
        return Task.FromResult(fingerprint is not null && _store.VectorIds(fingerprint, documentHash).Count > 0);
    }

    public Task<IReadOnlyList<CollectionInfo>> ListCollectionsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _store.Open();
        var dimensions = new Dictionary<string, int>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name, dimension FROM vector_collections";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                dimensions[reader.GetString(0)] = reader.GetInt32(1);
            }
        }
        IReadOnlyList<CollectionInfo> collections = SQLiteStore.VectorTables(connection)
            .Select(name => new CollectionInfo
            {
                Name = name,
                Dimension = dimensions.GetValueOrDefault(name),
                EntryCount = (int)_store.Count(name),
            })
            .ToList();
        return Task.FromResult(collections);
    }

    public Task DeleteCollectionAsync(string name, CancellationToken cancellationToken = default)
    {
        var table = SQLiteStore.VectorTable(name.StartsWith(SQLiteStore.VectorTablePrefix, StringComparison.Ordinal)
            ? name[SQLiteStore.VectorTablePrefix.Length..]
            : name);
        using var connection = _store.Open();
        SQLiteStore.Execute(connection, $"DROP TABLE IF EXISTS {table}; DELETE FROM vector_collections WHERE name = '{table}';");
        return Task.CompletedTask;
    }

    /// <summary>The <paramref name="topK"/> chunks nearest to <paramref name="query"/> by cosine, among those whose source path passes <paramref name="inScope"/>.</summary>
    internal IReadOnlyList<(string ChunkId, float Score)> Search(float[] query, EmbeddingIdentity identity, Func<string, bool> inScope, int topK)
        => _store.ReadVectors(identity.Fingerprint)
            .Where(v => inScope(v.SourcePath))
            .Select(v => (v.ChunkId, Score: Cosine(query, v.Vector)))
            .OrderByDescending(v => v.Score)
            .Take(topK)
            .ToList();

    internal static float Cosine(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        if (a.Length != b.Length || a.Length == 0)
        {
            return 0;
        }
        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        var norm = Math.Sqrt(normA * normB);
        return norm == 0 ? 0 : (float)(dot / norm);
    }
}
