/*
 * Records pipeline events for one agent folder in a SQLite file and answers the questions the
 * pipeline asks of that history. A caller builds the ledger on an existing folder, then writes
 * LedgerEntry rows with AppendAsync and reads them with QueryAsync, HasProcessedAsync,
 * HasProcessedInboundAsync or GetStageCountsAsync. Each of these first awaits EnsureCreatedAsync,
 * so the connection is opened and the schema and added columns are applied lazily on first use.
 * BindParams maps an entry onto insert parameters and ReadEntry maps a row back, with the JSON
 * metadata column carried as a string-to-string dictionary. All methods share the one connection
 * in _conn, which DisposeAsync closes.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent.Pipeline;

/// <summary>
/// SQLite-based append-only ledger for pipeline execution events.
/// Strategy γ: known indexed columns + queryable JSON metadata column.
///
/// Each agent gets its own .filer/ledger.sqlite database. The ledger
/// is the pipeline's memory — all queues are queries over this table.
///
/// Agents share one schema. Differentiation lives in trigger_type,
/// rule_id, and metadata keys — not in the schema itself.
/// </summary>
public sealed class SqlitePipelineLedger : IAsyncDisposable
{
    /// <summary>
    /// The single connection every method uses; it is created closed in the constructor and opened
    /// only inside EnsureCreatedAsync.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly ILogger<SqlitePipelineLedger>? _logger;
    /// <summary>
    /// Becomes true only after the schema script and the column migration have both completed, so a
    /// run that throws partway leaves it false and the next call tries again.
    /// </summary>
    private bool _initialized;

    // Ordered additive migration list. An existing .filer/ledger.sqlite keeps its table
    // but predates the columns added later; CREATE TABLE IF NOT EXISTS never adds a column, so an
    // append naming a missing one fails. Each (table, (column, colDefinition)[]) is added only when
    // absent. Add a new agent-visible column by appending here.
    private static readonly (string Table, (string Col, string Def)[] Columns)[] AddedColumns =
    [
        ("ledger_entries", [ ("model_provider", "TEXT"), ("model_id", "TEXT") ]),
    ];

    /// <summary>
    /// Used only when writing metadata in BindParams; ReadEntry deserializes with default options.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataJsonOpts =
        new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    // ─── Schema ──────────────────────────────────────────────────────────────

    private const string Schema = """
        PRAGMA journal_mode=WAL;

        CREATE TABLE IF NOT EXISTS ledger_entries (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            timestamp TEXT NOT NULL,
            agent_id TEXT,
            trigger_type TEXT,

            -- Common fields (from RP-1 PipelineLedgerEntry)
            path TEXT,
            change_type TEXT,
            origin_kind TEXT,
            depth INTEGER NOT NULL DEFAULT 0,
            parent_event_id TEXT,
            session_id TEXT,
            rule_id TEXT,
            stage_key TEXT,
            action TEXT,
            content_hash TEXT,
            guard_decision TEXT,
            guard_reason TEXT,
            trust_level INTEGER,
            auto_approved INTEGER,

            -- Inbound origin (CR-1-F2)
            channel_id TEXT,
            source_plugin TEXT,
            message_id TEXT,

            -- Model identity (LEDGER-MODEL-ID-1): provider = local | endpoint host; model_id = the
            -- resident local model or the configured remote model. Added by EnsureColumnsAsync on
            -- ledgers that predate it.
            model_provider TEXT,
            model_id TEXT,

            -- Example-specific + user-defined data (strategy γ: JSON column)
            -- Use json_extract() for indexed queries. Keeps schema stable as
            -- new agent types emerge. Known keys: run_id, output_path (Ex2),
            -- topic_id (Ex3), parent_agent_id, child_agent_id, task_id,
            -- result_status (Ex4). Agents may add arbitrary keys.
            metadata TEXT DEFAULT '{}'
        );

        -- Per-file index (Ex1): fast lookup by path + rule for dedup/stage tracking
        CREATE INDEX IF NOT EXISTS idx_ledger_path_rule
            ON ledger_entries(path, rule_id);

        -- Per-file content-hash index (RP-5): idempotency check
        CREATE INDEX IF NOT EXISTS idx_ledger_rule_hash
            ON ledger_entries(rule_id, content_hash);

        -- Per-run index (Ex2): fast lookup by run_id from metadata
        CREATE INDEX IF NOT EXISTS idx_ledger_run
            ON ledger_entries(json_extract(metadata, '$.run_id'))
            WHERE json_extract(metadata, '$.run_id') IS NOT NULL;

        -- Per-topic index (Ex3): fast lookup by topic_id from metadata
        CREATE INDEX IF NOT EXISTS idx_ledger_topic
            ON ledger_entries(json_extract(metadata, '$.topic_id'))
            WHERE json_extract(metadata, '$.topic_id') IS NOT NULL;

        -- Per-delegation index (Ex4): fast lookup by task_id from metadata
        CREATE INDEX IF NOT EXISTS idx_ledger_delegation
            ON ledger_entries(json_extract(metadata, '$.task_id'))
            WHERE json_extract(metadata, '$.task_id') IS NOT NULL;

        -- Agent + time index: resume checkpoint
        CREATE INDEX IF NOT EXISTS idx_ledger_agent_time
            ON ledger_entries(agent_id, timestamp);
        """;

    /// <summary>
    /// Builds the connection but touches no database file; the file is created or opened by the
    /// first EnsureCreatedAsync.
    /// </summary>
    public SqlitePipelineLedger(string folderPath, ILogger<SqlitePipelineLedger>? logger = null)
    {
        // Checked before anything is created, because the CreateDirectory call below would
        // otherwise make the parent folder as a side effect.
        if (!Directory.Exists(folderPath))
        {
            // agent archive-then-delete: writing into a removed folder would resurrect it as an
            // empty live folder (the path is still watched), contradicting the archive.
            throw new DirectoryNotFoundException(
                "The agent folder no longer exists; refusing to create a ledger in it: " + folderPath);
        }

        // The database lives in a .filer subfolder of the agent folder, so each agent folder gets
        // its own ledger file.
        var cacheDir = Path.Combine(folderPath, ".filer");
        // CreateDirectory does nothing when the folder already exists, so repeated construction on
        // the same agent is fine.
        Directory.CreateDirectory(cacheDir);
        var dbPath = Path.Combine(cacheDir, "ledger.sqlite");

        // With pooling off, disposing this connection really closes the file instead of returning
        // it to a pool, so no handle to ledger.sqlite outlives DisposeAsync.
        _conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        _logger = logger;
    }

    // ─── Init ────────────────────────────────────────────────────────────────

    public async Task EnsureCreatedAsync(CancellationToken ct = default)
    {
        // Fast path: once initialized, later calls skip the shared initializer entirely and go
        // straight to their own query.
        if (_initialized) return;

        // A fresh connection otherwise re-runs the schema + migration on every bootstrap, which
        // holds the writer slot and — with no busy handler — fails "database is locked" against
        // sibling agents. The guard re-checks inside the lock, so a concurrent caller waits once
        // and returns without touching the database again.
        await SqliteAddedColumns.InitializeAsync(_conn.DataSource, async () =>
        {
            // Second check inside the callback, so a caller that queued behind the first
            // initializer finds the flag set and does no work.
            if (_initialized) return;
            await _conn.OpenAsync(ct);
            await using var cmd = _conn.CreateCommand();
            // The script is safe to run on an existing file, since every CREATE uses IF NOT
            // EXISTS; the WAL journal mode it sets is stored in the database file itself.
            cmd.CommandText = Schema;
            await cmd.ExecuteNonQueryAsync(ct);
            // Runs after the schema so it sees the table either freshly created with all columns
            // or an older table that still lacks model_provider and model_id.
            await SqliteAddedColumns.EnsureAsync(_conn, AddedColumns, ct);
            _initialized = true;
        }, ct);
    }

    // ─── Append ──────────────────────────────────────────────────────────────

    public async Task<long> AppendAsync(LedgerEntry entry, CancellationToken ct = default)
    {
        // Appending to a ledger that was never initialized creates it first, so callers need not
        // call EnsureCreatedAsync themselves.
        await EnsureCreatedAsync(ct);

        await using var cmd = _conn.CreateCommand();
        // The INSERT and the SELECT run as one command on the same connection, so
        // last_insert_rowid() gives the id of this very row, which becomes the entry's Id when it
        // is read back.
        cmd.CommandText = """
            INSERT INTO ledger_entries (
                timestamp, agent_id, trigger_type, path, change_type,
                origin_kind, depth, parent_event_id, session_id,
                rule_id, stage_key, action, content_hash,
                guard_decision, guard_reason, trust_level, auto_approved,
                channel_id, source_plugin, message_id,
                model_provider, model_id,
                metadata
            ) VALUES (
                @timestamp, @agent_id, @trigger_type, @path, @change_type,
                @origin_kind, @depth, @parent_event_id, @session_id,
                @rule_id, @stage_key, @action, @content_hash,
                @guard_decision, @guard_reason, @trust_level, @auto_approved,
                @channel_id, @source_plugin, @message_id,
                @model_provider, @model_id,
                @metadata
            );
            SELECT last_insert_rowid();
            """;

        BindParams(cmd, entry);

        var result = await cmd.ExecuteScalarAsync(ct);
        // Id is not an insert column; the database assigns it and this returned value is the only
        // place the caller learns it.
        return (long)(result ?? 0L);
    }

    // ─── Query ───────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<LedgerEntry>> QueryAsync(
        LedgerQuery query, CancellationToken ct = default)
    {
        await EnsureCreatedAsync(ct);

        var conditions = new List<string>();
        var parameters = new List<SqliteParameter>();

        // A null, empty or whitespace-only filter is treated as absent, so it adds no condition
        // rather than matching rows whose column is blank.
        if (!string.IsNullOrWhiteSpace(query.AgentId))
        {
            conditions.Add("agent_id = @agent_id");
            parameters.Add(new("@agent_id", query.AgentId));
        }
        if (!string.IsNullOrWhiteSpace(query.TriggerType))
        {
            conditions.Add("trigger_type = @trigger_type");
            parameters.Add(new("@trigger_type", query.TriggerType));
        }
        if (!string.IsNullOrWhiteSpace(query.RuleId))
        {
            conditions.Add("rule_id = @rule_id");
            parameters.Add(new("@rule_id", query.RuleId));
        }
        if (!string.IsNullOrWhiteSpace(query.StageKey))
        {
            conditions.Add("stage_key = @stage_key");
            parameters.Add(new("@stage_key", query.StageKey));
        }
        if (query.Since.HasValue)
        {
            // Timestamps are stored as round-trip "O" strings, so this is a text comparison
            // between two strings in that format.
            conditions.Add("timestamp >= @since");
            parameters.Add(new("@since", query.Since.Value.ToString("O")));
        }
        // Each key/value pair adds one more AND condition, so a row must match every metadata
        // filter to be returned.
        if (query.MetadataFilters is { Count: > 0 })
        {
            int i = 0;
            foreach (var (key, value) in query.MetadataFilters)
            {
                // The index i keeps parameter names unique; for example the filters run_id=r1 and
                // task_id=t2 become @meta_path_0 = "$.run_id" with @meta_0 = "r1", then
                // @meta_path_1 = "$.task_id" with @meta_1 = "t2". The key is bound as a parameter,
                // not spliced into the SQL.
                conditions.Add($"json_extract(metadata, @meta_path_{i}) = @meta_{i}");
                parameters.Add(new($"@meta_path_{i}", "$." + key));
                parameters.Add(new($"@meta_{i}", value));
                i++;
            }
        }

        // With no conditions the query reads the whole table, still capped by the limit below.
        var where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
        // Zero or a negative Limit falls back to 100; for example Limit = 0 returns at most 100
        // rows.
        var limit = query.Limit > 0 ? query.Limit : 100;

        await using var cmd = _conn.CreateCommand();
        // Only the built condition text and an int limit are interpolated; every user-supplied
        // value goes through parameters. Rows come back newest first by id.
        cmd.CommandText = $"""
            SELECT * FROM ledger_entries
            {where}
            ORDER BY id DESC
            LIMIT {limit}
            """;
        cmd.Parameters.AddRange(parameters.ToArray());

        var entries = new List<LedgerEntry>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            entries.Add(ReadEntry(reader));

        return entries;
    }

    // ─── Idempotency check ────────────────────────────────────────────

    public async Task<bool> HasProcessedAsync(
        string ruleId, string contentHash, CancellationToken ct = default)
    {
        // Used to skip work a rule has already done on identical content.
        await EnsureCreatedAsync(ct);

        await using var cmd = _conn.CreateCommand();
        // Only entries whose guard_decision is exactly 'Allow' count, so content that was denied
        // or logged under any other decision is not treated as processed and can be handled again.
        cmd.CommandText = """
            SELECT COUNT(1) FROM ledger_entries
            WHERE rule_id = @rule_id AND content_hash = @content_hash
            AND guard_decision = 'Allow'
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@rule_id", ruleId);
        cmd.Parameters.AddWithValue("@content_hash", contentHash);

        // COUNT always yields one row, so the scalar is the match count and the null fallback only
        // guards a missing result.
        var count = (long)(await cmd.ExecuteScalarAsync(ct) ?? 0L);
        return count > 0;
    }

    // ─── Inbound idempotency ───────────

    /// <summary>
    /// Idempotency for inbound events: an inbound message with no local body exists on no
    /// disk, so the path-keyed content-hash check can't apply. Dedup on the delivery key a channel
    /// knows is a stable watermark. "Already handled" means a committed Allow entry for this
    /// (source_plugin, message_id) — a re-poll of the same message is skipped; a distinct message
    /// (different id) is handled. Deterministically unit-testable without a channel.
    /// </summary>
    public async Task<bool> HasProcessedInboundAsync(
        string sourcePlugin, string messageId, CancellationToken ct = default)
    {
        // Same Allow-only rule as HasProcessedAsync, but keyed by source plugin and message id and
        // restricted to rows whose trigger_type is 'inbound'.
        await EnsureCreatedAsync(ct);

        await using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            SELECT COUNT(1) FROM ledger_entries
            WHERE trigger_type = 'inbound'
            AND source_plugin = @source_plugin AND message_id = @message_id
            AND guard_decision = 'Allow'
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@source_plugin", sourcePlugin);
        cmd.Parameters.AddWithValue("@message_id", messageId);

        var count = (long)(await cmd.ExecuteScalarAsync(ct) ?? 0L);
        return count > 0;
    }

    // ─── Stage lookup ──────────────────────────────────────────────────

    /// <summary>
    /// Returns, per stage key, how many ledger entries the path has.
    /// </summary>
    public async Task<Dictionary<string, int>> GetStageCountsAsync(
        string path, CancellationToken ct = default)
    {
        // The result is keyed by stage_key, not rule_id, despite the local variable name below; a
        // path with no staged entries gives an empty dictionary.
        await EnsureCreatedAsync(ct);

        await using var cmd = _conn.CreateCommand();
        // Rows with a NULL stage_key are left out, so entries that record no stage never appear as
        // a key.
        cmd.CommandText = """
            SELECT stage_key, COUNT(1) as cnt FROM ledger_entries
            WHERE path = @path AND stage_key IS NOT NULL
            GROUP BY stage_key
            """;
        cmd.Parameters.AddWithValue("@path", path);

        var result = new Dictionary<string, int>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var rule = reader.GetString(0);
            var count = reader.GetInt32(1);
            // GROUP BY makes each stage key appear once, so this assignment never overwrites an
            // earlier value.
            result[rule] = count;
        }
        return result;
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────

    private static void BindParams(
        SqliteCommand cmd, LedgerEntry e)
    {
        // Stored in round-trip format so ReadEntry can parse it back with its offset intact.
        cmd.Parameters.AddWithValue("@timestamp", e.Timestamp.ToString("O"));
        // Nullable values are mapped to DBNull so the column holds SQL NULL, which ReadEntry turns
        // back into null.
        cmd.Parameters.AddWithValue("@agent_id", (object?)e.AgentId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@trigger_type", (object?)e.TriggerType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@path", (object?)e.Path ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@change_type", (object?)e.ChangeType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@origin_kind", (object?)e.OriginKind ?? DBNull.Value);
        // Depth is always bound, so an entry that never set it is stored as 0, matching the column
        // default.
        cmd.Parameters.AddWithValue("@depth", e.Depth);
        cmd.Parameters.AddWithValue("@parent_event_id", (object?)e.ParentEventId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@session_id", (object?)e.SessionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@rule_id", (object?)e.RuleId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@stage_key", (object?)e.StageKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@action", (object?)e.Action ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@content_hash", (object?)e.ContentHash ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@guard_decision", (object?)e.GuardDecision ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@guard_reason", (object?)e.GuardReason ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@trust_level", (object?)e.TrustLevel ?? DBNull.Value);
        // The nullable bool becomes 1, 0 or NULL; for example AutoApproved = true is stored as 1.
        cmd.Parameters.AddWithValue("@auto_approved",
            e.AutoApproved.HasValue ? (e.AutoApproved.Value ? 1 : 0) : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@channel_id", (object?)e.ChannelId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@source_plugin", (object?)e.SourcePlugin ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@message_id", (object?)e.MessageId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@model_provider", (object?)e.ModelProvider ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@model_id", (object?)e.ModelId ?? DBNull.Value);
        // An empty dictionary is written as the literal "{}", the same value the column defaults
        // to.
        var metaJson = e.Metadata.Count > 0
            ? JsonSerializer.Serialize(e.Metadata, MetadataJsonOpts)
            : "{}";
        cmd.Parameters.AddWithValue("@metadata", metaJson);
    }

    /// <summary>
    /// Every column is looked up by name rather than position, so rows from a migrated table, where
    /// model_provider and model_id sit after metadata, map the same as rows from a fresh table.
    /// </summary>
    private static LedgerEntry ReadEntry(SqliteDataReader r)
    {
        var metaJson = r.IsDBNull(r.GetOrdinal("metadata"))
            ? null : r.GetString(r.GetOrdinal("metadata"));
        // A NULL, empty or "{}" column yields an empty dictionary; any other value must be a JSON
        // object whose values are all strings, or deserialization throws.
        var metadata = !string.IsNullOrEmpty(metaJson) && metaJson != "{}"
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(metaJson)
                ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();

        var id = r.GetInt64(r.GetOrdinal("id"));
        // RoundtripKind keeps the offset written by BindParams, so the value read back has the
        // same offset as the one appended.
        var timestamp = DateTimeOffset.Parse(
            r.GetString(r.GetOrdinal("timestamp")),
            null,
            System.Globalization.DateTimeStyles.RoundtripKind);

        return new LedgerEntry
        {
            Id = id,
            Timestamp = timestamp,
            AgentId = r.IsDBNull(r.GetOrdinal("agent_id"))
                ? null : r.GetString(r.GetOrdinal("agent_id")),
            TriggerType = r.IsDBNull(r.GetOrdinal("trigger_type"))
                ? null : r.GetString(r.GetOrdinal("trigger_type")),
            Path = r.IsDBNull(r.GetOrdinal("path"))
                ? null : r.GetString(r.GetOrdinal("path")),
            ChangeType = r.IsDBNull(r.GetOrdinal("change_type"))
                ? null : r.GetString(r.GetOrdinal("change_type")),
            OriginKind = r.IsDBNull(r.GetOrdinal("origin_kind"))
                ? null : r.GetString(r.GetOrdinal("origin_kind")),
            Depth = r.GetInt32(r.GetOrdinal("depth")),
            ParentEventId = r.IsDBNull(r.GetOrdinal("parent_event_id"))
                ? null : r.GetString(r.GetOrdinal("parent_event_id")),
            SessionId = r.IsDBNull(r.GetOrdinal("session_id"))
                ? null : r.GetString(r.GetOrdinal("session_id")),
            RuleId = r.IsDBNull(r.GetOrdinal("rule_id"))
                ? null : r.GetString(r.GetOrdinal("rule_id")),
            StageKey = r.IsDBNull(r.GetOrdinal("stage_key"))
                ? null : r.GetString(r.GetOrdinal("stage_key")),
            Action = r.IsDBNull(r.GetOrdinal("action"))
                ? null : r.GetString(r.GetOrdinal("action")),
            ContentHash = r.IsDBNull(r.GetOrdinal("content_hash"))
                ? null : r.GetString(r.GetOrdinal("content_hash")),
            GuardDecision = r.IsDBNull(r.GetOrdinal("guard_decision"))
                ? null : r.GetString(r.GetOrdinal("guard_decision")),
            GuardReason = r.IsDBNull(r.GetOrdinal("guard_reason"))
                ? null : r.GetString(r.GetOrdinal("guard_reason")),
            TrustLevel = r.IsDBNull(r.GetOrdinal("trust_level"))
                ? null : r.GetInt32(r.GetOrdinal("trust_level")),
            AutoApproved = r.IsDBNull(r.GetOrdinal("auto_approved"))
                ? null : r.GetInt32(r.GetOrdinal("auto_approved")) == 1,
            ChannelId = r.IsDBNull(r.GetOrdinal("channel_id"))
                ? null : r.GetString(r.GetOrdinal("channel_id")),
            SourcePlugin = r.IsDBNull(r.GetOrdinal("source_plugin"))
                ? null : r.GetString(r.GetOrdinal("source_plugin")),
            MessageId = r.IsDBNull(r.GetOrdinal("message_id"))
                ? null : r.GetString(r.GetOrdinal("message_id")),
            ModelProvider = r.IsDBNull(r.GetOrdinal("model_provider"))
                ? null : r.GetString(r.GetOrdinal("model_provider")),
            ModelId = r.IsDBNull(r.GetOrdinal("model_id"))
                ? null : r.GetString(r.GetOrdinal("model_id")),
            Metadata = metadata,
        };
    }

    /// <summary>
    /// Closes the connection shared by every method; with pooling off this also releases the
    /// database file.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _conn.DisposeAsync();
    }
}

// ─── Entry + Query models ──────────────────────────────────────────────────

public sealed class LedgerEntry
{
    /// <summary>
    /// Filled only when an entry is read back by ReadEntry; AppendAsync does not bind it, so a
    /// value set before appending is ignored.
    /// </summary>
    public long Id { get; init; }
    /// <summary>
    /// Required because it is always written to the NOT NULL timestamp column.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }

    // Common fields (mirror PipelineLedgerEntry)
    public string? AgentId { get; init; }
    /// <summary>
    /// HasProcessedInboundAsync only matches entries whose value here is exactly "inbound".
    /// </summary>
    public string? TriggerType { get; init; }
    public string? Path { get; init; }
    public string? ChangeType { get; init; }
    public string? OriginKind { get; init; }
    /// <summary>
    /// Non-nullable, so 0 is stored when no depth is given.
    /// </summary>
    public int Depth { get; init; }
    public string? ParentEventId { get; init; }
    public string? SessionId { get; init; }
    public string? RuleId { get; init; }
    /// <summary>
    /// GetStageCountsAsync groups a path's entries by this value and skips entries that leave it
    /// null.
    /// </summary>
    public string? StageKey { get; init; }
    public string? Action { get; init; }
    /// <summary>
    /// Together with RuleId, this is the key HasProcessedAsync checks for an earlier allowed run.
    /// </summary>
    public string? ContentHash { get; init; }
    /// <summary>
    /// The idempotency checks count only entries where this is exactly "Allow", compared
    /// case-sensitively as text.
    /// </summary>
    public string? GuardDecision { get; init; }
    public string? GuardReason { get; init; }
    public int? TrustLevel { get; init; }
    public bool? AutoApproved { get; init; }

    // Inbound origin
    public string? ChannelId { get; init; }
    public string? SourcePlugin { get; init; }
    /// <summary>
    /// Together with SourcePlugin, the delivery key HasProcessedInboundAsync uses to skip an
    /// inbound message it already allowed.
    /// </summary>
    public string? MessageId { get; init; }

    // Model identity: provider = local | endpoint host; model_id = resident
    // local model or configured remote model. Nullable when the agent runs no model.
    public string? ModelProvider { get; init; }
    /// <summary>
    /// Both model fields are written to columns added by migration on older ledgers, so they read
    /// back as null for rows written before that migration.
    /// </summary>
    public string? ModelId { get; init; }

    /// <summary>
    /// Strategy γ: example-specific + custom fields stored as JSON.
    /// Known keys: run_id, output_path, topic_id,
    /// parent_agent_id, child_agent_id, task_id, result_status.
    /// </summary>
    public Dictionary<string, string> Metadata { get; init; } = new();
}

/// <summary>
/// Filters for QueryAsync; any field left null or blank adds no condition, and all given filters
/// must match together.
/// </summary>
public sealed class LedgerQuery
{
    public string? AgentId { get; init; }
    public string? TriggerType { get; init; }
    public string? RuleId { get; init; }
    public string? StageKey { get; init; }
    /// <summary>
    /// Matches entries at or after this instant, compared on the stored round-trip text.
    /// </summary>
    public DateTimeOffset? Since { get; init; }
    /// <summary>
    /// Each key is turned into a "$.key" JSON path on the metadata column and compared to its value
    /// as text.
    /// </summary>
    public Dictionary<string, string>? MetadataFilters { get; init; }
    /// <summary>
    /// QueryAsync replaces a value of zero or below with 100, so there is always a row cap.
    /// </summary>
    public int Limit { get; init; } = 100;
}
