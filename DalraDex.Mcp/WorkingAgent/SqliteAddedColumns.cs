namespace DalraDex.Mcp.WorkingAgent;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

/// <summary>
/// Adds columns to an existing table without rebuilding it.
/// </summary>
internal static class SqliteAddedColumns
{
    // Keyed on the full path, case-insensitively on Windows, where `Data` and `data` are the
    // same directory, and case-sensitively elsewhere, where they are two.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// Runs the schema step for one database one caller at a time within this process.
    ///
    /// The key is the resolved path, so two callers reaching the same file through
    /// different spellings of its path still share one gate.
    /// </summary>
    public static async Task InitializeAsync(
        string databasePath,
        Func<Task> initialize,
        CancellationToken ct)
    {
        // Gates are never removed, so one semaphore per resolved path lives for the rest of the
        // process. GetOrAdd keeps a single stored semaphore even if two callers race to create it.
        var gate = Gates.GetOrAdd(Path.GetFullPath(databasePath), _ => new SemaphoreSlim(1, 1));

        // The wait is outside the try, so a cancellation before the gate is taken throws without
        // calling Release.
        await gate.WaitAsync(ct);
        try
        {
            await initialize();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <param name="tables">Each table with the columns it must have, stated explicitly
    /// rather than inferred from the schema.</param>
    public static async Task EnsureAsync(
        SqliteConnection conn,
        IEnumerable<(string Table, (string Name, string Ddl)[] Columns)> tables,
        CancellationToken ct)
    {
        // The tables are listed once because they are checked twice, before and inside the
        // transaction.
        var plan = tables.ToList();

        // This first check takes no write lock, so the usual case of nothing to add stays cheap.
        var missing = await MissingAsync(conn, plan, tx: null, ct);
        if (missing.Count == 0)
        {
            return;
        }

        // Check again inside a write transaction, so that another process migrating the same
        // file at the same time is waited for, and the loser finds nothing left to add instead
        // of failing on the ALTER.
        var tx = conn.BeginTransaction(deferred: false);
        try
        {
            foreach (var change in await MissingAsync(conn, plan, tx, ct))
            {
                var (table, name, ddl) = change;
                await using var alter = conn.CreateCommand();
                alter.Transaction = tx;
                // Table, column and DDL are spliced in as text rather than parameters, so callers
                // must pass fixed identifiers.
                alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {name} {ddl}";
                await alter.ExecuteNonQueryAsync(ct);
            }

            // If any ALTER throws, the commit is skipped and disposing rolls back, so no column
            // from this call is added.
            await tx.CommitAsync(ct);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    private static async Task<List<(string Table, string Name, string Ddl)>> MissingAsync(
        SqliteConnection conn,
        IReadOnlyCollection<(string Table, (string Name, string Ddl)[] Columns)> tables,
        SqliteTransaction? tx,
        CancellationToken ct)
    {
        var missing = new List<(string, string, string)>();

        foreach (var (table, columns) in tables)
        {
            // SQLite treats column names case-insensitively, so "Name" already satisfies "name".
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await using var info = conn.CreateCommand();
            info.Transaction = tx;
            info.CommandText = "PRAGMA table_info(" + table + ")";
            await using (var reader = await info.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    // table_info yields one row per column and none for a table that does not
                    // exist. In that case every listed column counts as missing.
                    existing.Add(reader.GetString(reader.GetOrdinal("name")));
                }
            }

            missing.AddRange(columns
                .Where(c => !existing.Contains(c.Name))
                .Select(c => (table, c.Name, c.Ddl)));
        }

        return missing;
    }
}
