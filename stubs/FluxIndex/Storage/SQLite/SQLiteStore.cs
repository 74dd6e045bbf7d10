// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using FluxIndex.Core.Domain.ValueObjects;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace FluxIndex.Storage.SQLite;

/// <summary>A chunk as stored: <paramref name="Id"/> is "&lt;document hash&gt;:&lt;index&gt;".</summary>
internal sealed record StoredChunk(string Id, string DocumentHash, string SourcePath, int Index, string Content, IReadOnlyDictionary<string, string> Metadata);

/// <summary>One stored vector with the chunk it belongs to.</summary>
internal sealed record StoredVector(string ChunkId, string DocumentHash, string SourcePath, float[] Vector);

/// <summary>
/// The one SQLite database: <c>chunks</c> (text and metadata), <c>chunks_fts</c> (FTS5 keyword rows),
/// one <c>chunk_embeddings_&lt;fingerprint&gt;</c> table of float32 blobs per embedding identity,
/// and <c>vector_collections</c> (each vector table's dimension).
/// </summary>
internal sealed partial class SQLiteStore : IDisposable
{
    internal const string VectorTablePrefix = "chunk_embeddings_";

    private readonly SQLiteVectorStoreOptions _options;
    private readonly Lock _gate = new();
    private string? _connectionString;
    private SqliteConnection? _memoryKeepAlive;

    public SQLiteStore(IOptions<SQLiteVectorStoreOptions> options)
    {
        _options = options.Value;
    }

    public SQLiteVectorStoreOptions Options => _options;

    /// <summary>The database file's path, or null while the store runs in memory.</summary>
    public string? DatabaseFile => _memoryKeepAlive is null ? Path.GetFullPath(_options.DatabasePath) : null;

    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(ConnectionString());
        connection.Open();
        if (_options.WalAutocheckpoint is int pages)
        {
            Execute(connection, $"PRAGMA wal_autocheckpoint={pages};");
        }
        return connection;
    }

    private string ConnectionString()
    {
        lock (_gate)
        {
            if (_connectionString is not null)
            {
                return _connectionString;
            }

            try
            {
                var file = Path.GetFullPath(_options.DatabasePath);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var connectionString = new SqliteConnectionStringBuilder { DataSource = file }.ToString();
                using var connection = new SqliteConnection(connectionString);
                connection.Open();
                Execute(connection, "PRAGMA journal_mode=WAL;");
                CreateSchema(connection);
                _connectionString = connectionString;
            }
            catch (Exception) when (_options.FallbackToInMemoryOnError)
            {
                var connectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = "fluxindex-" + Guid.NewGuid().ToString("N"),
                    Mode = SqliteOpenMode.Memory,
                    Cache = SqliteCacheMode.Shared,
                }.ToString();
                _memoryKeepAlive = new SqliteConnection(connectionString);
                _memoryKeepAlive.Open();
                CreateSchema(_memoryKeepAlive);
                _connectionString = connectionString;
            }
            return _connectionString;
        }
    }

    private static void CreateSchema(SqliteConnection connection) => Execute(connection, """
        CREATE TABLE IF NOT EXISTS chunks(
            id TEXT PRIMARY KEY, doc_hash TEXT NOT NULL, source_path TEXT NOT NULL,
            chunk_index INTEGER NOT NULL, content TEXT NOT NULL, metadata TEXT);
        CREATE INDEX IF NOT EXISTS ix_chunks_doc ON chunks(doc_hash);
        CREATE VIRTUAL TABLE IF NOT EXISTS chunks_fts USING fts5(content, chunk_id UNINDEXED, doc_hash UNINDEXED);
        CREATE TABLE IF NOT EXISTS vector_collections(name TEXT PRIMARY KEY, dimension INTEGER NOT NULL);
        """);

    internal static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    internal static string VectorTable(string fingerprint)
        => Fingerprint().IsMatch(fingerprint)
            ? VectorTablePrefix + fingerprint
            : throw new ArgumentException($"'{fingerprint}' is not an embedding fingerprint", nameof(fingerprint));

    internal static IReadOnlyList<string> VectorTables(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT name FROM sqlite_master WHERE type = 'table' AND name GLOB '{VectorTablePrefix}*'";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }
        return names;
    }

    /// <summary>Replaces everything stored for one document: its chunks, keyword rows, and vectors
    /// (old vectors go from every identity's table; new ones land in <paramref name="identity"/>'s).</summary>
    public void WriteDocument(string documentHash, IReadOnlyList<StoredChunk> chunks, IReadOnlyList<float[]>? vectors, EmbeddingIdentity? identity)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        DeleteDocument(connection, transaction, documentHash);

        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO chunks(id, doc_hash, source_path, chunk_index, content, metadata) VALUES($id, $doc, $path, $index, $content, $metadata);
                INSERT INTO chunks_fts(content, chunk_id, doc_hash) VALUES($content, $id, $doc);
                """;
            foreach (var chunk in chunks)
            {
                insert.Parameters.Clear();
                insert.Parameters.AddWithValue("$id", chunk.Id);
                insert.Parameters.AddWithValue("$doc", documentHash);
                insert.Parameters.AddWithValue("$path", chunk.SourcePath);
                insert.Parameters.AddWithValue("$index", chunk.Index);
                insert.Parameters.AddWithValue("$content", chunk.Content);
                insert.Parameters.AddWithValue("$metadata", JsonSerializer.Serialize(chunk.Metadata));
                insert.ExecuteNonQuery();
            }
        }

        if (vectors is not null && identity is not null && vectors.Count > 0)
        {
            var table = VectorTable(identity.Fingerprint);
            Execute(connection, $"""
                CREATE TABLE IF NOT EXISTS {table}(chunk_id TEXT PRIMARY KEY, doc_hash TEXT NOT NULL, embedding BLOB NOT NULL, revision TEXT);
                CREATE INDEX IF NOT EXISTS ix_{table}_doc ON {table}(doc_hash);
                INSERT OR IGNORE INTO vector_collections(name, dimension) VALUES('{table}', {vectors[0].Length});
                """, transaction);
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = $"INSERT INTO {table}(chunk_id, doc_hash, embedding, revision) VALUES($id, $doc, $vector, $revision)";
            for (var i = 0; i < chunks.Count; i++)
            {
                insert.Parameters.Clear();
                insert.Parameters.AddWithValue("$id", chunks[i].Id);
                insert.Parameters.AddWithValue("$doc", documentHash);
                insert.Parameters.AddWithValue("$vector", MemoryMarshal.AsBytes(vectors[i].AsSpan()).ToArray());
                insert.Parameters.AddWithValue("$revision", (object?)identity.VectorSpaceRevision ?? DBNull.Value);
                insert.ExecuteNonQuery();
            }
        }

        transaction.Commit();
        Checkpoint(connection);
    }

    public void DeleteDocument(string documentHash)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        DeleteDocument(connection, transaction, documentHash);
        transaction.Commit();
        Checkpoint(connection);
    }

    private static void DeleteDocument(SqliteConnection connection, SqliteTransaction transaction, string documentHash)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$doc", documentHash);
        foreach (var sql in VectorTables(connection, transaction).Select(t => $"DELETE FROM {t} WHERE doc_hash = $doc")
            .Append("DELETE FROM chunks_fts WHERE doc_hash = $doc")
            .Append("DELETE FROM chunks WHERE doc_hash = $doc"))
        {
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>With automatic checkpoints off, each write is followed by a passive checkpoint so the WAL stays small.</summary>
    private void Checkpoint(SqliteConnection connection)
    {
        if (_options.WalAutocheckpoint == 0 && _memoryKeepAlive is null)
        {
            Execute(connection, "PRAGMA wal_checkpoint(PASSIVE);");
        }
    }

    public IReadOnlyList<StoredChunk> GetChunks(IEnumerable<string> ids)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, doc_hash, source_path, chunk_index, content, metadata FROM chunks WHERE id = $id";
        var id = command.Parameters.Add("$id", SqliteType.Text);
        var chunks = new List<StoredChunk>();
        foreach (var value in ids)
        {
            id.Value = value;
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                chunks.Add(ReadChunk(reader));
            }
        }
        return chunks;
    }

    public IReadOnlyList<StoredChunk> GetDocumentChunks(string documentHash)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, doc_hash, source_path, chunk_index, content, metadata FROM chunks WHERE doc_hash = $doc ORDER BY chunk_index";
        command.Parameters.AddWithValue("$doc", documentHash);
        using var reader = command.ExecuteReader();
        var chunks = new List<StoredChunk>();
        while (reader.Read())
        {
            chunks.Add(ReadChunk(reader));
        }
        return chunks;
    }

    private static StoredChunk ReadChunk(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetString(4),
        reader.IsDBNull(5) ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(5)) ?? []);

    /// <summary>Every vector in the fingerprint's table, with its chunk's document and source path.</summary>
    public IReadOnlyList<StoredVector> ReadVectors(string fingerprint)
    {
        var table = VectorTable(fingerprint);
        using var connection = Open();
        if (!VectorTables(connection).Contains(table))
        {
            return [];
        }
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT e.chunk_id, e.doc_hash, c.source_path, e.embedding FROM {table} e JOIN chunks c ON c.id = e.chunk_id";
        using var reader = command.ExecuteReader();
        var vectors = new List<StoredVector>();
        while (reader.Read())
        {
            var bytes = (byte[])reader.GetValue(3);
            vectors.Add(new StoredVector(reader.GetString(0), reader.GetString(1), reader.GetString(2), MemoryMarshal.Cast<byte, float>(bytes).ToArray()));
        }
        return vectors;
    }

    /// <summary>Keyword matches (FTS5, any query term), best first, with the bm25 rank folded to 0..1.</summary>
    public IReadOnlyList<(string ChunkId, string SourcePath, float Score)> MatchKeywords(IEnumerable<string> terms)
    {
        var query = MatchQuery(terms);
        if (query.Length == 0)
        {
            return [];
        }
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT s.chunk_id, c.source_path, s.rank
            FROM (SELECT chunk_id, rank FROM chunks_fts WHERE chunks_fts MATCH $query) s
            JOIN chunks c ON c.id = s.chunk_id
            ORDER BY s.rank
            """;
        command.Parameters.AddWithValue("$query", query);
        using var reader = command.ExecuteReader();
        var matches = new List<(string, string, float)>();
        while (reader.Read())
        {
            var relevance = Math.Max(0, -reader.GetDouble(2));
            matches.Add((reader.GetString(0), reader.GetString(1), (float)(relevance / (1 + relevance))));
        }
        return matches;
    }

    public int DocumentFrequency(string term)
    {
        var query = MatchQuery([term]);
        if (query.Length == 0)
        {
            return 0;
        }
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(DISTINCT doc_hash) FROM chunks_fts WHERE chunks_fts MATCH $query";
        command.Parameters.AddWithValue("$query", query);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>Terms as quoted FTS5 strings joined by OR, so no term is read as query syntax.</summary>
    private static string MatchQuery(IEnumerable<string> terms)
        => string.Join(" OR ", terms.Where(t => t.Length > 0).Distinct().Select(t => "\"" + t.Replace("\"", "\"\"") + "\""));

    public HashSet<string> KeywordIds(string documentHash)
        => Ids("SELECT chunk_id FROM chunks_fts WHERE doc_hash = $doc", documentHash);

    /// <summary>The document's chunk ids in the fingerprint's vector table (empty when the table is missing).</summary>
    public HashSet<string> VectorIds(string fingerprint, string documentHash)
    {
        var table = VectorTable(fingerprint);
        using var connection = Open();
        return VectorTables(connection).Contains(table)
            ? Ids($"SELECT chunk_id FROM {table} WHERE doc_hash = $doc", documentHash)
            : [];
    }

    private HashSet<string> Ids(string sql, string documentHash)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$doc", documentHash);
        using var reader = command.ExecuteReader();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }
        return ids;
    }

    /// <summary>Makes a document's keyword rows exactly <paramref name="ids"/>, from the stored chunk text.
    /// Returns the rows written and removed.</summary>
    public (int Written, int Removed) RewriteKeywordRows(string documentHash, IReadOnlySet<string> ids)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$doc", documentHash);
        command.CommandText = "SELECT COUNT(*) FROM chunks_fts WHERE doc_hash = $doc";
        var removed = Convert.ToInt32(command.ExecuteScalar());
        command.CommandText = "DELETE FROM chunks_fts WHERE doc_hash = $doc";
        command.ExecuteNonQuery();

        command.CommandText = "INSERT INTO chunks_fts(content, chunk_id, doc_hash) SELECT content, id, doc_hash FROM chunks WHERE id = $id";
        var id = command.Parameters.Add("$id", SqliteType.Text);
        var written = 0;
        foreach (var value in ids)
        {
            id.Value = value;
            written += command.ExecuteNonQuery();
        }
        transaction.Commit();
        Checkpoint(connection);
        return (written, removed);
    }

    public long Count(string table)
    {
        using var connection = Open();
        if (table.StartsWith(VectorTablePrefix, StringComparison.Ordinal) && !VectorTables(connection).Contains(table))
        {
            return 0;
        }
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT(*) FROM {table}";
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void Dispose()
    {
        _memoryKeepAlive?.Dispose();
    }

    [GeneratedRegex("^[0-9a-f]{8}$")]
    private static partial Regex Fingerprint();
}
