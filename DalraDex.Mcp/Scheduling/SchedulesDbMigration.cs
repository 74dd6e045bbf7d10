/*
 * Moves rows from a legacy SQLite scheduled_tasks table into the working-agent store, then renames
 * the old database aside so later runs find nothing to do. MigrateAsync first checks whether a
 * folder_path column exists and reads every row into memory. Each row is then sorted: non-Active
 * rows count as dropped, Active rows without a folder are reported as orphans, and the rest get an
 * agent found or created for their folder plus one enabled schedule. A missing database yields
 * null.
 */
using System.Globalization;
using DalraDex.Mcp.WorkingAgent;
using Microsoft.Data.Sqlite;

namespace DalraDex.Mcp.Scheduling;

/// <summary>
/// One-shot migration from the pre-v0.14 `schedules.db` (scheduled_tasks table with
/// folder_path as a plain column) to the agent_records-backed agent/schedules.
/// </summary>
public static class SchedulesDbMigration
{
    public static async Task<SchedulesDbMigrationResult?> MigrateAsync(
        string schedulesDbPath,
        WorkingAgentStore workingAgentStore,
        CancellationToken ct = default)
    {
        // The file's absence marks a finished migration, since RenameAside moves it away; null
        // lets callers tell this apart from a run with zero rows.
        if (!File.Exists(schedulesDbPath))
        {
            return null; // Already migrated or virgin install
        }

        var result = new SchedulesDbMigrationResult();

        // Read legacy rows via Microsoft.Data.Sqlite
        var connString = $"Data Source={schedulesDbPath};Pooling=False";
        // With pooling off, closing the connection releases the file, which the rename at the end
        // needs.
        await using var conn = new SqliteConnection(connString);
        await conn.OpenAsync(ct);

        // Check if folder_path column exists (pre-v0.14 had it sometimes)
        bool hasFolderPathColumn;
        await using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "SELECT COUNT(*) FROM pragma_table_info('scheduled_tasks') WHERE name = 'folder_path';";
            hasFolderPathColumn = (long)(await probe.ExecuteScalarAsync(ct))! > 0;
        }

        var rows = new List<LegacyRow>();
        await using (var cmd = conn.CreateCommand())
        {
            var folderPathClause = hasFolderPathColumn ? ", folder_path" : "";
            // The optional column is appended after run_count, so folder_path sits at ordinal 7
            // when present.
            cmd.CommandText = """
                SELECT id, prompt, cron_expression, description, status, last_run_at, run_count{0}
                FROM scheduled_tasks;
                """.Replace("{0}", folderPathClause);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Ordinal 7 is read only when the probe found the column; otherwise the reader has
                // just seven columns.
                rows.Add(new LegacyRow(
                    Id: reader.GetString(0),
                    Prompt: reader.GetString(1),
                    CronExpression: reader.GetString(2),
                    Description: reader.IsDBNull(3) ? null : reader.GetString(3),
                    Status: reader.GetString(4),
                    LastRunAt: reader.IsDBNull(5) ? null : reader.GetString(5),
                    RunCount: reader.GetInt32(6),
                    FolderPath: hasFolderPathColumn && !reader.IsDBNull(7) ? reader.GetString(7) : null));
            }
        }

        foreach (var row in rows)
        {
            // 1. Drop inactive
            if (!string.Equals(row.Status, "Active", StringComparison.Ordinal))
            {
                result.Dropped++;
                continue;
            }

            // 2. Collect orphaned (no folder_path)
            if (string.IsNullOrWhiteSpace(row.FolderPath))
            {
                result.Orphaned.Add(new SchedulesDbMigrationResult.OrphanedTask
                {
                    Id = row.Id,
                    CronExpression = row.CronExpression,
                    PromptExcerpt = Excerpt(row.Prompt),
                });
                continue;
            }

            // 3. Create/get agent + add schedule
            var existing = await workingAgentStore.GetAgentByPathAsync(row.FolderPath, ct);
            var agent = existing ?? new WorkingAgentEntry { FolderPath = row.FolderPath };
            if (existing is null)
            {
                // A new agent is stored before the schedule that references its Id is added.
                await workingAgentStore.AddAgentAsync(agent, ct);
            }

            // The name keeps at most the first eight characters of the legacy id, so id "abc"
            // gives "Migrated schedule (abc)".
            var schedule = new AgentScheduleEntry
            {
                AgentId = agent.Id,
                Name = $"Migrated schedule ({row.Id[..Math.Min(8, row.Id.Length)]})",
                Description = row.Description,
                CronExpression = row.CronExpression,
                Prompt = row.Prompt,
                Enabled = true,
                TotalRuns = row.RunCount,
                LastRunAt = row.LastRunAt != null
                    ? DateTimeOffset.Parse(row.LastRunAt, CultureInfo.InvariantCulture)
                    : null,
            };
            await workingAgentStore.AddScheduleAsync(schedule, ct);
            result.Migrated++;
        }

        // Closing first keeps the database and its sidecar files from being held open during the
        // rename.
        await conn.CloseAsync();
        RenameAside(schedulesDbPath);
        return result;
    }

    private static void RenameAside(string schedulesDbPath)
    {
        // The main file and its WAL and shared-memory sidecars each get a .migrated suffix if
        // present, replacing any earlier .migrated copy.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var path = schedulesDbPath + suffix;
            if (File.Exists(path))
            {
                File.Move(path, path + ".migrated", overwrite: true);
            }
        }
    }

    private static string Excerpt(string prompt)
    {
        // A 100-character prompt becomes its first 80 characters plus "...", 83 in all.
        return prompt.Length <= 80 ? prompt : string.Concat(prompt.AsSpan(0, 80), "...");
    }

    private readonly record struct LegacyRow(
        string Id,
        string Prompt,
        string CronExpression,
        string? Description,
        string Status,
        string? LastRunAt,
        int RunCount,
        string? FolderPath);
}

/// <summary>
/// Every legacy row lands in exactly one of Migrated, Dropped or Orphaned, so the three together
/// account for all rows read.
/// </summary>
public sealed class SchedulesDbMigrationResult
{
    public int Migrated { get; set; }
    public int Dropped { get; set; }
    public List<OrphanedTask> Orphaned { get; } = [];

    public sealed class OrphanedTask
    {
        public required string Id { get; init; }
        public required string CronExpression { get; init; }
        public required string PromptExcerpt { get; init; }
    }
}
