using System.Collections.Frozen;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DalraDex.Mcp.Diagnostics;

/// <summary>
/// Result of an embedding-dim drift check. <see cref="HasDrift"/> is true when the
/// vault's existing vector dimension disagrees with the embedder's configured
/// dimension; the host treating that as fatal is the difference between a clear
/// boot-time error and silent dim_indeterminate rows in <c>hs_list_sources</c>.
/// </summary>
/// <param name="Disposition">
/// Whether this disagreement is recoverable in place (re-indexing into a
/// dimension-clean table) or would make the host lie about its own corpus — see
/// <see cref="DriftDisposition"/>.
/// </param>
public sealed record DriftResult(
    bool HasDrift,
    IReadOnlyList<int> ExistingDims,
    int CurrentDim,
    string? Message,
    DriftDisposition Disposition = DriftDisposition.None);

/// <summary>
/// Enumerates <c>chunk_embeddings_*</c> tables in the vault's SQLite file and
/// compares leading dim from the name suffix to the configured embedder
/// dimension. Used by <see cref="EmbeddingDimDriftHostedService"/>; exposed as a
/// static type for test isolation.
/// </summary>
public static class EmbeddingDimDriftDetector
{
    /// <summary>
    /// Pure decision logic, separated from the SQL enumeration for testability.
    /// </summary>
    /// <remarks>
    /// <h5>When <paramref name="existingDims"/> is empty</h5>
    /// <para>
    /// Fresh vault (no chunk_embeddings tables at all). Return no-drift immediately
    /// so the embedder's creation-path scan is not double-tripped at startup.
    /// </para>
    ///
    /// <h5>When <paramref name="currentDim"/> is 0 or negative</h5>
    /// <para>
    /// The configured embedder dimension was never set (pre-first-run or model
    /// registry missing the spec). Return drift with a "dimension is not configured"
    /// message and disposition <see cref="DriftDisposition.Misconfigured"/>: an
    /// unset setting is a configuration bug distinct from "the embedder changed
    /// under a loaded index."
    /// </para>
    ///
    /// <h5>When at least one element of <paramref name="existingDims"/> differs from
    /// <paramref name="currentDim"/></h5>
    /// <para>
    /// True drift: at least one chunk_embeddings table's dimension does not match
    /// the currently-configured embedder. sqlite-vector will reject queries with
    /// "DB vector does not match 1536 requested (768)" without this guard.
    /// </para>
    /// <para>
    /// Single existing-dim drift (e.g. 768 → 1536): disposition
    /// <see cref="DriftDisposition.Recoverable"/>. <see cref="DocumentSourcing.EmbedderDimRecoveryHostedService"/>
    /// performs the recovery, and the host starts rather than stopping.
    /// </para>
    /// <para>
    /// Multi-existing-dim drift (mixed state — e.g. 384 + 768 present while
    /// the embedder is at 1536): disposition <see cref="DriftDisposition.Fatal"/>. There is
    /// no single set of documents to rebuild from, so recovery cannot resolve it; Filer stops.
    /// </para>
    /// </remarks>
    public static DriftResult CheckDrift(
        IReadOnlyCollection<int> existingDims,
        int currentDim)
    {
        ArgumentNullException.ThrowIfNull(existingDims);

        // Checked before currentDim, so a fresh vault passes even when no dimension is configured.
        if (existingDims.Count == 0)
        {
            return new DriftResult(
                HasDrift: false,
                ExistingDims: Array.Empty<int>(),
                CurrentDim: currentDim,
                Message: null);
        }

        if (currentDim <= 0)
        {
            string existing = string.Join(", ", existingDims
                .Order()
                .Select(d => d.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return new DriftResult(
                HasDrift: true,
                ExistingDims: existingDims.Order().ToArray(),
                CurrentDim: currentDim,
                Message:
                    $"The embedding dimension is not configured (read {currentDim}). The knowledge base " +
                    $"holds vectors at dimension(s) {{ {existing} }}. This is a configuration problem " +
                    $"rather than a knowledge-base problem — set the embedding model before restarting.",
                Disposition: DriftDisposition.Misconfigured);
        }

        // All tables at the current dimension means no drift, however many tables there are.
        var nonMatching = existingDims.Where(d => d != currentDim).Order().ToArray();
        if (nonMatching.Length == 0)
        {
            return new DriftResult(
                HasDrift: false,
                ExistingDims: existingDims.Order().ToArray(),
                CurrentDim: currentDim,
                Message: null);
        }

        // Includes the dimension that matches currentDim. It is used only in the Fatal message.
        var distinctExisting = existingDims.Distinct().Order().ToArray();
        string driftDetail = string.Join(", ", nonMatching.Select(d =>
            d.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        // Single means one distinct non-matching dimension, and tables already at currentDim do
        // not count. So {768, 1536} at 1536 is Recoverable, {384, 768} at 1536 is Fatal, and two
        // tables both at 768 are still Recoverable.
        if (nonMatching.Distinct().Count() == 1)
        {
            // Single drift: re-indexable in place. The host starts; recovery rebuilds the
            // derived embedding tables to the new dimension.
            return new DriftResult(
                HasDrift: true,
                ExistingDims: existingDims.Order().ToArray(),
                CurrentDim: currentDim,
                Message:
                    $"The embedding model changed (the knowledge base was built at dimension {driftDetail}, and is now set to {currentDim}). Existing documents are being " +
                    $"re-indexed in the background and will return to search as that finishes.",
                Disposition: DriftDisposition.Recoverable);
        }

        string allDims = string.Join(", ", distinctExisting.Select(d =>
            d.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return new DriftResult(
            HasDrift: true,
            ExistingDims: existingDims.Order().ToArray(),
            CurrentDim: currentDim,
            Message:
                $"The knowledge base holds vectors from more than one embedding model (dimensions " +
                $"{{ {allDims} }}, now configured for {currentDim}). Re-indexing cannot resolve this " +
                $"on its own, because there is no single set of documents to rebuild from. Filer has stopped rather than write into a mixed state.",
            Disposition: DriftDisposition.Fatal);
    }

    /// <summary>
    /// Queries the live SQLite connection for <c>chunk_embeddings_*</c> tables
    /// and returns the dimensions of those holding rows. Dimension comes from the
    /// table name's <c>_&lt;dim&gt;</c> suffix when present. If the name carries no
    /// suffix, the table's DDL is read via <c>sqlite_master.sql</c> and the
    /// embedder dimension is sniffed from the vec0 column's <c>FLOAT[N]</c>
    /// declaration.
    /// </summary>
    public static async Task<int[]> EnumerateExistingDimsAsync(
        SqliteConnection connection,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Only a closed connection is opened, and it is left open for the caller.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(ct);
        }

        using var cmd = connection.CreateCommand();
        // Fetch both name and sql: we parse the dim from the suffix first, then
        // fall back to the DDL declaration for unsuffixed vec0 vtab backings.
        cmd.CommandText =
            "SELECT name, sql FROM sqlite_master WHERE type='table' AND name LIKE 'chunk_embeddings_%'";

        // Read fully before any counting, because the counts run on the same connection.
        var tableEntries = new List<(string Name, string? Sql)>();
        using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                tableEntries.Add((
                    reader.GetString(0),
                    reader.IsDBNull(1) ? null : reader.GetString(1)));
            }
        }

        var dims = new List<int>();
        foreach (var (name, sql) in tableEntries)
        {
            // Preferred: dim is encoded in the table name suffix.
            const string Prefix = "chunk_embeddings_";
            // In LIKE, '_' matches any one character and SQLite ignores ASCII case, so the slice
            // relies only on the length the pattern guarantees. Shadow tables such as
            // {name}_rowids also match. Their suffix does not parse, so they count only if their
            // own DDL declares FLOAT[N].
            string suffix = name[Prefix.Length..];

            int dim;
            if (!int.TryParse(suffix, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out dim))
            {
                // Fallback: sniff dim from the vec0 column declaration.
                if (sql is null) continue;
                // Only the first FLOAT[N] in the DDL is taken.
                var m = Regex.Match(sql, @"\bFLOAT\[(\d+)\]", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                dim = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }

            // Tables with no rows are left out, so an emptied table at an old dimension raises no
            // drift.
            int rowCount = await GetRowCountAsync(connection, name, ct);
            if (rowCount > 0)
            {
                dims.Add(dim);
            }
        }
        return dims.Order().ToArray();
    }

    /// <summary>
    /// Returns the row count for <paramref name="tableName"/>, falling
    /// back to the <c>{tableName}_rowids</c> shadow table when the named table
    /// cannot be counted. A missing count is treated as zero — an orphaned dim entry the
    /// detector should ignore for drift determination.
    /// </summary>
    private static async Task<int> GetRowCountAsync(
        SqliteConnection connection,
        string tableName,
        CancellationToken ct)
    {
        // Doubling ']' escapes it inside SQLite's bracket quoting, so a ']' in the name cannot
        // close the identifier early.
        string quotedName = tableName.Replace("]", "]]");
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM [" + quotedName + "]";
            object? result = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (SqliteException)
        {
            // The named table could not be counted; fall back to the
            // per-dim rowids shadow table which does hold the row inventory.
            try
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM [" + quotedName + "_rowids]";
                object? result = await cmd.ExecuteScalarAsync(ct);
                return Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (SqliteException)
            {
                // Both counts failing reads as zero, which keeps the table out of the dimensions.
                return 0;
            }
        }
    }
}
