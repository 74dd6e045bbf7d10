// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
namespace FluxIndex.Storage.SQLite;

/// <summary>Where and how the SQLite store keeps chunks, keyword rows and vectors.</summary>
public sealed class SQLiteVectorStoreOptions
{
    public string DatabasePath { get; set; } = "fluxindex.db";

    /// <summary>The vector dimension of the active embedding identity.</summary>
    public int VectorDimension { get; set; } = 384;

    /// <summary>Accepted for compatibility; vectors are stored as blobs and compared in process (no sqlite-vec).</summary>
    public bool UseSQLiteVec { get; set; }

    /// <summary>Accepted for compatibility; the schema is always created with CREATE ... IF NOT EXISTS.</summary>
    public bool AutoMigrate { get; set; } = true;

    /// <summary>When the database file cannot be opened, keep everything in memory for this process.</summary>
    public bool FallbackToInMemoryOnError { get; set; }

    /// <summary>The fingerprint of the active embedding identity until one is bound.</summary>
    public string? EmbeddingFingerprint { get; set; }

    /// <summary>SQLite's wal_autocheckpoint; 0 turns it off and the store checkpoints after each write instead.</summary>
    public int? WalAutocheckpoint { get; set; }
}
