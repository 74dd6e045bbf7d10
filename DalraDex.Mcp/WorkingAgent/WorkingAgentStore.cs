using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// SQLite-backed store for working agents, their schedules and execution history.
/// </summary>
public sealed partial class WorkingAgentStore
{
    /// <summary>
    /// Built once from the database path. Every method opens a fresh connection from it and
    /// disposes that connection before returning, so no connection is shared between calls.
    /// </summary>
    private readonly string _connectionString;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Set only after CreateSchemaAsync finishes without throwing. If a schema step fails, the flag
    /// stays false and the next call runs the whole setup again.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Kept apart from the connection string because SqliteAddedColumns.InitializeAsync is handed
    /// the file path itself.
    /// </summary>
    private readonly string _dbPath;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkingAgentStore"/> class.
    /// </summary>
    /// <param name="dataPath">The base data directory where the database will be stored.</param>
    /// <param name="logger">The logger. When omitted, a no-op logger is used, which keeps the constructor backward-compatible for callers (tests, other apps) that predate the logger.</param>
    public WorkingAgentStore(string dataPath, Microsoft.Extensions.Logging.ILogger<WorkingAgentStore>? logger = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkingAgentStore>.Instance;
        // For a dataPath of "/srv/data" this gives "/srv/data/working-agents.db". Nothing is
        // opened or created here; the file first appears when EnsureCreatedAsync runs.
        _dbPath = Path.Combine(dataPath, "working-agents.db");
        _connectionString = $"Data Source={_dbPath}";
    }

    /// <summary>
    /// Ensures the database is created and initialized.
    /// </summary>
    public async Task EnsureCreatedAsync(CancellationToken ct = default)
    {
        // Fast path: once the schema exists, each public method pays only this flag check before
        // it opens its own connection.
        if (_initialized)
        {
            return;
        }

        // The schema work runs inside a callback that is handed to
        // SqliteAddedColumns.InitializeAsync together with the database path. This method only
        // supplies that callback and the cancellation token.
        await SqliteAddedColumns.InitializeAsync(_dbPath, async () =>
        {
            // Checked again inside the callback because a caller can pass the outer check before
            // another call sets the flag. If the callback runs after that, the schema step is
            // skipped.
            if (_initialized)
            {
                return;
            }

            await CreateSchemaAsync(ct);
            // Raised only after both the DDL batch and the column top-up succeed. An exception
            // from CreateSchemaAsync propagates past this line and leaves the flag false.
            _initialized = true;
        }, ct);
    }

    /// <summary>
    /// Runs the whole DDL batch as one command, then adds to an older database the columns listed
    /// in AddedColumns. Both steps use the same open connection.
    /// </summary>
    private async Task CreateSchemaAsync(CancellationToken ct)
    {
        // This single connection carries both the CREATE batch and the added-columns step that
        // follows it.
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Every CREATE uses IF NOT EXISTS, so running the batch on an existing database leaves its
        // tables and rows alone. SQLite stores the WAL journal mode in the database file.
        // Timestamps are TEXT columns, and the writers in this class fill them with round-trip "O"
        // strings.
        cmd.CommandText = @"
PRAGMA journal_mode=WAL;

CREATE TABLE IF NOT EXISTS working_agents (
    id TEXT PRIMARY KEY,
    folder_path TEXT NOT NULL UNIQUE,
    display_name TEXT,
    status TEXT NOT NULL DEFAULT 'Active',
    created_at TEXT NOT NULL,
    last_triggered_at TEXT,
    total_runs INTEGER NOT NULL DEFAULT 0,
    session_id TEXT
);

CREATE TABLE IF NOT EXISTS agent_schedules (
    id TEXT PRIMARY KEY,
    agent_id TEXT NOT NULL,
    name TEXT NOT NULL,
    description TEXT,
    cron_expression TEXT NOT NULL,
    enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    last_run_at TEXT,
    next_run_at TEXT,        -- unused since cycle-1431: AgentScheduleEntry.NextRunAt comes from the armed timer
    total_runs INTEGER NOT NULL DEFAULT 0,
    last_run_status TEXT,
    last_run_duration_ms INTEGER,
    prompt TEXT,
    missed_runs INTEGER NOT NULL DEFAULT 0,
    missed_first_due_at TEXT,
    origin TEXT,
    UNIQUE(agent_id, name),
    FOREIGN KEY (agent_id) REFERENCES working_agents(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS agent_executions (
    id TEXT PRIMARY KEY,
    agent_id TEXT NOT NULL,
    triggered_at TEXT NOT NULL,
    completed_at TEXT,
    status TEXT NOT NULL DEFAULT 'Running',
    trigger_type TEXT NOT NULL,
    schedule_name TEXT,
    trigger_files TEXT,
    actions_taken TEXT,
    tools_called TEXT,
    tool_calls TEXT,
    tokens_used INTEGER,
    duration_ms INTEGER,
    retry_count INTEGER NOT NULL DEFAULT 0,
    session_id TEXT,
    warning TEXT,
    failure_message TEXT,
    warning_code TEXT,
    files_written TEXT,
    rerouted_from TEXT,
    answered_by TEXT,
    sent TEXT,
    fact_mismatches TEXT,
    FOREIGN KEY (agent_id) REFERENCES working_agents(id) ON DELETE CASCADE
);

-- SCHEDULE-MISFIRE-1: small host facts that outlive a restart (the scheduler's ""still running at"" mark).
CREATE TABLE IF NOT EXISTS host_state (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_executions_agent ON agent_executions(agent_id, triggered_at DESC);
CREATE INDEX IF NOT EXISTS idx_schedules_agent ON agent_schedules(agent_id);";

        // One ExecuteNonQueryAsync call runs the statements of the batch in the order they appear
        // in the command text.
        await cmd.ExecuteNonQueryAsync(ct);

        // Columns the current code reads that an older database is missing, added in place so
        // an upgrading installation does not have to delete its execution history.
        await SqliteAddedColumns.EnsureAsync(conn, AddedColumns, ct);
    }

    /// <summary>
    /// Each entry pairs a table with columns that also appear in the CREATE TABLE text above. A
    /// fresh database gets them from the CREATE, and an older one gets them through EnsureAsync, so
    /// a new column must be added in both places. Every NOT NULL entry carries a DEFAULT, which
    /// SQLite requires before it adds such a column to a table that already has rows.
    /// </summary>
    internal static readonly (string Table, (string Name, string Definition)[] Columns)[] AddedColumns =
    [
        ("agent_executions",
        [
            ("retry_count", "INTEGER NOT NULL DEFAULT 0"),
            ("session_id", "TEXT"),
            ("tools_called", "TEXT"),
            ("tool_calls", "TEXT"),
            ("warning", "TEXT"),
            ("failure_message", "TEXT"),
            ("warning_code", "TEXT"),
            // WorkingAgentRunners outcome report
            ("files_written", "TEXT"),
            ("rerouted_from", "TEXT"),
            ("answered_by", "TEXT"),
            // The outbound tools a run actually ran (a JSON list of OutboundSend)
            ("sent", "TEXT"),
            // The runner's grounding check (a JSON list of unverified spans)
            ("fact_mismatches", "TEXT"),
        ]),
        ("agent_schedules",
        [
            ("prompt", "TEXT"),
            // How many scheduled runs a night of downtime would have fired
            ("missed_runs", "INTEGER NOT NULL DEFAULT 0"),
            ("missed_first_due_at", "TEXT"),
            // The builder's unbuilt cards persist as origin=ui-builder schedules
            ("origin", "TEXT"),
        ]),
    ];

    /// <summary>
    /// Adds a new working agent.
    /// </summary>
    public async Task AddAgentAsync(WorkingAgentEntry agent, CancellationToken ct = default)
    {
        // Each public method begins with this call, so callers never have to create the schema
        // themselves first.
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // An id that already exists breaks the primary key, and a folder_path that already exists
        // breaks its UNIQUE constraint; either one makes ExecuteNonQueryAsync throw. The
        // constraint compares raw text, so an equivalent path spelled differently passes it. The
        // normalized comparison in GetAgentByPathAsync covers that case.
        cmd.CommandText = @"INSERT INTO working_agents (id, folder_path, display_name, status, created_at, last_triggered_at, total_runs, session_id)
VALUES (@id, @folderPath, @displayName, @status, @createdAt, @lastTriggeredAt, @totalRuns, @sessionId);";

        cmd.Parameters.AddWithValue("@id", agent.Id);
        cmd.Parameters.AddWithValue("@folderPath", agent.FolderPath);
        // Null optional values are passed as DBNull.Value so that the column receives SQL NULL.
        cmd.Parameters.AddWithValue("@displayName", (object?)agent.DisplayName ?? DBNull.Value);
        // The enum name is stored as text, for example "Active". ReadAgent parses that text back
        // with Enum.Parse, and GetArmableAgentsAsync matches the same literals in SQL.
        cmd.Parameters.AddWithValue("@status", agent.Status.ToString());
        // The round-trip "O" format keeps the offset and seven fractional digits. ReadAgent's
        // DateTimeOffset.Parse therefore restores the same instant, and values with the same
        // offset sort as text in time order.
        cmd.Parameters.AddWithValue("@createdAt", agent.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@lastTriggeredAt", (object?)agent.LastTriggeredAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@totalRuns", agent.TotalRuns);
        cmd.Parameters.AddWithValue("@sessionId", (object?)agent.SessionId ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Gets a working agent by ID.
    /// </summary>
    public async Task<WorkingAgentEntry?> GetAgentAsync(string id, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM working_agents WHERE id = @id;";
        cmd.Parameters.AddWithValue("@id", id);

        // await using disposes in reverse order of declaration, so the reader closes before the
        // command and the connection.
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // A missing id returns null instead of throwing. Because id is the primary key, at most
        // one row can match.
        return await reader.ReadAsync(ct) ? ReadAgent(reader) : null;
    }

    /// <summary>
    /// Gets a working agent by folder path.
    /// </summary>
    /// <remarks>
    /// Raw string equality is wrong here: Windows paths are case-insensitive, and
    /// <c>Path.GetFullPath("C:\a//b")</c> becomes <c>C:\a\b</c>. A trailing separator or a
    /// differently-cased drive letter would then fail to match and the caller would mint a second
    /// agent for the same folder. Compare normalized paths instead.
    /// </remarks>
    public async Task<WorkingAgentEntry?> GetAgentByPathAsync(string folderPath, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        // Normalized once, before the scan. Each stored path is normalized the same way inside the
        // loop, so both sides of the comparison go through NormalizeFolderPath.
        var target = NormalizeFolderPath(folderPath);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Working-agent counts are small, so scanning is cheaper than trusting the column.
        cmd.CommandText = "SELECT * FROM working_agents;";

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // The query has no ORDER BY, so rows arrive in no guaranteed order. The first row whose
        // normalized path matches is returned; if none match, the loop ends and null is returned.
        while (await reader.ReadAsync(ct))
        {
            var entry = ReadAgent(reader);
            // OrdinalIgnoreCase applies on every platform, so paths that differ only in letter
            // case count as the same folder even on a case-sensitive file system. Example on
            // Windows: a stored "C:/Work/Agent/" and a requested "c:\work\agent" normalize to
            // texts that differ only in case, so they match.
            if (string.Equals(NormalizeFolderPath(entry.FolderPath), target, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Canonicalizes a folder path for comparison: full path, forward slashes folded to the
    /// platform separator, trailing separators trimmed. Null and whitespace map to an empty
    /// string.
    /// Internal, not private, because cycle-1426's schedule-ownership index keys on the same
    /// equivalence class of agent folders and must normalize identically.
    /// </summary>
    internal static string NormalizeFolderPath(string? folderPath)
    {
        // Null, empty and whitespace-only input return "" before reaching Path.GetFullPath, which
        // would throw on them.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return string.Empty;
        }

        // Relative input is resolved against the process's current directory, so "agents/../a"
        // becomes an absolute path ending in "a". The same relative text can map to a different
        // folder if the current directory changes between calls.
        var full = Path.GetFullPath(folderPath);
        // On Windows this turns each '/' into '\'. On Unix both separator properties are '/', so
        // the replace has no effect there.
        var folded = full.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        // Removes every trailing separator; for example, "C:\work\agent\\" becomes
        // "C:\work\agent". This is what lets a path with a trailing slash compare equal to the
        // same path without one.
        return folded.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Gets all working agents.
    /// </summary>
    public async Task<List<WorkingAgentEntry>> GetAllAgentsAsync(CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Newest first. created_at holds round-trip text, so this is the text order of the stored
        // strings.
        cmd.CommandText = "SELECT * FROM working_agents ORDER BY created_at DESC;";

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // An empty table gives an empty list, never null.
        var agents = new List<WorkingAgentEntry>();
        while (await reader.ReadAsync(ct))
        {
            agents.Add(ReadAgent(reader));
        }
        return agents;
    }

    /// <summary>
    /// Gets the agents the scheduler arms one timer per schedule for: status Active or Error.
    /// A Paused agent's schedules stay disarmed until it is resumed, which is what Pause means.
    /// </summary>
    public async Task<List<WorkingAgentEntry>> GetArmableAgentsAsync(CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // These literals must match the enum names stored by ToString. Paused agents, and agents
        // with any other status, are left out.
        cmd.CommandText = "SELECT * FROM working_agents WHERE status IN ('Active', 'Error') ORDER BY created_at DESC;";

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var agents = new List<WorkingAgentEntry>();
        while (await reader.ReadAsync(ct))
        {
            agents.Add(ReadAgent(reader));
        }
        return agents;
    }

    /// <summary>
    /// Updates a working agent.
    /// </summary>
    public async Task UpdateAgentAsync(WorkingAgentEntry agent, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // created_at is not in the SET list, so it keeps its inserted value. Every listed column
        // is overwritten, so a null property clears what was stored. An id that matches no row
        // updates nothing and raises no error.
        cmd.CommandText = @"UPDATE working_agents
SET folder_path = @folderPath,
    display_name = @displayName,
    status = @status,
    last_triggered_at = @lastTriggeredAt,
    total_runs = @totalRuns,
    session_id = @sessionId
WHERE id = @id;";

        cmd.Parameters.AddWithValue("@id", agent.Id);
        cmd.Parameters.AddWithValue("@folderPath", agent.FolderPath);
        cmd.Parameters.AddWithValue("@displayName", (object?)agent.DisplayName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status", agent.Status.ToString());
        cmd.Parameters.AddWithValue("@lastTriggeredAt", (object?)agent.LastTriggeredAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@totalRuns", agent.TotalRuns);
        cmd.Parameters.AddWithValue("@sessionId", (object?)agent.SessionId ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deletes a working agent and all its schedules and executions.
    /// </summary>
    public async Task DeleteAgentAsync(string id, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        // An unknown id deletes nothing and does not throw. The explicit child deletes remove
        // schedules and executions whether or not SQLite applies the ON DELETE CASCADE on this
        // connection.
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Delete executions first (FK constraint)
        await using var delExec = conn.CreateCommand();
        delExec.CommandText = "DELETE FROM agent_executions WHERE agent_id = @id;";
        delExec.Parameters.AddWithValue("@id", id);
        await delExec.ExecuteNonQueryAsync(ct);

        // Delete schedules
        await using var delSched = conn.CreateCommand();
        delSched.CommandText = "DELETE FROM agent_schedules WHERE agent_id = @id;";
        delSched.Parameters.AddWithValue("@id", id);
        await delSched.ExecuteNonQueryAsync(ct);

        // Delete agent
        await using var delAgent = conn.CreateCommand();
        delAgent.CommandText = "DELETE FROM working_agents WHERE id = @id;";
        delAgent.Parameters.AddWithValue("@id", id);
        await delAgent.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Gets the raw value stored under a host-state key, or null when unset.
    /// The facts that must survive a restart, not the schedule rows.
    /// </summary>
    public async Task<string?> GetHostStateAsync(string key, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM host_state WHERE key = @key;";
        cmd.Parameters.AddWithValue("@key", key);
        // ExecuteScalarAsync yields null when no row matches. The value column is NOT NULL, so a
        // key that is present always yields a string.
        var value = await cmd.ExecuteScalarAsync(ct);
        return value as string;
    }

    /// <summary>
    /// Stores a value under a host-state key, replacing any earlier one.
    /// </summary>
    public async Task SetHostStateAsync(string key, string value, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // An upsert on the primary key. The first call for a key inserts a row; a later call with
        // the same key hits the conflict and overwrites value, so each key has at most one row.
        cmd.CommandText = "INSERT INTO host_state (key, value) VALUES (@key, @value) ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
        cmd.Parameters.AddWithValue("@key", key);
        cmd.Parameters.AddWithValue("@value", value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Adds a new schedule.
    /// </summary>
    public async Task AddScheduleAsync(AgentScheduleEntry schedule, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // next_run_at is not written here, so it stays NULL on every row this method inserts. A
        // second schedule with the same name for the same agent breaks UNIQUE(agent_id, name) and
        // throws; the same name under another agent is allowed.
        cmd.CommandText = @"INSERT INTO agent_schedules (id, agent_id, name, description, cron_expression, enabled, created_at, last_run_at, total_runs, last_run_status, last_run_duration_ms, prompt, missed_runs, missed_first_due_at, origin)
VALUES (@id, @agentId, @name, @description, @cronExpression, @enabled, @createdAt, @lastRunAt, @totalRuns, @lastRunStatus, @lastRunDurationMs, @prompt, @missedRuns, @missedFirstDueAt, @origin);";

        cmd.Parameters.AddWithValue("@id", schedule.Id);
        cmd.Parameters.AddWithValue("@agentId", schedule.AgentId);
        cmd.Parameters.AddWithValue("@name", schedule.Name);
        cmd.Parameters.AddWithValue("@description", (object?)schedule.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cronExpression", schedule.CronExpression);
        // Booleans are stored as 1 or 0. ReadSchedule turns any nonzero value back into true.
        cmd.Parameters.AddWithValue("@enabled", schedule.Enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("@createdAt", schedule.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@lastRunAt", (object?)schedule.LastRunAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@totalRuns", schedule.TotalRuns);
        cmd.Parameters.AddWithValue("@lastRunStatus", (object?)schedule.LastRunStatus ?? DBNull.Value);
        // A missing duration is stored as NULL rather than 0, so a run with no measured duration
        // stays distinct from a zero-millisecond run. ReadSchedule maps NULL back to null.
        cmd.Parameters.AddWithValue("@lastRunDurationMs", schedule.LastRunDurationMs.HasValue ? schedule.LastRunDurationMs.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@prompt", (object?)schedule.Prompt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@missedRuns", schedule.MissedRuns);
        cmd.Parameters.AddWithValue("@missedFirstDueAt", (object?)schedule.MissedFirstDueAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@origin", (object?)schedule.Origin ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Gets a schedule by ID.
    /// </summary>
    public async Task<AgentScheduleEntry?> GetScheduleAsync(string id, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM agent_schedules WHERE id = @id;";
        cmd.Parameters.AddWithValue("@id", id);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // A missing id yields null rather than an exception.
        return await reader.ReadAsync(ct) ? ReadSchedule(reader) : null;
    }

    /// <summary>
    /// Gets all schedules for an agent.
    /// </summary>
    public async Task<List<AgentScheduleEntry>> GetSchedulesByAgentAsync(string agentId, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Ordered by the created_at text, oldest first. An agent with no schedules gets an empty
        // list.
        cmd.CommandText = "SELECT * FROM agent_schedules WHERE agent_id = @agentId ORDER BY created_at;";
        cmd.Parameters.AddWithValue("@agentId", agentId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var schedules = new List<AgentScheduleEntry>();
        while (await reader.ReadAsync(ct))
        {
            schedules.Add(ReadSchedule(reader));
        }
        return schedules;
    }

    /// <summary>
    /// Updates a schedule.
    /// </summary>
    public async Task UpdateScheduleAsync(AgentScheduleEntry schedule, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // agent_id, created_at and origin are not in the SET list, so a schedule keeps the agent,
        // creation time and origin it was inserted with. An id that matches no row updates
        // nothing.
        cmd.CommandText = @"UPDATE agent_schedules
SET name = @name,
    description = @description,
    cron_expression = @cronExpression,
    enabled = @enabled,
    last_run_at = @lastRunAt,
    total_runs = @totalRuns,
    last_run_status = @lastRunStatus,
    last_run_duration_ms = @lastRunDurationMs,
    prompt = @prompt,
    missed_runs = @missedRuns,
    missed_first_due_at = @missedFirstDueAt
WHERE id = @id;";

        cmd.Parameters.AddWithValue("@id", schedule.Id);
        cmd.Parameters.AddWithValue("@name", schedule.Name);
        cmd.Parameters.AddWithValue("@description", (object?)schedule.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cronExpression", schedule.CronExpression);
        cmd.Parameters.AddWithValue("@enabled", schedule.Enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("@lastRunAt", (object?)schedule.LastRunAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@totalRuns", schedule.TotalRuns);
        cmd.Parameters.AddWithValue("@lastRunStatus", (object?)schedule.LastRunStatus ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@lastRunDurationMs", schedule.LastRunDurationMs.HasValue ? schedule.LastRunDurationMs.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@prompt", (object?)schedule.Prompt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@missedRuns", schedule.MissedRuns);
        cmd.Parameters.AddWithValue("@missedFirstDueAt", (object?)schedule.MissedFirstDueAt?.ToString("O") ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deletes a schedule.
    /// </summary>
    public async Task DeleteScheduleAsync(string id, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Removes only this schedule row. Executions that recorded its name in schedule_name are
        // left unchanged.
        cmd.CommandText = "DELETE FROM agent_schedules WHERE id = @id;";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Adds an execution record.
    /// </summary>
    public async Task AddExecutionAsync(AgentExecutionEntry execution, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Every column is written at insert, including the completion fields. A caller can insert
        // a finished run in one step, or insert a Running row and fill in the rest later through
        // UpdateExecutionAsync.
        cmd.CommandText = @"INSERT INTO agent_executions (id, agent_id, triggered_at, completed_at, status, trigger_type, schedule_name, trigger_files, actions_taken, tools_called, tool_calls, tokens_used, duration_ms, retry_count, session_id, warning, failure_message, warning_code, files_written, rerouted_from, answered_by, sent, fact_mismatches)
VALUES (@id, @agentId, @triggeredAt, @completedAt, @status, @triggerType, @scheduleName, @triggerFiles, @actionsTaken, @toolsCalled, @toolCalls, @tokensUsed, @durationMs, @retryCount, @sessionId, @warning, @failureMessage, @warningCode, @filesWritten, @reroutedFrom, @answeredBy, @sent, @factMismatches);";

        cmd.Parameters.AddWithValue("@id", execution.Id);
        cmd.Parameters.AddWithValue("@agentId", execution.AgentId);
        cmd.Parameters.AddWithValue("@triggeredAt", execution.TriggeredAt.ToString("O"));
        cmd.Parameters.AddWithValue("@completedAt", (object?)execution.CompletedAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status", execution.Status.ToString());
        cmd.Parameters.AddWithValue("@triggerType", execution.TriggerType);
        cmd.Parameters.AddWithValue("@scheduleName", (object?)execution.ScheduleName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@triggerFiles", (object?)execution.TriggerFiles ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@actionsTaken", (object?)execution.ActionsTaken ?? DBNull.Value);
        // Each of the four list properties goes through a serializer that returns DBNull.Value for
        // a null list. This keeps null and an empty list distinct: null is stored as NULL, and an
        // empty list as "[]".
        cmd.Parameters.AddWithValue("@toolsCalled", SerializeToolsCalled(execution.ToolsCalled));
        cmd.Parameters.AddWithValue("@toolCalls", SerializeToolCalls(execution.ToolCalls));
        // FilesWritten is a list of strings like ToolsCalled, so it reuses the same serializer
        // here and the same deserializer on read.
        cmd.Parameters.AddWithValue("@filesWritten", SerializeToolsCalled(execution.FilesWritten));
        cmd.Parameters.AddWithValue("@reroutedFrom", (object?)execution.ReroutedFrom ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@answeredBy", (object?)execution.AnsweredBy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sent", SerializeSent(execution.Sent));
        cmd.Parameters.AddWithValue("@factMismatches", SerializeFactMismatches(execution.FactMismatches));
        cmd.Parameters.AddWithValue("@tokensUsed", execution.TokensUsed.HasValue ? execution.TokensUsed.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@durationMs", execution.DurationMs.HasValue ? execution.DurationMs.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@retryCount", execution.RetryCount);
        cmd.Parameters.AddWithValue("@sessionId", (object?)execution.SessionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@warning", (object?)execution.Warning ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@warningCode", (object?)execution.WarningCode ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@failureMessage", (object?)execution.FailureMessage ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns object rather than string so that the result, either JSON text or DBNull.Value, can
    /// go straight into AddWithValue.
    /// </summary>
    private static object SerializeToolsCalled(List<string>? tools)
    {
        if (tools is null)
        {
            return DBNull.Value;
        }
        return JsonSerializer.Serialize(tools);
    }

    /// <summary>
    /// An instance method, not static, because the failure branch logs through _logger. Null or
    /// empty text returns null without any attempt to parse.
    /// </summary>
    private List<string>? DeserializeToolsCalled(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }
        try
        {
            // A stored JSON null literal also deserializes to null. A caller therefore sees null
            // for a NULL column, an empty string, JSON null or unparseable text; only the
            // unparseable case is logged.
            return JsonSerializer.Deserialize<List<string>>(json);
        }
        catch (JsonException ex)
        {
            // The column should hold a JSON array of tool names. A row that no longer parses is
            // logged rather than dropped silently, so "no tools called" can be told apart from
            // "the record is damaged".
            LogToolsCalledCorrupt(_logger, json.Length, ex);
            return null;
        }
    }

    private static object SerializeToolCalls(List<ToolCallRecord>? calls)
    {
        // Same contract as SerializeToolsCalled: a null list becomes NULL, and any other list,
        // even an empty one, becomes its JSON array.
        return calls is null ? DBNull.Value : JsonSerializer.Serialize(calls);
    }

    private List<ToolCallRecord>? DeserializeToolCalls(string json)
    {
        // Unlike tools_called above, this column needs no null check: the read path only calls
        // it after checking IsDBNull, so the argument is non-null there.
        try
        {
            // Only JsonException is caught. Any other exception from the deserializer propagates
            // out of ReadExecution and fails the whole read.
            return JsonSerializer.Deserialize<List<ToolCallRecord>>(json);
        }
        catch (JsonException ex)
        {
            LogToolCallsCorrupt(_logger, json.Length, ex);
            return null;
        }
    }

    /// <summary>
    /// The generated logger records only the length of the bad text and the exception, never the
    /// contents of the column.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "tool_calls column is not valid JSON ({Length} chars) - the run's call record is not shown")]
    private static partial void LogToolCallsCorrupt(Microsoft.Extensions.Logging.ILogger logger, int length, System.Exception ex);

    /// <summary>
    /// A null list becomes NULL in the column. A non-null list, even an empty one, is stored as its
    /// JSON array.
    /// </summary>
    private static object SerializeSent(List<OutboundSend>? sent) =>
        sent is null ? DBNull.Value : JsonSerializer.Serialize(sent);

    private List<OutboundSend>? DeserializeSent(string json)
    {
        // Unlike tools_called, this column needs no null check: the read path checks IsDBNull
        // before calling, so the argument is non-null there.
        try
        {
            // A parse failure returns null for this property only, so the rest of the execution
            // row still loads.
            return JsonSerializer.Deserialize<List<OutboundSend>>(json);
        }
        catch (JsonException ex)
        {
            LogSentCorrupt(_logger, json.Length, ex);
            return null;
        }
    }

    /// <summary>
    /// Same pattern as the tool_calls logger: a warning with the text length and the exception.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "sent column is not valid JSON ({Length} chars) - the run's sends are not shown")]
    private static partial void LogSentCorrupt(Microsoft.Extensions.Logging.ILogger logger, int length, System.Exception ex);

    /// <summary>
    /// Mirrors SerializeSent for the grounding-check list.
    /// </summary>
    private static object SerializeFactMismatches(List<FactMismatch>? mismatches) =>
        mismatches is null ? DBNull.Value : JsonSerializer.Serialize(mismatches);

    private List<FactMismatch>? DeserializeFactMismatches(string json)
    {
        // Unlike tools_called, this column needs no null check: the read path checks IsDBNull
        // before calling, so the argument is non-null there.
        try
        {
            // As with the other JSON columns, a failure here nulls only FactMismatches and leaves
            // the other properties intact.
            return JsonSerializer.Deserialize<List<FactMismatch>>(json);
        }
        catch (JsonException ex)
        {
            LogFactMismatchesCorrupt(_logger, json.Length, ex);
            return null;
        }
    }

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "fact_mismatches column is not valid JSON ({Length} chars) - the run's fact check is not shown")]
    private static partial void LogFactMismatchesCorrupt(Microsoft.Extensions.Logging.ILogger logger, int length, System.Exception ex);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "tools_called column is not valid JSON ({Length} chars) - treating as no tool calls")]
    private static partial void LogToolsCalledCorrupt(Microsoft.Extensions.Logging.ILogger logger, int length, System.Exception ex);

    /// <summary>
    /// Gets the execution history for an agent.
    /// </summary>
    public async Task<List<AgentExecutionEntry>> GetExecutionsByAgentAsync(string agentId, int limit = 50, int offset = 0, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Newest first, paged by LIMIT and OFFSET. With a limit of 50 and an offset of 100, the
        // method returns the 101st to 150th most recent runs. An offset past the last row returns
        // an empty list.
        cmd.CommandText = "SELECT * FROM agent_executions WHERE agent_id = @agentId ORDER BY triggered_at DESC LIMIT @limit OFFSET @offset;";
        cmd.Parameters.AddWithValue("@agentId", agentId);
        cmd.Parameters.AddWithValue("@limit", limit);
        cmd.Parameters.AddWithValue("@offset", offset);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var executions = new List<AgentExecutionEntry>();
        // Each row is mapped by ReadExecution, which parses the JSON list columns as it goes.
        while (await reader.ReadAsync(ct))
        {
            executions.Add(ReadExecution(reader));
        }
        return executions;
    }

    /// <summary>
    /// Gets all file_change executions for an agent (for backfill after resume).
    /// </summary>
    public async Task<List<AgentExecutionEntry>> GetFileChangeExecutionsAsync(string agentId, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Oldest first and unpaged, so every file_change row for the agent is read into memory.
        // The trigger_type literal must match the text the writers store.
        cmd.CommandText = "SELECT * FROM agent_executions WHERE agent_id = @agentId AND trigger_type = 'file_change' ORDER BY triggered_at;";
        cmd.Parameters.AddWithValue("@agentId", agentId);

        var result = new List<AgentExecutionEntry>();

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(ReadExecution(reader));
        }

        return result;
    }

    /// <summary>
    /// Gets all executions that are still in Running status. When a deploy/build/OS crash kills
    /// the host mid-run, the in-flight execution stays Running forever — reconciling them back to
    /// a terminal state is the host-level sweeper's job (see
    /// WorkingAgentSchedulerHostedService.ReconcileStuckRunningExecutionsAsync).
    /// </summary>
    public async Task<List<AgentExecutionEntry>> GetRunningExecutionsAsync(CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Covers every agent, oldest first. The literal matches the enum name text that the
        // writers store for the Running status.
        cmd.CommandText = "SELECT * FROM agent_executions WHERE status = 'Running' ORDER BY triggered_at;";

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var executions = new List<AgentExecutionEntry>();
        while (await reader.ReadAsync(ct))
        {
            executions.Add(ReadExecution(reader));
        }
        return executions;
    }

    /// <summary>
    /// Marks every execution still in Running status as Failed with the given completion time and
    /// reason. Returns the number of rows updated. Used at startup to reconcile pre-existing stuck
    /// runs, and as the body of the periodic sweeper.
    /// </summary>
    public async Task<int> MarkRunningExecutionsFailedAsync(string reason, DateTimeOffset completedAt, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // The reason replaces whatever the run had recorded in actions_taken. failure_message and
        // the other columns are left unchanged.
        cmd.CommandText = @"UPDATE agent_executions
SET status = 'Failed',
    completed_at = @completedAt,
    actions_taken = @reason
WHERE status = 'Running';";
        // Stored in the same "O" text as other timestamps, so ReadExecution parses it like any
        // normal completion time.
        cmd.Parameters.AddWithValue("@completedAt", completedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@reason", reason);

        // Returns the number of rows changed. For example, three stuck rows give 3, and a second
        // call right after gives 0, because those rows no longer match status = 'Running'.
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Updates an execution record.
    /// </summary>
    public async Task UpdateExecutionAsync(AgentExecutionEntry execution, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // agent_id, triggered_at, trigger_type, schedule_name and trigger_files are not in the SET
        // list, so they keep their inserted values. Every listed column is overwritten, so a null
        // property clears the earlier value.
        cmd.CommandText = @"UPDATE agent_executions
SET completed_at = @completedAt,
    status = @status,
    actions_taken = @actionsTaken,
    tools_called = @toolsCalled,
    tool_calls = @toolCalls,
    files_written = @filesWritten,
    tokens_used = @tokensUsed,
    duration_ms = @durationMs,
    retry_count = @retryCount,
    session_id = @sessionId,
    warning = @warning,
    warning_code = @warningCode,
    failure_message = @failureMessage,
    rerouted_from = @reroutedFrom,
    answered_by = @answeredBy,
    sent = @sent,
    fact_mismatches = @factMismatches
WHERE id = @id;";

        cmd.Parameters.AddWithValue("@id", execution.Id);
        cmd.Parameters.AddWithValue("@completedAt", (object?)execution.CompletedAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status", execution.Status.ToString());
        cmd.Parameters.AddWithValue("@actionsTaken", (object?)execution.ActionsTaken ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@toolsCalled", SerializeToolsCalled(execution.ToolsCalled));
        cmd.Parameters.AddWithValue("@toolCalls", SerializeToolCalls(execution.ToolCalls));
        cmd.Parameters.AddWithValue("@filesWritten", SerializeToolsCalled(execution.FilesWritten));
        cmd.Parameters.AddWithValue("@reroutedFrom", (object?)execution.ReroutedFrom ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@answeredBy", (object?)execution.AnsweredBy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sent", SerializeSent(execution.Sent));
        cmd.Parameters.AddWithValue("@factMismatches", SerializeFactMismatches(execution.FactMismatches));
        cmd.Parameters.AddWithValue("@tokensUsed", execution.TokensUsed.HasValue ? execution.TokensUsed.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@durationMs", execution.DurationMs.HasValue ? execution.DurationMs.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@retryCount", execution.RetryCount);
        cmd.Parameters.AddWithValue("@sessionId", (object?)execution.SessionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@warning", (object?)execution.Warning ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@warningCode", (object?)execution.WarningCode ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@failureMessage", (object?)execution.FailureMessage ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Static because it needs no logger. Each nullable column is checked with IsDBNull before
    /// GetString is called on it.
    /// </summary>
    private static WorkingAgentEntry ReadAgent(SqliteDataReader reader)
    {
        var lastTriggeredAt = reader.IsDBNull(reader.GetOrdinal("last_triggered_at")) ? null : reader.GetString(reader.GetOrdinal("last_triggered_at"));
        var displayName = reader.IsDBNull(reader.GetOrdinal("display_name")) ? null : reader.GetString(reader.GetOrdinal("display_name"));
        var sessionId = reader.IsDBNull(reader.GetOrdinal("session_id")) ? null : reader.GetString(reader.GetOrdinal("session_id"));

        // Enum.Parse throws on status text that matches no enum name, and DateTimeOffset.Parse
        // throws on a malformed timestamp. Either exception reaches the caller of the public
        // method.
        var agent = new WorkingAgentEntry
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            FolderPath = reader.GetString(reader.GetOrdinal("folder_path")),
            DisplayName = displayName,
            Status = Enum.Parse<WorkingAgentStatus>(reader.GetString(reader.GetOrdinal("status"))),
            CreatedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_at")), CultureInfo.InvariantCulture),
            LastTriggeredAt = lastTriggeredAt is null ? null : DateTimeOffset.Parse(lastTriggeredAt, CultureInfo.InvariantCulture),
            TotalRuns = reader.GetInt32(reader.GetOrdinal("total_runs")),
            SessionId = sessionId
        };

        return agent;
    }

    /// <summary>
    /// Static like ReadAgent. missed_runs is read with GetInt32 and no null check because the
    /// column is NOT NULL with a default of 0.
    /// </summary>
    private static AgentScheduleEntry ReadSchedule(SqliteDataReader reader)
    {
        var description = reader.IsDBNull(reader.GetOrdinal("description")) ? null : reader.GetString(reader.GetOrdinal("description"));
        var lastRunAt = reader.IsDBNull(reader.GetOrdinal("last_run_at")) ? null : reader.GetString(reader.GetOrdinal("last_run_at"));
        var lastRunStatus = reader.IsDBNull(reader.GetOrdinal("last_run_status")) ? null : reader.GetString(reader.GetOrdinal("last_run_status"));
        // The int? cast gives both branches of the conditional the same nullable type.
        var lastRunDurationMs = reader.IsDBNull(reader.GetOrdinal("last_run_duration_ms")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("last_run_duration_ms"));
        var promptOrdinal = reader.GetOrdinal("prompt");
        var prompt = reader.IsDBNull(promptOrdinal) ? null : reader.GetString(promptOrdinal);
        // GetOrdinal/IsDBNull rather than a bare index: `missed_first_due_at` joined the table in an
        // ALTER, so its column position is not fixed across the columns above it
        var missedFirstDueOrdinal = reader.GetOrdinal("missed_first_due_at");
        var missedFirstDueAt = reader.IsDBNull(missedFirstDueOrdinal) ? (DateTimeOffset?)null : DateTimeOffset.Parse(reader.GetString(missedFirstDueOrdinal), CultureInfo.InvariantCulture);
        var originOrdinal = reader.GetOrdinal("origin");
        var origin = reader.IsDBNull(originOrdinal) ? null : reader.GetString(originOrdinal);

        return new AgentScheduleEntry
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            AgentId = reader.GetString(reader.GetOrdinal("agent_id")),
            Name = reader.GetString(reader.GetOrdinal("name")),
            Description = description,
            CronExpression = reader.GetString(reader.GetOrdinal("cron_expression")),
            Enabled = reader.GetInt32(reader.GetOrdinal("enabled")) != 0,
            Prompt = prompt,
            CreatedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_at")), CultureInfo.InvariantCulture),
            LastRunAt = lastRunAt is null ? null : DateTimeOffset.Parse(lastRunAt, CultureInfo.InvariantCulture),
            TotalRuns = reader.GetInt32(reader.GetOrdinal("total_runs")),
            LastRunStatus = lastRunStatus,
            LastRunDurationMs = lastRunDurationMs,
            MissedRuns = reader.GetInt32(reader.GetOrdinal("missed_runs")),
            MissedFirstDueAt = missedFirstDueAt,
            Origin = origin
        };
    }

    /// <summary>
    /// An instance method because the JSON columns are parsed by helpers that log through _logger.
    /// A damaged JSON column yields null for that one property, and the rest of the row still
    /// loads.
    /// </summary>
    private AgentExecutionEntry ReadExecution(SqliteDataReader reader)
    {
        var completedAt = reader.IsDBNull(reader.GetOrdinal("completed_at")) ? null : reader.GetString(reader.GetOrdinal("completed_at"));
        var scheduleName = reader.IsDBNull(reader.GetOrdinal("schedule_name")) ? null : reader.GetString(reader.GetOrdinal("schedule_name"));
        var triggerFiles = reader.IsDBNull(reader.GetOrdinal("trigger_files")) ? null : reader.GetString(reader.GetOrdinal("trigger_files"));
        var actionsTaken = reader.IsDBNull(reader.GetOrdinal("actions_taken")) ? null : reader.GetString(reader.GetOrdinal("actions_taken"));
        var toolsCalled = reader.IsDBNull(reader.GetOrdinal("tools_called")) ? null : DeserializeToolsCalled(reader.GetString(reader.GetOrdinal("tools_called")));
        var toolCalls = reader.IsDBNull(reader.GetOrdinal("tool_calls")) ? null : DeserializeToolCalls(reader.GetString(reader.GetOrdinal("tool_calls")));
        // files_written holds a JSON array of strings, so it is parsed by the same helper as
        // tools_called.
        var filesWritten = reader.IsDBNull(reader.GetOrdinal("files_written")) ? null : DeserializeToolsCalled(reader.GetString(reader.GetOrdinal("files_written")));
        var tokensUsed = reader.IsDBNull(reader.GetOrdinal("tokens_used")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("tokens_used"));
        var durationMs = reader.IsDBNull(reader.GetOrdinal("duration_ms")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("duration_ms"));
        var sessionId = reader.IsDBNull(reader.GetOrdinal("session_id")) ? null : reader.GetString(reader.GetOrdinal("session_id"));

        // Timestamps and the status are parsed as in ReadAgent, so a malformed value in any of
        // them fails the whole read.
        return new AgentExecutionEntry
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            AgentId = reader.GetString(reader.GetOrdinal("agent_id")),
            TriggeredAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("triggered_at")), CultureInfo.InvariantCulture),
            CompletedAt = completedAt is null ? null : DateTimeOffset.Parse(completedAt, CultureInfo.InvariantCulture),
            Status = Enum.Parse<AgentExecutionStatus>(reader.GetString(reader.GetOrdinal("status"))),
            TriggerType = reader.GetString(reader.GetOrdinal("trigger_type")),
            ScheduleName = scheduleName,
            TriggerFiles = triggerFiles,
            ActionsTaken = actionsTaken,
            ToolsCalled = toolsCalled,
            ToolCalls = toolCalls,
            FilesWritten = filesWritten,
            ReroutedFrom = reader.IsDBNull(reader.GetOrdinal("rerouted_from")) ? null : reader.GetString(reader.GetOrdinal("rerouted_from")),
            AnsweredBy = reader.IsDBNull(reader.GetOrdinal("answered_by")) ? null : reader.GetString(reader.GetOrdinal("answered_by")),
            Sent = reader.IsDBNull(reader.GetOrdinal("sent")) ? null : DeserializeSent(reader.GetString(reader.GetOrdinal("sent"))),
            FactMismatches = reader.IsDBNull(reader.GetOrdinal("fact_mismatches")) ? null : DeserializeFactMismatches(reader.GetString(reader.GetOrdinal("fact_mismatches"))),
            TokensUsed = tokensUsed,
            DurationMs = durationMs,
            RetryCount = reader.IsDBNull(reader.GetOrdinal("retry_count")) ? 0 : reader.GetInt32(reader.GetOrdinal("retry_count")),
            SessionId = sessionId,
            Warning = reader.IsDBNull(reader.GetOrdinal("warning")) ? null : reader.GetString(reader.GetOrdinal("warning")),
            WarningCode = reader.IsDBNull(reader.GetOrdinal("warning_code")) ? null : reader.GetString(reader.GetOrdinal("warning_code")),
            FailureMessage = reader.IsDBNull(reader.GetOrdinal("failure_message")) ? null : reader.GetString(reader.GetOrdinal("failure_message"))
        };
    }
}
