// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
using FluxIndex.Core.Application.Interfaces;
using FluxIndex.Core.Application.Services.KeywordSearch;

namespace FluxIndex.Storage.SQLite.KeywordSearch;

/// <summary>The keyword leg: an FTS5 table of chunk text in the store's database.</summary>
public sealed class SQLiteKeywordSearchService : IKeywordSearchService
{
    private readonly SQLiteStore _store;

    internal SQLiteKeywordSearchService(SQLiteStore store)
    {
        _store = store;
    }

    /// <summary>Creates the tables if they are missing (opening the store does that).</summary>
    public Task EnsureSchemaAsync(CancellationToken cancellationToken = default)
    {
        _store.Open().Dispose();
        return Task.CompletedTask;
    }

    public IEnumerable<string> Tokenize(string text) => KeywordTokenizer.Tokenize(text);

    public Task<IReadOnlyDictionary<string, int>> GetDocumentFrequenciesAsync(IEnumerable<string> terms, CancellationToken cancellationToken = default)
    {
        var frequencies = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var term in terms)
        {
            frequencies[term] = _store.DocumentFrequency(term);
        }
        return Task.FromResult<IReadOnlyDictionary<string, int>>(frequencies);
    }

    /// <summary>The <paramref name="topK"/> best keyword matches of <paramref name="query"/> whose source path passes <paramref name="inScope"/>.</summary>
    internal IReadOnlyList<(string ChunkId, float Score)> Search(string query, Func<string, bool> inScope, int topK)
        => _store.MatchKeywords(Tokenize(query))
            .Where(m => inScope(m.SourcePath))
            .Take(topK)
            .Select(m => (m.ChunkId, m.Score))
            .ToList();
}
